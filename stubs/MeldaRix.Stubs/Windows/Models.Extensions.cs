// Stand-in for the product's model extension methods (MeldaRix.Client.Windows.Models.Extensions), which are not in this repo.
using System;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Windows.Models.App;

namespace MeldaRix.Client.Windows.Models.Extensions
{
    public static class ObjectExtensions
    {
        /// <summary>
        /// Casts one object to the given model type, naming both types when it is not one.
        /// </summary>
        public static T Cast<T>(this object value)
        {
            if (value is T typed)
            {
                return typed;
            }

            throw new InvalidCastException($"A {value?.GetType().Name ?? "null"} is not a {typeof(T).Name}.");
        }
    }

    /// <summary>
    /// Questions about the service's items. The service's special folders are known by their ids.
    /// </summary>
    public static class ItemExtensions
    {
        public const string FavoritesId = "favorites";
        public const string AllSharedId = "allshared";
        public const string FileBoxId = "box";
        public const string PersonalFoldersId = "home";
        public const string ConnectorsId = "connectors";
        private const string ConnectorGroupIdPrefix = "c-";

        public static bool IsFavorites(this Item item)
        {
            return HasId(item, FavoritesId);
        }

        public static bool IsAllShared(this Item item)
        {
            return HasId(item, AllSharedId);
        }

        public static bool IsFileBox(this Item item)
        {
            return HasId(item, FileBoxId);
        }

        /// <summary>
        /// The folder of the user's personal folders (or one marked as the user's own folders).
        /// </summary>
        public static bool IsPersonalFolder(this Item item)
        {
            return HasId(item, PersonalFoldersId) || item?.Info?.IsMyFolders == true;
        }

        /// <summary>
        /// The folder that lists the connectors, or a group of connectors of one kind.
        /// </summary>
        public static bool IsConnectorGroup(this Item item)
        {
            return item?.Id != null
                && (HasId(item, ConnectorsId) || item.Id.StartsWith(ConnectorGroupIdPrefix, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// An item that lives in a connected storage rather than in the account's own storage.
        /// </summary>
        public static bool IsConnectorItem(this Item item)
        {
            return item != null && MeldaRix.Client.Core.CoreUtils.IsConnectorItem(item.url ?? item.GetObjectUri());
        }

        /// <summary>
        /// A file that someone has checked out (locked for editing).
        /// </summary>
        public static bool IsCheckedOut(this File file)
        {
            return file != null && (file.LockedBy != null || file.FileLockInfo != null);
        }

        private static bool HasId(Item item, string id)
        {
            return string.Equals(item?.Id, id, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Tells the drive's two kinds of items apart: items of the file-sharing service (v3) and
    /// resources of the Oakwood storage.
    /// </summary>
    public static class FileSystemItemExtensions
    {
        public static bool IsOakwoodItem(this IFileSystemItemBase item)
        {
            return item is IFileSystemOakwoodItem;
        }

        public static bool IsOakwoodItem(this IFileSystemItemBase item, out IFileSystemOakwoodItem oakwoodItem)
        {
            oakwoodItem = item as IFileSystemOakwoodItem;
            return oakwoodItem != null;
        }

        public static bool IsV3Item(this IFileSystemItemBase item)
        {
            return item is IFileSystemItem;
        }
    }
}
