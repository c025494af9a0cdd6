/*
 * Turns items into image URIs for display: a fixed table pairs each icon identifier with a bundled
 * image resource, and the public lookups first reduce their input to an identifier and then read
 * the table. Item objects go through ItemIconMap.GetIconId, file-system items through
 * ItemIconMap.GetOakwoodIconId, and a bare path is first wrapped in a File so it can take the item
 * route. The two item-based lookups fall back to the Unknown image when the identifier has no
 * entry, while the identifier overload reads the table directly. The table is built once, in the
 * static constructor, and only read afterwards.
 */
using MeldaRix.Client.Core;
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Ui.Resources;
using System;
using System.Collections.Generic;
using File = MeldaRix.Api.Client.Models.File;
using ODataObject = MeldaRix.Api.Client.Models.ODataObject;
using Folder = MeldaRix.Api.Client.Models.Folder;

namespace MeldaRix.Client.Windows.Ui.Helpers
{
    public class ItemIconHelper
    {
        /// <summary>
        /// Shared by all callers and filled once; nothing writes to it after the static
        /// constructor, so concurrent reads need no locking.
        /// </summary>
        private static readonly Dictionary<ItemIconId, Uri> IconMap;

        /// <summary>
        /// Runs before any static member is first used, so every lookup sees the complete table.
        /// Some identifiers share an image: OneDrive and OneDriveBusiness365 both map to
        /// Connector_OneDrive. The Unknown entry must stay, because both fallbacks index it
        /// directly and would throw KeyNotFoundException without it.
        /// </summary>
        static ItemIconHelper()
        {
            IconMap =
                new Dictionary<ItemIconId, Uri> {
                            { ItemIconId.MyFilesAndFolders, ImageResources.FileTypes.MyFiles },
                            { ItemIconId.Favorites, ImageResources.FileTypes.Favorites },
                            { ItemIconId.AllShared, ImageResources.FileTypes.AllShared },
                            { ItemIconId.NetworkShares, ImageResources.FileTypes.Connector_CIFS },
                            { ItemIconId.SharePoint, ImageResources.FileTypes.Connector_SP },
                            { ItemIconId.PersonalCloud, ImageResources.FileTypes.Connector_PersonalCloud },
                            { ItemIconId.Office365, ImageResources.FileTypes.Connector_Office365 },
                            { ItemIconId.Documentum, ImageResources.FileTypes.Connector_Documentum },
                            { ItemIconId.Box, ImageResources.FileTypes.Connector_Box },
                            { ItemIconId.Dropbox, ImageResources.FileTypes.Connector_Dropbox },
                            { ItemIconId.OneDrive, ImageResources.FileTypes.Connector_OneDrive },
                            { ItemIconId.GoogleDrive, ImageResources.FileTypes.Connector_GoogleDrive },
                            { ItemIconId.SharePoint365, ImageResources.FileTypes.Connector_SharePoint365 },
                            { ItemIconId.OneDriveBusiness365, ImageResources.FileTypes.Connector_OneDrive },
                            { ItemIconId.Folder, ImageResources.FileTypes.Folder },
                            { ItemIconId.Note, ImageResources.FileTypes.Note },
                            { ItemIconId.FileBox, ImageResources.FileTypes.FileBox },
                            { ItemIconId.WindowsDrive, ImageResources.FileTypes.WindowsDrive },
                            { ItemIconId.MacDrive, ImageResources.FileTypes.MacDrive },
                            { ItemIconId.AdobeIllustrator, ImageResources.FileTypes.Ai },
                            { ItemIconId.AdobeAir, ImageResources.FileTypes.Air },
                            { ItemIconId.Audio, ImageResources.FileTypes.Audio },
                            { ItemIconId.Code, ImageResources.FileTypes.Code },
                            { ItemIconId.Dwg, ImageResources.FileTypes.Dwg },
                            { ItemIconId.Eps, ImageResources.FileTypes.Eps },
                            { ItemIconId.Excel, ImageResources.FileTypes.Excel },
                            { ItemIconId.Flash, ImageResources.FileTypes.Flash },
                            { ItemIconId.AdobeIndesign, ImageResources.FileTypes.Ind },
                            { ItemIconId.Key, ImageResources.FileTypes.Key },
                            { ItemIconId.Mdb, ImageResources.FileTypes.Mdb },
                            { ItemIconId.Movie, ImageResources.FileTypes.Movie },
                            { ItemIconId.Mpp, ImageResources.FileTypes.Mpp },
                            { ItemIconId.Numbers, ImageResources.FileTypes.Numbers },
                            { ItemIconId.Nwc, ImageResources.FileTypes.Nwc },
                            { ItemIconId.Nwd, ImageResources.FileTypes.Nwd },
                            { ItemIconId.Nwf, ImageResources.FileTypes.Nwf },
                            { ItemIconId.Pages, ImageResources.FileTypes.Pages },
                            { ItemIconId.Pdf, ImageResources.FileTypes.Pdf },
                            { ItemIconId.Picture, ImageResources.FileTypes.Picture },
                            { ItemIconId.PowerPoint, ImageResources.FileTypes.Powerpoint },
                            { ItemIconId.AdobePhotoshop, ImageResources.FileTypes.Ps },
                            { ItemIconId.Publisher, ImageResources.FileTypes.Publisher },
                            { ItemIconId.Qbb, ImageResources.FileTypes.Qbb },
                            { ItemIconId.Qbw, ImageResources.FileTypes.Qbw },
                            { ItemIconId.Rvt, ImageResources.FileTypes.Rvt },
                            { ItemIconId.Txt, ImageResources.FileTypes.Txt },
                            { ItemIconId.Link, ImageResources.FileTypes.Link },
                            { ItemIconId.Vsd, ImageResources.FileTypes.Vsd },
                            { ItemIconId.Word, ImageResources.FileTypes.Word },
                            { ItemIconId.Zip, ImageResources.FileTypes.Zip },
                            { ItemIconId.Unknown, ImageResources.FileTypes.Unknown },
                            { ItemIconId.RequestList, ImageResources.FileTypes.RequestList },
                        };
        }

