/*
 * Declares how items are added to a share. Paths are added asynchronously, items waiting for
 * upload are kept in a concurrent dictionary keyed by MountPointPath, and selected items are moved
 * into a final list. Zone-violation and uploading state reach the caller through settable
 * callbacks.
 */
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Windows.Models.Types;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified {
    public interface IAddMoreItemsActions {
        IList<Item> SelectedItems { get; }

        /// <summary>
        /// The parameter is nullable, so callers may pass null.
        /// </summary>
        void RefreshItems(IList<Item>? itemsToShare);

        ConcurrentDictionary<MountPointPath, Item> ItemsToUpload { get; }

        void Reset();

        Task<AddItemDialogResult> AddPathsAsync(IEnumerable<string> paths, bool addedFromUploadDialog);



        Task UploadAsync();

        void LoadInitItemsToAdd();

        void AddSelectedItemsToFinalList();

        void ResetForUpload();

        Task RemoveItemToAddAsync(ItemToDisplay item);

        Task RemoveItemToAddAllAsync();

        /// <summary>
        /// Callers assign these delegates, and each one receives the current state as a bool.
        /// </summary>
        Action<bool> SetHasZoneViolation { get; set; }
        Action<bool> SetHasItemUploading { get; set; }
        ObservableCollection<ItemToDisplay> SelectedToAddItems { get; }

        int GetSelectedToAddItemsCount();
    }
}
