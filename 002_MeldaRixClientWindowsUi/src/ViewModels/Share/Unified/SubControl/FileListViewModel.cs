/*
 * Shows up to four of the items picked for sharing in fixed slots and keeps the base class's
 * ItemsToShare list in step with additions and deletions. LoadFileList sets up the list and
 * creates an add-more-items helper when none exists. LoadFiles rebuilds ItemsToShare, hides every
 * slot and refills the first four in order through AddDisplayItem, which uses countShow as the
 * next slot index. Deletions made in a slot apply at once. Deletions made in the view-all window
 * are gathered in pendingItemsToDelete and applied only when that window closes. Each change is
 * announced through OnItemsToShareChanged together with the parent folder and the send type.
 */
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Actions;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Enums;
using MeldaRix.Client.Services;
using MeldaRix.Client.Services.Capabilities;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Cbfs.Transfer.Services;
using MeldaRix.Client.Windows.Ui.Resources;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using IActionService = MeldaRix.Client.Core.Actions.IActionService;

namespace MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified.SubControl
{
    public class FileListViewModel : ShareViewModelBase
    {
        /// <summary>
        /// Number of slots; when there are more items, only the first four show and a view-all link
        /// carries the total count.
        /// </summary>
        private const int MaxDisplayItems = 4;

        private FileItemViewModel fileItemOne;

        public FileItemViewModel FileItemOne
        {
            get
            {
                return fileItemOne;
            }
            private set
            {
                if (!(fileItemOne == value))
                {
                    fileItemOne = value;
                    OnPropertyChanged("FileItemOne");
                }
            }
        }

        private FileItemViewModel fileItemTwo;

        public FileItemViewModel FileItemTwo
        {
            get
            {
                return fileItemTwo;
            }
            private set
            {
                if (!(fileItemTwo == value))
                {
                    fileItemTwo = value;
                    OnPropertyChanged("FileItemTwo");
                }
            }
        }

        private FileItemViewModel fileItemThree;

        public FileItemViewModel FileItemThree
        {
            get
            {
                return fileItemThree;
            }
            private set
            {
                if (!(fileItemThree == value))
                {
                    fileItemThree = value;
                    OnPropertyChanged("FileItemThree");
                }
            }
        }

        private FileItemViewModel fileItemFour;

        public FileItemViewModel FileItemFour
        {
            get
            {
                return fileItemFour;
            }
            private set
            {
                if (!(fileItemFour == value))
                {
                    fileItemFour = value;
                    OnPropertyChanged("FileItemFour");
                }
            }
        }

        private IAddMoreItemsActions addMoreItemsActions;

        public IAddMoreItemsActions AddMoreItemsActions
        {
            get
            {
                return addMoreItemsActions;
            }
            private set
            {
                if (!(addMoreItemsActions == value))
                {
                    addMoreItemsActions = value;
                    OnPropertyChanged("AddMoreItemsActions");
                }
            }
        }

        /// <summary>
        /// Number of slots filled since the last ResetAll, from 0 to 4; it is also the index of the
        /// next slot AddDisplayItem fills.
        /// </summary>
        private int countShow;

        private Action<bool> setParentWindowBusy;

        private Action<bool> SetParentWindowBusy
        {
            get
            {
                return setParentWindowBusy;
            }
            set
            {
                if (!((object)setParentWindowBusy == (object)value))
                {
                    setParentWindowBusy = value;
                    OnPropertyChanged("SetParentWindowBusy");
                }
            }
        }

        /// <summary>
        /// Items removed in the view-all window but not yet applied; LoadFiles and
        /// OnViewAllItemsDialogClosed clear it.
        /// </summary>
        private readonly IList<Item> pendingItemsToDelete = new List<Item>();

        private readonly ITransferQueue transferQueue;

        private readonly IInternalActionService internalActionService;

        private readonly ICapabilityService capabilityService;

        private readonly IActionService actionService;

        private readonly IAccountStorageEnforcementService accountStorageEnforcementService;

        private readonly ILogger logger;

        private readonly ViewAllItemsWindowViewModel viewAllItemsViewModel;

        private string viewAllItems;

