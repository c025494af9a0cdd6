/*
 * Lists every item being shared, using a view model the caller supplies; the Back button dismisses
 * the window whether or not it was shown as a dialog.
 */
using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Windows.Ui.Controls;
using MeldaRix.Client.Windows.Ui.Controls.Share.Unified;
using MeldaRix.Client.Windows.Ui.Controls.Share.Unified.SubControl;
using MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified;

namespace MeldaRix.Client.Windows.Ui.Windows.Share.Unified
{
	public partial class ViewAllItemsWindow : ShareWindow
	{
		protected override AnalyticsPage Page => AnalyticsPage.ShareViewItems;

		protected override System.Windows.Controls.Grid BaseLayoutRoot => LayoutRoot;

		public ViewAllItemsWindow(ViewAllItemsWindowViewModel viewModel)
		{
			base.DataContext = viewModel;
			InitializeComponent();
		}

		private void BackButton_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// Setting DialogResult closes a window opened with ShowDialog but throws
				// InvalidOperationException for one opened with Show; the catch falls back to
				// Close in that case.
				base.DialogResult = false;
			}
			catch
			{
				Close();
			}
		}
	}
}
