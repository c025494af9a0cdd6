/*
 * Code-behind for a file list that turns two routed commands into modal windows and reports each
 * step back to the FileListViewModel found in DataContext. The constructor resolves a file-dialog
 * service and binds both commands to handlers on this control. Viewing all items asks the view
 * model for the window's content, shows it, then reports that it closed. Adding items marks the
 * view model busy, asks the user for files, awaits the view model's check of them and opens the
 * upload window only if that check allows it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified;
using MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified.SubControl;
using MeldaRix.Client.Windows.Ui.Windows.Share.Unified;

namespace MeldaRix.Client.Windows.Ui.Controls.Share.Unified.SubControl {
    /// <summary>
    /// Interaction logic for FileList.xaml
    /// </summary>
    public partial class FileList {
        /// <summary>
        /// Resolved once in the constructor and used only when adding items.
        /// </summary>
        private readonly IOpenFileDialogActions openFileDialogActions;

        /// <summary>
        /// The view's "view all" and "add more" buttons. The kept FileList.g.cs wires no events, so the
        /// buttons reach the click handlers below through these commands and their bindings.
        /// </summary>
        public static readonly RoutedCommand ViewAllItemsCommand = new RoutedCommand(nameof(ViewAllItemsCommand), typeof(FileList));
        public static readonly RoutedCommand AddMoreItemsCommand = new RoutedCommand(nameof(AddMoreItemsCommand), typeof(FileList));

        public FileList() {
            InitializeComponent();
            openFileDialogActions = Ioc.ServiceLocator.GetInstance<IOpenFileDialogActions>();
            // The bindings sit on this control, so the commands reach these handlers only when
            // raised from within this control or with it as the target.
            CommandBindings.Add(new CommandBinding(ViewAllItemsCommand, ViewAllItems_Click));
            CommandBindings.Add(new CommandBinding(AddMoreItemsCommand, AddMoreItems_Click));
        }

        /// <summary>
        /// Nothing happens if DataContext is not a FileListViewModel. ShowDialog blocks until the
        /// window closes, so OnViewAllItemsDialogClosed always runs after the window is gone.
        /// </summary>
        private void ViewAllItems_Click(object sender, RoutedEventArgs e) {
            var sharePageViewModel = DataContext as FileListViewModel;
            if (sharePageViewModel != null) {
                var viewAllItems = new ViewAllItemsWindow(sharePageViewModel.OnViewAllItemsDialogRequested());
                viewAllItems.Owner = Window.GetWindow(this);
                viewAllItems.ShowDialog();
                sharePageViewModel.OnViewAllItemsDialogClosed();
            }
        }

        private async void AddMoreItems_Click(object sender, RoutedEventArgs e) {
            var sharePageViewModel = DataContext as FileListViewModel;


            if (sharePageViewModel != null) {
                // Set before the file dialog opens, so the view model shows as busy while the user
                // chooses files and while they are processed.
                sharePageViewModel.IsBusy = true;

                var fileList = openFileDialogActions.QueryUserForFiles(Window.GetWindow(this));


                // The continuation resumes on the UI thread's context, so the upload window below
                // is created on the dispatcher thread.
                var canContinue = await sharePageViewModel.ProcessUserSelectedFiles(fileList);

                if (canContinue) {
                    var uploadItems = new UploadItemsWindow {Owner = Window.GetWindow(this)};

                    // LoadInit must come before ShowDialog, because ShowDialog blocks until the
                    // user closes the window.
                    uploadItems.LoadInit(sharePageViewModel.AddMoreItemsActions);
                    uploadItems.ShowDialog();
                    sharePageViewModel.OnUploadItemsWindowClosed();
                }
            }
        }
    }
}
