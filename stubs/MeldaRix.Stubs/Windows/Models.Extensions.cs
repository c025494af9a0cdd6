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

        public static bool IsAllShared(this Item item)
        {
            return HasId(item, AllSharedId);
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

        /// <summary>
        /// Whether the drive's folder is the user's personal folders root, as the service marks it.
        /// </summary>
        public static bool IsPersonalFolder(this FileSystemFolder folder)
        {
            return folder != null && ItemModelExtensions.IsPersonalFolder(folder);
        }
    }
}