        public string ViewAllItems
        {
            get
            {
                return viewAllItems;
            }
            private set
            {
                // The incoming value is formatted into the resource text before it is stored, so
                // the getter returns the full label, not the raw count; setting "7" stores the
                // resource text with 7 in its placeholder.
                Set("ViewAllItems", ref viewAllItems, string.Format(AppResources.Share_ViewAllItems, value));
            }
        }

        public string AddMoreItemsToolTip => AppResources.AddMoreItems_ToolTip;

        private bool viewAllItemsVisibility;

        public bool ViewAllItemsVisibility
        {
            get
            {
                return viewAllItemsVisibility;
            }
            set
            {
                Set("ViewAllItemsVisibility", ref viewAllItemsVisibility, value);
            }
        }

        private bool addMoreItemsVisibility = true;

        /// <summary>
        /// The button is disabled exactly when the tooltip below is enabled, so the tooltip
        /// explains why adding is blocked.
        /// </summary>
        public bool AddMoreItemsEnable => !accountStorageEnforcementService.IsAccountStorageEnforcement;

        public bool AddMoreItemsToolTipEnable => accountStorageEnforcementService.IsAccountStorageEnforcement;

        public bool AddMoreItemsVisibility
        {
            get
            {
                return addMoreItemsVisibility;
            }
            set
            {
                Set("AddMoreItemsVisibility", ref addMoreItemsVisibility, value);
            }
        }

        public FileListViewModel(IAppService appService, IMessenger messenger, IUIDispatcherService dispatcherService, IIdentityService identityService, ITransferQueue transferQueue, IInternalActionService internalActionService, ICapabilityService capabilityService, IActionService actionService, ILogger logger, Action<bool> setParentWindowBusy)
            : base(appService, messenger, dispatcherService, identityService)
        {
            // All four slots exist from construction, so ResetAll and AddDisplayItem never meet a
            // null slot; Reset removes the ItemDeleted handlers attached here.
            FileItemOne = new FileItemViewModel(appService, messenger, dispatcherService, identityService);
            FileItemTwo = new FileItemViewModel(appService, messenger, dispatcherService, identityService);
            FileItemThree = new FileItemViewModel(appService, messenger, dispatcherService, identityService);
            FileItemFour = new FileItemViewModel(appService, messenger, dispatcherService, identityService);
            FileItemOne.ItemDeleted += FileItem_ItemDeleted;
            FileItemTwo.ItemDeleted += FileItem_ItemDeleted;
            FileItemThree.ItemDeleted += FileItem_ItemDeleted;
            FileItemFour.ItemDeleted += FileItem_ItemDeleted;
            viewAllItemsViewModel = new ViewAllItemsWindowViewModel(appService, messenger, dispatcherService, identityService);
            this.transferQueue = transferQueue;
            this.internalActionService = internalActionService;
            this.capabilityService = capabilityService;
            this.actionService = actionService;
            this.logger = logger;
            SetParentWindowBusy = setParentWindowBusy;
            // The enforcement service comes from the service locator, not from a constructor
            // argument.
            accountStorageEnforcementService = Ioc.ServiceLocator.GetInstance<IAccountStorageEnforcementService>();
        }

        public override bool IsBusy
        {
            get
            {
                return base.IsBusy;
            }
            set
            {
                base.IsBusy = value;
                // Every busy change is forwarded to the parent window; the callback passed to the
                // constructor must not be null, because it is invoked directly.
                SetParentWindowBusy.Invoke(value);
            }
        }

        /// <summary>
        /// Requires AddMoreItemsActions, so LoadFileList must run first. Returns true only when
        /// items must be added from outside, and then leaves IsBusy unchanged for the caller to
        /// handle. Otherwise it reloads the list if the selection grew, clears busy and returns
        /// false.
        /// </summary>
        public async Task<bool> ProcessUserSelectedFiles(IEnumerable<string> filePaths)
        {
            AddItemDialogResult res = await AddMoreItemsActions.AddPathsAsync(filePaths, false);
            if (res.HasItemToAdd)
            {
                if (res.NeedToAddExternal)
                {
                    AnalyticsService.SendTrackEvent(AnalyticsService.Events.Share.AddMoreItems(addedExternalFilesFirst: true));
                    return true;
                }
                // A reload happens only when the helper holds more items than are shown; an equal
                // or smaller count leaves the list unchanged.
                if (ItemsToShare.Count < AddMoreItemsActions.SelectedItems.Count)
                {
                    LoadFiles(AddMoreItemsActions.SelectedItems);
                    OnItemsToShareChanged(ItemsToShare);
                }
            }
            IsBusy = false;
            AnalyticsService.SendTrackEvent(AnalyticsService.Events.Share.AddMoreItems(addedExternalFilesFirst: false));
            return false;
        }

