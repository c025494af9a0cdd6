/*
 * Code-behind for a scrolling list of upload items whose add-more button asks the user for files
 * and passes the paths to UploadItemsControlViewModel. The ScrollingControl base gets its scroll
 * viewer from the items control's template.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using MeldaRix.Client.Windows.Ui.Controls.Automation.Unified;
using MeldaRix.Client.Windows.Ui.Helpers;
using MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified;
using MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified.SubControl;

namespace MeldaRix.Client.Windows.Ui.Controls.Share.Unified
{
    public partial class UploadItemsControl : ScrollingControl
    {
        private readonly IOpenFileDialogActions openFileDialogActions = null;

        public UploadItemsControl()
        {
            this.InitializeComponent();
            // The file dialog service is resolved once, at construction.
            this.openFileDialogActions = Ioc.ServiceLocator.GetInstance<IOpenFileDialogActions>();
        }

        protected override ScrollViewer GetScrollViewer()
        {
            // Returns null if the template has no element with this name.
            return SelectedItemsControl.Template.FindName("AddMoreItemsScrollViewer", SelectedItemsControl) as ScrollViewer;
        }

        private void AddMoreButton_Click(object sender, RoutedEventArgs e) {
            if (!(this.DataContext is UploadItemsControlViewModel viewModel)) {
                return;
            }
            if (!viewModel.CanExecuteAddMoreCommand()) {
                return;
            }
            // Marks the view model busy before the dialog opens; this handler never clears IsBusy.
            viewModel.IsBusy = true;
            IEnumerable<string> filePaths = this.openFileDialogActions.QueryUserForFiles(Window.GetWindow(this));
            viewModel.ExecuteAddMoreCommand(filePaths);
        }
    }
}
