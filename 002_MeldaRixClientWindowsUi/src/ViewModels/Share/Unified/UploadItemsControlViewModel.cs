/*
 * Shows the items picked for adding and uploading, with the list itself and all item operations
 * held by an IAddMoreItemsActions object that LoadFileList supplies. That object reports zone
 * violations and the uploading state back through two callbacks set on it. The view model turns
 * those reports and the list's changes into bindable properties and command states. Continue
 * copies the selected items to the final list and asks the window to close. Cancel only asks it to
 * close.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Client.Commands;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Services;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Ui.ViewModels;
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified
{
    /// <summary>
    /// List of items to add and upload. Every member other than Reset that reads AddMoreItemsActions
    /// assumes LoadFileList has set it, and throws before then.
    /// </summary>
    public class UploadItemsControlViewModel : ScrollingViewModelBase
    {
        public event EventHandler UploadWindowClose;

        /// <summary>
        /// Supplied by LoadFileList and left unchanged by Reset; the selected-item list, the counts
        /// and every command read through it.
        /// </summary>
        private IAddMoreItemsActions addMoreItemsActions;

        /// <summary>
        /// Hides the add-more option while IsBusy is true.
        /// </summary>
        public bool AddMoreItemsVisibility => !IsBusy;

        public IAddMoreItemsActions AddMoreItemsActions
        {
            get => addMoreItemsActions;
            private set
            {
                // The three properties read through this object change with it, so their notices
                // are raised when it is replaced.
                if (addMoreItemsActions != value)
                {
                    addMoreItemsActions = value;
                    OnPropertyChanged(nameof(SelectedToAddItems));
                    OnPropertyChanged(nameof(SelectedItemCount));
                    OnPropertyChanged(nameof(ItemsLabelText));
                    OnPropertyChanged(nameof(AddMoreItemsActions));
                }
            }
        }

        public ObservableCollection<ItemToDisplay> SelectedToAddItems => this.AddMoreItemsActions.SelectedToAddItems;

        public int SelectedItemCount => this.AddMoreItemsActions.GetSelectedToAddItemsCount();

        private RelayCommand clearAllItemsCommand;
        public RelayCommand ClearAllItemsCommand
        {
            get => clearAllItemsCommand;
            set
            {
                if (clearAllItemsCommand != value)
                {
                    clearAllItemsCommand = value;
                    OnPropertyChanged(nameof(ClearAllItemsCommand));
                }
            }
        }

        private RelayCommand<ItemToDisplay> removeItemCommand;
        public RelayCommand<ItemToDisplay> RemoveItemCommand
        {
            get => removeItemCommand;
            set
            {
                if (removeItemCommand != value)
                {
                    removeItemCommand = value;
                    OnPropertyChanged(nameof(RemoveItemCommand));
                }
            }
        }

        private RelayCommand continueCommand;
        public RelayCommand ContinueCommand
        {
            get => continueCommand;
            set
            {
                if (continueCommand != value)
                {
                    continueCommand = value;
                    OnPropertyChanged(nameof(ContinueCommand));
                }
            }
        }

        private RelayCommand cancelCommand;
        public RelayCommand CancelCommand
        {
            get => cancelCommand;
            set
            {
                if (cancelCommand != value)
                {
                    cancelCommand = value;
                    OnPropertyChanged(nameof(CancelCommand));
                }
            }
        }

        /// <summary>
        /// Singular for a count of 0 or 1, plural from 2. For example, 0 selected items shows the
        /// singular label.
        /// </summary>
        public string ItemsLabelText => SelectedItemCount <= 1 ? AppResources.Label_Item : AppResources.Label_Items;

        private bool hasItemUploading;
        public bool HasItemUploading
        {
            get => this.hasItemUploading;
            // Set also through the SetHasItemUploading callback, which is how the actions object
            // changes it.
            set => Set(nameof(HasItemUploading), ref this.hasItemUploading, value);
        }

        private bool hasZoneViolation;
        public bool HasZoneViolation
        {
            get => this.hasZoneViolation;
            set => Set(nameof(HasZoneViolation), ref this.hasZoneViolation, value);
        }

        public UploadItemsControlViewModel(IAppService appService, IMessenger messenger, Core.Services.IUIDispatcherService dispatcherService, IIdentityService identityService)
            : base(appService, messenger, dispatcherService, identityService)
        {
            // Continue can run only while no item is uploading, so a change of HasItemUploading
            // must make the command check again. The null check is needed because this handler is
            // attached before ContinueCommand is created.
            this.PropertyChanged += (sender, args) =>
            {
                switch (args.PropertyName)
                {
                    case nameof(this.HasItemUploading):
                        ContinueCommand?.RaiseCanExecuteChanged();
                        break;
                }
            };

            this.ContinueCommand = new RelayCommand(this.ExecuteContinueCommand, this.CanExecuteContinueCommand);
            this.CancelCommand = new RelayCommand(this.ExecuteCancelCommand, this.CanExecuteCancelCommand);
            this.RemoveItemCommand = new RelayCommand<ItemToDisplay>(this.ExecuteRemoveItemCommand, this.CanExecuteRemoveItemCommand);
            this.ClearAllItemsCommand = new RelayCommand(this.ExecuteClearAllCommand, this.CanExecuteClearAllCommand);
        }

        /// <summary>
        /// SelectedItemCount and ItemsLabelText are computed, so changes to the list must be
        /// announced by hand to refresh them.
        /// </summary>
        private void SelectedToAddItems_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            OnPropertyChanged(nameof(SelectedItemCount));
            OnPropertyChanged(nameof(ItemsLabelText));
        }

        /// <summary>
        /// A null argument leaves the view model unchanged and only clears IsBusy again.
        /// </summary>
        public void LoadFileList(IAddMoreItemsActions addMoreItemsActions)
        {
            this.IsBusy = true;
            if (addMoreItemsActions == null)
            {
                this.IsBusy = false;
                return;
            }

            this.AddMoreItemsActions = addMoreItemsActions;

            // The callbacks are assigned before LoadInitItemsToAdd and UploadAsync run, so any
            // report those calls make lands on this view model.
            this.AddMoreItemsActions.SetHasZoneViolation = SetHasZoneViolation;
            this.AddMoreItemsActions.SetHasItemUploading = SetHasItemUploading;

            // The handler is attached to the collection that the actions object exposes; Reset
            // detaches it from the same collection.
            this.SelectedToAddItems.CollectionChanged += this.SelectedToAddItems_CollectionChanged;
            this.AddMoreItemsActions.LoadInitItemsToAdd();
            // The upload is started without being awaited, so LoadFileList returns and clears
            // IsBusy while the upload may still be running.
            this.AddMoreItemsActions.UploadAsync().Forget();
            this.IsBusy = false;
        }

        /// <summary>
        /// Selected items are moved to the final list before the close request, so the window's
        /// listeners see the updated list.
        /// </summary>
        private void ExecuteContinueCommand()
        {
            this.IsBusy = true;
            this.AddMoreItemsActions.AddSelectedItemsToFinalList();

            this.UploadWindowClose?.Invoke(this, EventArgs.Empty);
        }

        private bool CanExecuteContinueCommand()
        {
            // Disabled while any item is uploading, as reported through SetHasItemUploading.
            return !HasItemUploading;
        }

        private void ExecuteCancelCommand()
        {
            this.UploadWindowClose?.Invoke(this, EventArgs.Empty);
        }

        private bool CanExecuteCancelCommand()
        {
            return true;
        }
       

        /// <summary>
        /// This is async void, so callers cannot await it. IsBusy stays true from the start until
        /// AddPathsAsync has returned.
        /// </summary>
        public async void ExecuteAddMoreCommand(System.Collections.Generic.IEnumerable<string> paths)
        {
            this.IsBusy = true;
            AddItemDialogResult addItemDialogResult = await this.AddMoreItemsActions.AddPathsAsync(paths, true);
            // A new upload starts only when the dialog result has items to add and also needs an
            // external add; otherwise the paths are only added.
            if (addItemDialogResult.HasItemToAdd && addItemDialogResult.NeedToAddExternal)
            {
                this.AddMoreItemsActions.UploadAsync().Forget();
            }
            this.IsBusy = false;
        }

        /// <summary>
        /// Adding more is allowed only when the actions object has no items waiting to upload.
        /// </summary>
        public bool CanExecuteAddMoreCommand()
        {
            return this.AddMoreItemsActions.ItemsToUpload.Count == 0;
        }

        private void SetHasZoneViolation(bool hasZoneViolation)
        {
            this.HasZoneViolation = hasZoneViolation;
        }

        private void SetHasItemUploading(bool hasItemUploading)
        {
            this.HasItemUploading = hasItemUploading;
        }

        /// <summary>
        /// The removal runs without being awaited; list changes reach the count and label through
        /// the collection handler.
        /// </summary>
        private void ExecuteRemoveItemCommand(ItemToDisplay item)
        {
            this.AddMoreItemsActions.RemoveItemToAddAsync(item).Forget();
        }

        private bool CanExecuteRemoveItemCommand(ItemToDisplay item)
        {
            return true;
        }

        /// <summary>
        /// IsBusy is cleared right after the removal starts, without waiting for it to finish.
        /// </summary>
        private void ExecuteClearAllCommand()
        {
            this.IsBusy = true;
            this.AddMoreItemsActions.RemoveItemToAddAllAsync().Forget();
            this.IsBusy = false;
        }

        private bool CanExecuteClearAllCommand()
        {
            // Enabled only while at least one item is selected; a null AddMoreItemsActions throws
            // here.
            return this.AddMoreItemsActions.GetSelectedToAddItemsCount() > 0;
        }

        /// <summary>
        /// Skips AddMoreItemsActions when LoadFileList has not set it; the collection handler is detached so
        /// a later load does not subscribe a second time.
        /// </summary>
        public override void Reset()
        {
            base.Reset();
            // The two flags are cleared directly, not through the callbacks, so the Continue
            // command is re-evaluated through the PropertyChanged handler.
            this.AddMoreItemsActions?.ResetForUpload();
            this.HasZoneViolation = false;
            this.HasItemUploading = false;
            if (this.AddMoreItemsActions != null)
            {
                this.SelectedToAddItems.CollectionChanged -= this.SelectedToAddItems_CollectionChanged;
            }
            this.IsBusy = false;
            this.IsLoaded = false;
        }
    }
}
