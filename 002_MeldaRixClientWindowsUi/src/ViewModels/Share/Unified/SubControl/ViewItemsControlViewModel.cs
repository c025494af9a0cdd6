/*
 * Shows a share's items as FileItemViewModel rows sorted by file name and lets the user remove
 * rows. Load rebuilds the list, and the delete command removes a single row. The
 * collection-changed handler, attached in the constructor and detached in Cleanup, refreshes
 * IsReadOnly and the label text and raises ItemsDeleted with the underlying Item of each removed
 * row.
 */
using System.Collections.ObjectModel;
using System;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Linq;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Commands;
using MeldaRix.Client.Services;

using MeldaRix.Client.Windows.Ui.Resources;

namespace MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified.SubControl
{
    public class ViewItemsControlViewModel : ScrollingViewModelBase
    {
        private ObservableCollection<FileItemViewModel> itemsList = new ObservableCollection<FileItemViewModel>();
        public event EventHandler<ItemsDeletedEventArgs> ItemsDeleted;

        public ObservableCollection<FileItemViewModel> ItemsList
        {
            get => itemsList;
            private set
            {
                if (itemsList != value)
                {
                    itemsList = value;
                    OnPropertyChanged(nameof(this.ItemsLabelText));
                    OnPropertyChanged(nameof(ItemsList));
                }
            }
        }

        private RelayCommand<FileItemViewModel> deleteCommand;

        public RelayCommand<FileItemViewModel> DeleteCommand
        {
            get => deleteCommand;
            private set
            {
                if (deleteCommand != value)
                {
                    deleteCommand = value;
                    OnPropertyChanged(nameof(DeleteCommand));
                }
            }
        }
        private bool isReadOnly;

        public bool IsReadOnly
        {
            get
            {
                // Items restricted to be read only if set to read only.
                // If only one item than it is not allowed to delete this or any further content (this is a requirement) so whilst it's still owned by the user it can't be removed from the message during next edit.
                return isReadOnly || ItemsList.Count < 2;
            }

            // Set notifies only when the flag itself changes; the getter also depends on the item
            // count, so the collection handler notifies separately.
            private set => Set("IsReadOnly", ref this.isReadOnly, value);
        }

        /// <summary>
        /// Gets the items label text.
        /// </summary>
        /// <value>The items label text.</value>
        public string ItemsLabelText => this.ItemsList.Count <= 1 ? AppResources.Label_Item : AppResources.Label_Items;

        public ViewItemsControlViewModel(IAppService appService, IMessenger messenger, IUIDispatcherService dispatcherService, IIdentityService identityService) : base(appService, messenger, dispatcherService, identityService)
        {
            this.DeleteCommand = new RelayCommand<FileItemViewModel>(ExecuteDeleteCommand);
            this.ItemsList.CollectionChanged += this.ItemsList_CollectionChanged;
        }

        public override void Cleanup()
        {
            this.ItemsList.CollectionChanged -= this.ItemsList_CollectionChanged;
            base.Cleanup();
        }

        /// <summary>
        /// Clear raises a Reset rather than a Remove, so rebuilding the list never raises
        /// ItemsDeleted.
        /// </summary>
        public void Load(IList<Item> items, bool isReadOnly)
        {
            this.ItemsList.Clear();

            foreach (var item in items.OrderBy(x => x.FileName))
            {
                var vm = new FileItemViewModel(this.AppService, this.MessengerInstance, this.DispatcherService, this.IdentityService);
                // The delete button shows only when the list is editable and holds at least two
                // items; a single item never offers delete.
                vm.SetItemInfo(item, canShowDelete: !isReadOnly && items.Count > 1, show: true);
                this.ItemsList.Add(vm);
            }

            this.IsReadOnly = isReadOnly;
        }

        private void ExecuteDeleteCommand(FileItemViewModel fileItem)
        {
            // Removing a row that is not in the list changes nothing and raises no event.
            this.ItemsList.Remove(fileItem);
        }

        private void ItemsList_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Both getters depend on the item count, so any change in the collection has to notify
            // them.
            this.OnPropertyChanged(nameof(IsReadOnly));
            this.OnPropertyChanged(nameof(ItemsLabelText));

            // Only removals produce ItemsDeleted; additions and the Reset from Load do not.
            if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                var items = new List<Item>();
                foreach (var item in e.OldItems)
                {
                    // Entries that are not FileItemViewModel are skipped.
                    if (item is FileItemViewModel fi)
                    {
                        items.Add(fi.FileItem);
                    }
                }

                this.ItemsDeleted?.Invoke(this, new ItemsDeletedEventArgs { RemovedItems = items });
            }
        }
    }
}
