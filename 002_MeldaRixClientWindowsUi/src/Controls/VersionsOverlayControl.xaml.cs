/*
 * An overlay that lists an item's versions, pages more in as the user scrolls, and drives version
 * deletion. LoadAsync binds a VersionsViewModel as the data context. It wires either the V3 list,
 * used for FileSystemFile items, or the Oakwood list. Selection changes are mirrored into the view
 * model's selected-version collections. Deletion runs through two messenger messages: a start
 * message shows a confirmation dialog, and a deleted message shows the result. When that result is
 * confirmed, the overlay either closes and raises ItemDeleted or marks the newest remaining
 * version as current. Messages are registered only while the overlay is visible.
 */
namespace MeldaRix.Client.Windows.Ui.Controls
{
    #region Using Directives

    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Net;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using global::MeldaRix.Api.Client.Exceptions;
    using global::MeldaRix.Api.Client.Models;
    using global::MeldaRix.Client.Core.Extensions;
    using global::MeldaRix.Client.ViewModels;
    using global::MeldaRix.Client.Windows.Models.App;
    using global::MeldaRix.Client.Windows.Ui.Dialogs;
    using global::MeldaRix.Client.Windows.Ui.Extensions;
    using global::MeldaRix.Client.Windows.Ui.Messages;
    using global::MeldaRix.Client.Windows.Ui.ViewModels;
    using Resources;

    #endregion

    /// <summary>
    /// Interaction logic for VersionsOverlayControl.xaml
    /// </summary>
    public partial class VersionsOverlayControl
    {
        /// <summary>
        /// Set from the deleted message and read when the user confirms the result dialog in
        /// OnVersionsDeleted.
        /// </summary>
        private bool isItemDeleted;

        /// <summary>
        /// The number of extra versions requested each time a list is scrolled to its end.
        /// </summary>
        public const int VersionsPageSize = 20;

        public VersionsOverlayControl()
        {
            this.InitializeComponent();
            this.IsVisibleChanged += this.VersionsOverlayControl_IsVisibleChanged;
        }

        #region Public events

        public event EventHandler ItemDeleted;

        #endregion

	    private void VersionsOverlayControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
	    {
		    if (this.IsVisible)
		    {
			    // Unregistering first keeps repeated visibility changes from registering the same
			    // handlers twice.
			    this.UnregisterMessages();
			    this.RegisterMessages();
		    }
		    else
		    {
			    this.UnregisterMessages();
		    }
	    }

		public Task LoadAsync(VersionsViewModel item)
		{
            this.ViewModel = item;

			// FileSystemFile items use the V3 list and collections; all other items use the
			// Oakwood list.
			if (item.Item is FileSystemFile)
			{
				VersionsList.SelectionChanged += this.VersionsList_SelectionChanged;
				VersionsList.ListControl.ScrollAtEnd += this.ListControl_ScrollAtEnd;
			}
			else
			{
				this.OakwoodVersionsList.SelectionChanged += this.OakwoodVersionsList_SelectionChanged;
				this.OakwoodVersionsList.ListControl.ScrollAtEnd += this.OakwoodListControl_ScrollAtEnd;
			}
			// Paging is re-enabled for each newly loaded item, because the flag may have been
			// cleared for a previous one.
			this.MoreVersionsAvailable = true;

			return this.ViewModel.LoadAsync();
		}

        /// <summary>
        /// Shared paging logic for both lists; loadVersionsAsync receives the count to load up to
        /// and the count already shown.
        /// </summary>
        private async Task HandleScrollAtEndAsync<T>(ObservableCollection<T> itemVersions, Func<int, int, Task> loadVersionsAsync)
        {
            try
            {
                var totalVersionsShown = itemVersions.Count;
                if (this.MoreVersionsAvailable)
                {
                    // With 40 versions shown, this calls loadVersionsAsync(60, 40).
                    await loadVersionsAsync(totalVersionsShown + VersionsPageSize, totalVersionsShown);
                    // If the collection did not grow, later scrolls stop requesting more.
                    if (itemVersions.Count <= totalVersionsShown)
                    {
                        // In some cases, we do not have an error while loading more versions, but we do not have any more version to load. In such cases, we need not show the Loading control and should hide the container. To do this we have introduced a flag here.
                        this.MoreVersionsAvailable = false;
                    }
                }
            }
            catch (ODataException ex)
            {
                // A not-found reply on an empty list ends paging; other OData errors leave the
                // flag unchanged and are not reported.
                if (ex.Code == HttpStatusCode.NotFound && !itemVersions.Any())
                {
                    this.MoreVersionsAvailable = false;
                }
            }
            catch (Exception ex)
            {
                this.ViewModel.AppService.ReportingService.HandledException(ex);
            }
        }

        #region Event Handlers

        private async void ListControl_ScrollAtEnd(object sender, ScrollChangedEventArgs e)
        {
            // Both lists use the same LoadVersionsAsync but grow different collections.
            await this.HandleScrollAtEndAsync(this.ViewModel.V3ItemVersions, this.ViewModel.LoadVersionsAsync);
            e.Handled = true;
        }

        private async void OakwoodListControl_ScrollAtEnd(object sender, ScrollChangedEventArgs e)
        {
            await this.HandleScrollAtEndAsync(this.ViewModel.OakwoodItemVersions, this.ViewModel.LoadVersionsAsync);
            e.Handled = true;
        }

