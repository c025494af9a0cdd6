/*
 * Hosts a conflict-resolution view model and closes itself once that view model raises
 * ConflictResolved. Before closing, it shows a renamed-item confirmation if a folder-create or
 * rename resolution produced a new name. The view model is reset whenever the window closes.
 */
using System;
using MeldaRix.Client.Windows.Cbfs.RemoteAction;
using MeldaRix.Client.Windows.Ui.ViewModels.ConflictResolution;
using MessageWindow = MeldaRix.Client.Windows.Ui.Windows.MessageWindow;

namespace MeldaRix.Client.Windows.Ui.Windows
{
    public partial class ConflictResolutionWindow
    {
        public ConflictResolutionWindow(ConflictResolutionViewModelBase viewModel)
        {
            InitializeComponent();
            Name = nameof(ConflictResolutionWindow);
            this.ViewModel = viewModel;
            ViewModel.ConflictResolved += OnConflictResolved;
            // Closing by any route, including the Close in OnConflictResolved, resets the captured
            // view model.
            Closing += (_, __) => viewModel.Reset();
        }

        protected ConflictResolutionViewModelBase ViewModel
        {
            get => DataContext as ConflictResolutionViewModelBase;
            set => DataContext = value;
        }


        protected override System.Windows.Controls.Grid BaseLayoutRoot => RootLayout;

        protected override Core.Services.Analytics.AnalyticsPage Page => Core.Services.Analytics.AnalyticsPage.ConflictResolution;

        /// <summary>
        /// Only the folder-create and rename view models can yield a name. A NameAfterResolution
        /// equal to its type's default leaves itemName null, so no message is shown.
        /// </summary>
        private void OnConflictResolved(object sender, EventArgs e)
        {
            string itemName = null;
            if (ViewModel is FolderCreateConflictResolutionViewModel folderCreateConflictResolutionViewModel
                && folderCreateConflictResolutionViewModel.NameAfterResolution != default)
            {
                itemName = folderCreateConflictResolutionViewModel.NameAfterResolution.ToString();
            }
            else if (ViewModel is RenameConflictResolutionViewModel renameConflictResolutionViewModel
                && renameConflictResolutionViewModel.NameAfterResolution != default)
            {
                itemName = renameConflictResolutionViewModel.NameAfterResolution.ToString();
            }

            // The message and the close are queued together on the UI dispatcher, with the message
            // shown first.
            ViewModel.DispatcherService.CheckBeginInvokeOnUI(() =>
            {
                if (itemName != null)
                {
                    // Folder items get the folder-renamed text; every other item type gets the
                    // file-renamed text.
                    new MessageWindow(string.Format(ViewModel.ItemType == ItemType.Folder ? MeldaRix.Client.Windows.Ui.Resources.AppResources.Confirmation_FolderRenamed : MeldaRix.Client.Windows.Ui.Resources.AppResources.Confirmation_FileRenamed, itemName))
                        {
                            TitleText = MeldaRix.Client.Windows.Ui.Resources.AppResources.Title_ConflictResolved,
                            HasCancelButton = false
                        }
                        .Show();
                }

                Close();
            });
        }
    }
}