        /// <summary>
        /// GetImageFromFilePath - used to get the image uri for a file path.
        /// </summary>
        public static Uri GetImageFromFilePath(string path)
        {
            // Only FileName is set on the new File, so the icon is chosen from the path text plus
            // whatever a freshly constructed File holds; "C:\docs\report.pdf" takes the same route
            // as any File with that name.
            File file = new File();
            file.FileName = path;
            return (GetImageUri(file));
        }

        public static Uri GetImageUri(ODataObject item)
        {
            // The identifier comes from ItemIconMap, and the rules for picking it live there, not
            // here.
            ItemIconId iconId = ItemIconMap.GetIconId(item);

            // TryGetValue is used instead of the indexer, so an identifier missing from the table
            // yields the Unknown image rather than a KeyNotFoundException.
            if (!IconMap.TryGetValue(iconId, out var uri))
            {
                uri = IconMap[ItemIconId.Unknown];
            }

            return uri;
        }

        public static Uri GetImageUri(IFileSystemOakwoodItem fileSystemOakwoodItem)
        {
            // Same fallback as the item overload, but the identifier comes from the file-system
            // specific mapping.
            ItemIconId iconId = ItemIconMap.GetOakwoodIconId(fileSystemOakwoodItem);

            if (!IconMap.TryGetValue(iconId, out var uri))
            {
                uri = IconMap[ItemIconId.Unknown];
            }

            return uri;
        }

        public static Uri GetImageUri(ItemIconId iconId)
        {
            // No fallback here: an identifier missing from the table throws KeyNotFoundException,
            // so callers must pass one of the mapped identifiers.
            return IconMap[iconId];
        }

        public enum IconSize
        {
            Small,
            Medium,
            Large
        }
    }

}
