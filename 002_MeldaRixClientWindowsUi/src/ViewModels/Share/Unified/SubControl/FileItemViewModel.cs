/*
 * Represents one item in the share list: the item itself, its display file name, whether the row
 * is shown and whether its delete button is shown. SetItemInfo fills these from an item. The
 * delete command, given an item as its parameter, raises ItemDeleted with that item wrapped in a
 * one-element list so a listener can remove it.
 */
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Commands;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.ViewModels;
using System;
using System.Collections.Generic;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Client.Services;

namespace MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified.SubControl
{
    public class FileItemViewModel : SFViewModelBase
    {
        public FileItemViewModel(
            IAppService appService,
            IMessenger messenger,
            IUIDispatcherService dispatcherService,
            IIdentityService identityService)
            : base(appService, messenger, dispatcherService, identityService)
        {
            // Created once here; the public setter can replace it, which raises a property change
            // only when the new command differs.
            DeleteItemCommand = new RelayCommand<Api.Client.Models.Item>(ExecuteDeleteItemCommand);
        }

        private Api.Client.Models.Item fileItem;
        public Api.Client.Models.Item FileItem
        {
            get => fileItem;
            private set => Set(() => FileItem, ref fileItem, value);
        }

        private string fileName;
        public string FileName
        {
            get => fileName;
            private set => Set(() => FileName, ref fileName, value);
        }

        private bool shouldShow;
        public bool ShouldShow
        {
            get => shouldShow;
            set => Set(() => ShouldShow, ref shouldShow, value);
        }

        private bool showDeleteButton;
        public bool ShowDeleteButton
        {
            get => showDeleteButton;
            set => Set(() => ShowDeleteButton, ref showDeleteButton, value);
        }

        public event EventHandler<ItemsDeletedEventArgs> ItemDeleted;

        public void SetItemInfo(Api.Client.Models.Item item, bool canShowDelete, bool show)
        {
            // A null item changes nothing, so the earlier item, name and both visibility flags
            // remain as they were.
            if (item != null)
            {
                FileItem = item;
                // The display name is copied once here and does not follow later changes to the
                // item's FileName.
                FileName = item.FileName;
                ShowDeleteButton = canShowDelete;
                ShouldShow = show;
            }
        }

        private RelayCommand<Api.Client.Models.Item> deleteItemCommand;
        public RelayCommand<Api.Client.Models.Item> DeleteItemCommand
        {
            get => deleteItemCommand;
            set
            {
                if (deleteItemCommand == value)
                {
                    return;
                }
                deleteItemCommand = value;
                OnPropertyChanged(nameof(DeleteItemCommand));
            }
        }

        /// <summary>
        /// Acts on the command parameter, not on FileItem. A null parameter raises no event.
        /// </summary>
        private void ExecuteDeleteItemCommand(Api.Client.Models.Item item)
        {
            if (item != null)
            {
                // The single item is wrapped in a list because the event arguments carry a
                // RemovedItems collection.
                var itemsRemoved = new List<Api.Client.Models.Item> { item };
                var deleteArgs = new ItemsDeletedEventArgs
                {
                    RemovedItems = itemsRemoved
                };
                // Nothing happens if no listener is attached.
                ItemDeleted?.Invoke(this, deleteArgs);
            }
        }
    }
}