        /// <summary>
        /// Removes each deleted item from ItemsToShare and reloads from that same list; this is
        /// sound because LoadFiles copies its input before it clears ItemsToShare.
        /// </summary>
        private void FileItem_ItemDeleted(object sender, ItemsDeletedEventArgs e)
        {
            if (e != null && e.RemovedItems != null)
            {
                foreach (Item item in e.RemovedItems)
                {
                    ItemsToShare.Remove(item);
                }
                UpdateFiles(ItemsToShare);
                OnItemsToShareChanged(ItemsToShare);
            }
        }

        /// <summary>
        /// Pulls in whatever the upload window added when the helper's selection outgrew the shown
        /// list, then ends the busy state.
        /// </summary>
        public void OnUploadItemsWindowClosed()
        {
            if (ItemsToShare.Count < AddMoreItemsActions.SelectedItems.Count)
            {
                LoadFiles(AddMoreItemsActions.SelectedItems);
                OnItemsToShareChanged(ItemsToShare);
            }
            IsBusy = false;
        }

        private void OnItemsToShareChanged(IList<Item> newItems)
        {
            ItemsShareChangedEventArgs e = new ItemsShareChangedEventArgs
            {
                NewItems = newItems,
                AddMoreItemsActions = AddMoreItemsActions,
                ParentFolder = GetParentFolderForItems(newItems),
                SendType = GetSendType(newItems)
            };
            OnItemsToShareChanged(this, e);
        }

        /// <summary>
        /// An empty list passes All, so it yields SendFile; a single non-File item makes the result
        /// SendMixed.
        /// </summary>
        private SendType GetSendType(IEnumerable<Item> selectedItems)
        {
            if (!selectedItems.All((Item i) => (object)i is File))
            {
                return SendType.SendMixed;
            }
            return SendType.SendFile;
        }

        /// <summary>
        /// Once four slots are filled, further calls do nothing. For example, with countShow at 2
        /// the item goes to FileItemThree and countShow becomes 3.
        /// </summary>
        private void AddDisplayItem(Item item)
        {
            if (countShow >= MaxDisplayItems)
            {
                return;
            }
            switch (countShow)
            {
                case 0:
                    AddItem(FileItemOne, item);
                    break;
                case 1:
                    AddItem(FileItemTwo, item);
                    break;
                case 2:
                    AddItem(FileItemThree, item);
                    break;
                case 3:
                    AddItem(FileItemFour, item);
                    break;
            }
            countShow++;
        }

        /// <summary>
        /// A helper passed in replaces the current one. Without one, an existing helper is kept,
        /// and a new one is built only on the first call, bound to ItemsToShare and GetBox().
        /// </summary>
        public void LoadFileList(IList<Item> itemsToShare, bool canAddMoreItems, IAddMoreItemsActions addMoreItemsActions = null)
        {
            AddMoreItemsVisibility = canAddMoreItems;
            LoadFiles(itemsToShare);
            if (addMoreItemsActions != null)
            {
                AddMoreItemsActions = addMoreItemsActions;
            }
            else if (AddMoreItemsActions == null)
            {
                AddMoreItemsActions = new AddMoreItemsActions(AppService, MessengerInstance, transferQueue, internalActionService, capabilityService, actionService, base.IdentityService, logger, base.ItemsToShare, GetBox());
            }
        }