        private void HandleSelectionChanged<T>(IList selectedItems, IEnumerable addedItems, IEnumerable removedItems, ObservableCollection<T> selectedVersions, Func<T, T, bool> comparer)
        {
            try
            {
                // Added and removed items are filtered to T, so items of other types are ignored.
                var addedT = addedItems?.OfType<T>();
                var removedT = removedItems?.OfType<T>();

                // for multiple selection...override previous items
                if (selectedItems.Count > 0)
                {
                    // When the selection becomes empty, the IsSelected flags are left as they
                    // were.
                    if (addedT != null)
                    {
                        foreach (var item in addedT)
                        {
                            ((dynamic)item).IsSelected = true;
                        }
                    }

                    if (removedT != null)
                    {
                        foreach (var item in removedT)
                        {
                            ((dynamic)item).IsSelected = false;
                        }
                    }
                }

                // Hands SyncWith the list's current selection and the identity comparer, so the
                // view model's collection follows the list.
                selectedVersions.SyncWith(selectedItems.OfType<T>(), comparer);

                // The delete and open commands depend on the selection, so their enabled state is
                // re-evaluated.
                this.ViewModel.DeleteVersionCommand.RaiseCanExecuteChanged();
                this.ViewModel.OpenVersionCommand.RaiseCanExecuteChanged();
            }
            catch (Exception ex)
            {
                // This also catches a runtime binder error if T has no settable IsSelected.
                this.ViewModel.AppService.ReportingService.HandledException(ex);
            }
        }

        private void VersionsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            this.HandleSelectionChanged(
                VersionsList.SelectedItems,
                e.AddedItems,
                e.RemovedItems,
                this.ViewModel.V3SelectedVersions,
                (i, j) => i.Item.Id == j.Item.Id);

            e.Handled = true;
        }

        private void OakwoodVersionsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            this.HandleSelectionChanged(
                this.OakwoodVersionsList.SelectedItems,
                e.AddedItems,
                e.RemovedItems,
                this.ViewModel.OakwoodSelectedVersions,
                (i, j) => i.Item.Rid == j.Item.Rid);

            e.Handled = true;
        }

        #endregion

        #region Message Handling

        private void RegisterMessages()
        {
            Ioc.Messenger.TryRegisterOnUIThread<ItemVersionsDeletedMessage>(this, this.HandleItemVersionsDeletedMessage);
            Ioc.Messenger.TryRegisterOnUIThread<DeleteItemVersionsStartMessage>(this, this.HandleDeleteItemVersionsStartMessage);
        }

        private void UnregisterMessages()
        {
            Ioc.Messenger.Unregister(this);
        }

        #endregion

        #region Public Properties

        private bool MoreVersionsAvailable { get; set; }

        private VersionsViewModel ViewModel
        {
            // Returns null if the data context is anything other than a VersionsViewModel.
            get => this.DataContext as VersionsViewModel;
            set => this.DataContext = value;
        }

        #endregion

        private void HandleDeleteItemVersionsStartMessage(DeleteItemVersionsStartMessage msg)
        {
            // A count equal to either list's length means every version is selected; for example,
            // deleting 5 of 5 uses the all-versions text, 2 of 5 uses the plural text, and 1 uses
            // the single text.
            var isAllVersionsSelected = msg.NumberOfVersionsToBeDeleted == this.ViewModel.V3ItemVersions.Count || msg.NumberOfVersionsToBeDeleted == this.ViewModel.OakwoodItemVersions.Count;
            var messageDescription = AppResources.Confirm_DeleteVersion_Description;
            if (isAllVersionsSelected)
            {
                messageDescription = string.Format(AppResources.Confirm_DeleteAllVersions_Description, this.ViewModel.Item.Name, Globals.AppTitle);
            }
            else if (msg.NumberOfVersionsToBeDeleted > 1)
            {
                messageDescription = AppResources.Confirm_DeleteVersions_Description;
            }

            var confirmationDialog = new MessageDialog(messageDescription)
                                {
                                    HasOkButton = true,
                                    HasCancelButton = true,
                                    OkCommandText = AppResources.Action_Delete,
                                    OkCommand = this.ViewModel.DeleteVersionConfirmationCommand
                                };
            confirmationDialog.Show();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Only the Oakwood collection is cleared on close.
            this.ViewModel.OakwoodItemVersions.Clear();
            Ioc.Messenger.Unregister(this);
            // Collapsing also raises IsVisibleChanged, which unregisters once more.
            this.Visibility = Visibility.Collapsed;
        }

        private void HandleItemVersionsDeletedMessage(ItemVersionsDeletedMessage msg)
        {
            this.isItemDeleted = msg.ItemDeleted;
            // With 3 versions deleted, this shows the plural text formatted with 3; a deleted item
            // shows the item-deleted notice instead.
            new MessageDialog(this.isItemDeleted ? AppResources.Notification_ItemDeletedSuccessfully : string.Format(msg.NumberOfVersionsDeleted == 1 ? AppResources.Versions_Deleted_Single : AppResources.Versions_Deleted, msg.NumberOfVersionsDeleted))
            {
                OkCommand = new Commands.RelayCommand(this.OnVersionsDeleted)
            }.Show();
        }

        private void OnVersionsDeleted()
        {
            if (this.isItemDeleted)
            {
                // Raised with null arguments; subscribers only learn that the item is gone.
                this.ItemDeleted?.Invoke(this, null);
                this.Visibility = Visibility.Collapsed;
            }
            else
            {
                if (this.ViewModel.V3ItemVersions.Count > 0)
                {
                    // After deletion, the first remaining entry in each list is treated as the
                    // current version.
                    this.ViewModel.V3ItemVersions[0].IsCurrent = true;
                }

                if (this.ViewModel.OakwoodItemVersions.Count > 0)
                {
                    this.ViewModel.OakwoodItemVersions[0].IsCurrent = true;
                }
            }
        }
    }
}
