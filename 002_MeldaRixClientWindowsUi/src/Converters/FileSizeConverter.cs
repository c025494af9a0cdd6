/*
 * Produces the size text shown for a list entry. For API items, links and notes show a type label,
 * and other items show a rounded size that is cached on the item. Folders show nothing, a friendly
 * provider name for empty connector folders, or the size text. Local FileSystemOakwoodFile values
 * are formatted from their byte count, and any other value gives an empty string.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Windows.Data;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Extensions;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core;
using MeldaRix.Client.Core.Models.Helpers;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Models.Extensions;

namespace MeldaRix.Client.Windows.Ui.Converters
{
    public class FileSizeConverter : IValueConverter
    {
        /// <summary>
        /// A dictionary mapping Item Connector provider names to end-user-friendly names.
        /// </summary>
        [SuppressMessage("ReSharper", "StringLiteralTypo")]
        private static readonly Dictionary<string, string> ProviderMap = new Dictionary<string, string>
        {
            {"cifs", AppResources.NetworkShares},
            {"sp", AppResources.SharePoint},
            {"shareconnect", AppResources.ShareConnect},
            {"dropbox", AppResources.Dropbox},
            {"box", AppResources.Box},
            {"onedrive", AppResources.OneDrive},
            {"googledrive", AppResources.GoogleDrive},
            {"sp365", AppResources.SharePoint365},
            {"odb365", AppResources.OneDriveBusiness365},
        };

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var fileSize = "";
            if (value as Item != null)
            {
                var item = value as Item;
                if (item == null) return string.Empty;

                if (item is Link)
                {
                    return AppResources.Link;
                }
                if (item is Note)
                {
                    return AppResources.Note;
                }

                // The formatted size is computed once and stored on the item as FormattedSize, so
                // later bindings of the same item skip formatting; a null FileSizeBytes formats as
                // zero bytes.
                if (!item.TryGetProperty("FormattedSize", out fileSize))
                {
                    fileSize = FileSizeHelper.GetFileSizeStringFromBytesRounded(item.FileSizeBytes ?? 0L);
                    item.AddProperty("FormattedSize", fileSize);
                }

                var folder = item as Folder;
                if (folder != null)
                {
                    if (folder.Parent != null)
                    {
                        // Folders directly under these fixed parent ids show no size text.
                        if (folder.Parent.Id == "top" || folder.Parent.Id == "connectors" || folder.Parent.Id == "c-pcc" || folder.Parent.Id == "c-o365")
                        {
                            return string.Empty;
                        }
                    }
                    // A symbolic link's target takes precedence over the folder's own url; with
                    // neither, the connector checks are skipped.
                    var connectedUrl = (folder as SymbolicLink)?.Link ?? folder.url;
                    // This piece of code displays the size of the item connector as provided by the server (for the item connectors for which we set the file size as the only supported connectors are the one's like CIFS and SharePoint.
                    // We don't show it for the the file boxes.
                    var isConnector = connectedUrl != null && CoreUtils.IsConnectorItem(connectedUrl);

                    var isFileBox = folder.IsFileBox();
                    // Managed Connectors
                    if ((folder.FileCount ?? 0) == 0 && connectedUrl != null && isConnector)
                    {
                        // We do not want to show the provider info for the folders which are children of the ShareConnect Administrator folder. 
                        if (string.Equals(folder.Parent?.Id, "c-shareconnect", StringComparison.OrdinalIgnoreCase))
                        {
                            return string.Empty;
                        }

                        // Example: a connector url whose provider is "OneDrive" becomes "onedrive"
                        // and shows the OneDrive label; an unmapped provider continues to the
                        // check below.
                        var provider = MeldaRixClient.GetProvider(connectedUrl).ToLower();
                        if (ProviderMap.TryGetValue(provider, out var mappedProvider))
                        {
                            return mappedProvider;
                        }
                    }

                    // File boxes and folders with no known file count show nothing; any other
                    // folder falls through and shows its cached size text.
                    if (isFileBox || !folder.FileCount.HasValue)
                    {
                        return string.Empty;
                    }
                }
            }
            else if (value as FileSystemOakwoodFile != null)
            {
                var fileSystemOakwoodItem = value as FileSystemOakwoodFile;
                // Local files are formatted on every call and are not cached.
                fileSize = FileSizeHelper.GetFileSizeStringFromBytesRounded(fileSystemOakwoodItem.FileSizeBytes ?? 0L);
            }

            return fileSize;
        }
        
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