        /// <summary>
        /// Callers may pass ItemsToShare itself, so the items are copied into newItems before
        /// ItemsToShare is cleared; without the copy, Clear would empty the source and the list
        /// would end up empty.
        /// </summary>
        private void LoadFiles(IList<Item> items)
        {
            if (items == null)
            {
                throw new ArgumentNullException("items");
            }
            // Pending view-all deletions are dropped because the list is rebuilt from the given
            // items.
            pendingItemsToDelete.Clear();
            List<Item> newItems = new List<Item>();
            newItems.AddRange(items);
            base.ItemsToShare.Clear();
            base.ItemsToShare.AddRange(newItems);
            ResetAll();
            if (base.ItemsToShare != null)
            {
                // With 6 items, slots one to four get items 0 to 3 and the view-all link shows 6;
                // with 4 items, all four slots fill and the link is hidden.
                for (int i = 0; i < Math.Min(base.ItemsToShare.Count, MaxDisplayItems); i++)
                {
                    AddDisplayItem(base.ItemsToShare[i]);
                }
                if (base.ItemsToShare.Count > MaxDisplayItems)
                {
                    ViewAllItemsVisibility = true;
                    ViewAllItems = base.ItemsToShare.Count.ToString();
                }
                else
                {
                    ViewAllItemsVisibility = false;
                }
            }
        }

        /// <summary>
        /// Reloads, tells the helper to refresh its items, then notifies listeners, in that order.
        /// </summary>
        public void UpdateFiles(IList<Item> items)
        {
            LoadFiles(items);
            AddMoreItemsActions?.RefreshItems(items);
            OnItemsToShareChanged(items);
        }

        /// <summary>
        /// Sets busy and loads the view-all window as read-only when adding is not allowed. Each
        /// call subscribes the deletion handler, which only OnViewAllItemsDialogClosed removes, so
        /// every request must be paired with a close.
        /// </summary>
        public ViewAllItemsWindowViewModel OnViewAllItemsDialogRequested()
        {
            AnalyticsService.SendTrackEvent(AnalyticsService.Events.Share.ViewItems);
            IsBusy = true;
            viewAllItemsViewModel.Load(base.ItemsToShare, !AddMoreItemsVisibility);
            viewAllItemsViewModel.ViewItemsControlViewModel.ItemsDeleted += ViewItemsControlViewModel_ItemsDeleted;
            return viewAllItemsViewModel;
        }

        public void OnViewAllItemsDialogClosed()
        {
            // Pending deletions are removed from a copy of the list, and that copy is passed to
            // UpdateFiles.
            if (pendingItemsToDelete.Any())
            {
                List<Item> list = new List<Item>(base.ItemsToShare);
                list.RemoveRange(pendingItemsToDelete);
                UpdateFiles(list);
                pendingItemsToDelete.Clear();
            }
            viewAllItemsViewModel.ViewItemsControlViewModel.ItemsDeleted -= ViewItemsControlViewModel_ItemsDeleted;
            IsBusy = false;
        }

        /// <summary>
        /// Only records removals; the shown list changes when the window closes.
        /// </summary>
        private void ViewItemsControlViewModel_ItemsDeleted(object sender, ItemsDeletedEventArgs e)
        {
            if (e.RemovedItems.Any())
            {
                pendingItemsToDelete.AddRange(e.RemovedItems);
            }
        }

        /// <summary>
        /// Hides the slots and restarts slot numbering; slot contents stay until SetItemInfo
        /// overwrites them.
        /// </summary>
        private void ResetAll()
        {
            FileItemOne.ShouldShow = false;
            FileItemTwo.ShouldShow = false;
            FileItemThree.ShouldShow = false;
            FileItemFour.ShouldShow = false;
            countShow = 0;
        }

        private void AddItem(FileItemViewModel itemViewModel, Item item)
        {
            // Delete shows only when more than one item is shared and adding is allowed, so the
            // last remaining item cannot be removed from a slot.
            bool canShowDelete = base.ItemsToShare.Count > 1;
            canShowDelete = canShowDelete && addMoreItemsVisibility;
            itemViewModel.SetItemInfo(item, canShowDelete, true);
        }

        /// <summary>
        /// Detaches the slot handlers attached in the constructor, after the base reset.
        /// </summary>
        public override void Reset()
        {
            base.Reset();
            FileItemOne.ItemDeleted -= FileItem_ItemDeleted;
            FileItemTwo.ItemDeleted -= FileItem_ItemDeleted;
            FileItemThree.ItemDeleted -= FileItem_ItemDeleted;
            FileItemFour.ItemDeleted -= FileItem_ItemDeleted;
        }
    }
}
