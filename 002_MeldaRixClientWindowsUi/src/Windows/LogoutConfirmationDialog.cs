/*
 * Confirmation window shown before sign-out. The logout view model is the DataContext, and the
 * open-files control gets its own view model from the service locator. After the window closes,
 * the caller reads CanLogout and ClearCache: OK sets CanLogout and copies the view model's cache
 * choice, and Cancel sets both to false.
 */
using System.Windows;
using Obrotro.ContentCollaboration.Libraries.FluentFlags;
using Ioc = MeldaRix.Client.Windows.Ui.Ioc;
using MeldaRix.Client.Core;
using MeldaRix.Client.Windows.Ui.Controls;
using MeldaRix.Client.Windows.Ui.ViewModels;
using MeldaRix.Client.Windows.Ui.Enums;
using MeldaRix.Client.Windows.Ui.Resources;
using System.Windows.Controls;
using MeldaRix.Client.Core.Services.Analytics;
using AppResources = MeldaRix.Client.Windows.Ui.Resources.AppResources;

namespace MeldaRix.Client.Windows.Ui.Windows
{
	/// <summary>
	/// Interaction logic for LogoutConfirmationDialog.xaml
	/// </summary>
	public partial class LogoutConfirmationDialog : BaseWindow
	{
        protected override Grid BaseLayoutRoot => LayoutRoot;
		protected override AnalyticsPage Page => AnalyticsPage.None;

		/// <summary>
		/// Both flags stay false if the window is closed some other way than its two buttons.
		/// </summary>
		public bool CanLogout { get; private set; }
		public bool ClearCache { get; private set; }

		public LogoutConfirmationViewModel ViewModel
		{
			get
			{
				return DataContext as LogoutConfirmationViewModel;
			}
			private set
			{
				DataContext = value;
			}
		}

		public LogoutConfirmationDialog(LogoutConfirmationViewModel logoutConfirmationViewModel)
		{
			this.ViewModel = logoutConfirmationViewModel;  // must be first, bindings refer to this.ViewModel
			InitializeComponent();
            OpenFilesControl.DataContext = Ioc.ServiceLocator.GetInstance<OpenFilesViewModel>();
        }

		private void OkButton_OnClick(object sender, RoutedEventArgs e)
		{
			CanLogout = true;
			// The cache choice is read only on OK, so a box ticked before Cancel has no effect.
			this.ClearCache = ViewModel.ShouldClearCacheOnLogout;
			Close();
		}

		private void CancelButton_OnClick(object sender, RoutedEventArgs e)
		{
			CanLogout = false;
			this.ClearCache = false;
			Close();
		}
	}
}
