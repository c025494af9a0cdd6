/*
 * Asks the user to confirm resetting the app and lists open files through a separate view model.
 * After the window closes, the answer is available in ResetApp.
 */
using System.Windows;
using System.Windows.Controls;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Ui.ViewModels;

namespace MeldaRix.Client.Windows.Ui.Windows
{
	public partial class ResetAppConfirmationDialog
	{
		protected override Grid BaseLayoutRoot => LayoutRoot;
		protected override AnalyticsPage Page => AnalyticsPage.None;
		/// <summary>
		/// Stays false when the window is closed without either button, so callers see that as a
		/// cancel.
		/// </summary>
		public bool ResetApp { get; private set; }

		/// <summary>
		/// Backed by DataContext, so it returns null if DataContext holds anything other than this
		/// view model type.
		/// </summary>
		public ResetAppConfirmationViewModel ViewModel
		{
			get => DataContext as ResetAppConfirmationViewModel;
			private set => DataContext = value;
		}
		
		public ResetAppConfirmationDialog()
		{
			InitializeComponent();
			InitializeViewModel();
			// The open-files list gets its own data context, separate from the dialog's view
			// model.
			OpenFilesControl.DataContext = Ioc.ServiceLocator.GetInstance<OpenFilesViewModel>();
		}

		private void InitializeViewModel()
		{
			ViewModel = Ioc.ServiceLocator.GetInstance<ResetAppConfirmationViewModel>();
			// Load and Unload follow the window's Loaded and Unloaded events, so the view model is
			// active only while the window is in the visual tree.
			this.Loaded += (_, __) =>
			{
				ViewModel.Load();
			};
			this.Unloaded += (_, __) =>
			{
				ViewModel.Unload();
			};
		}

		private void OkButton_OnClick(object sender, RoutedEventArgs e)
		{
			ResetApp = true;

			Close();
		}

		private void CancelButton_OnClick(object sender, RoutedEventArgs e)
		{
			ResetApp = false;

			Close();
		}
	}
}
