// Stand-in for the product's item icon map (MeldaRix.Client.Windows.Models.App), which is not in this repo.
using System;
using System.Collections.Generic;
using MeldaRix.Api.Client.Models;

namespace MeldaRix.Client.Windows.Models.App
{
    /// <summary>
    /// The icon kinds of items: special folders, connectors and file types.
    /// </summary>
    public enum ItemIconId
    {
        Unknown = 0,
        MyFilesAndFolders,
        Favorites,
        AllShared,
        NetworkShares,
        SharePoint,
        PersonalCloud,
        Office365,
        Documentum,
        Box,
        Dropbox,
        OneDrive,
        GoogleDrive,
        SharePoint365,
        OneDriveBusiness365,
        Folder,
        Note,
        FileBox,
        WindowsDrive,
        MacDrive,
        AdobeIllustrator,
        AdobeAir,
        Audio,
        Code,
        Dwg,
        Eps,
        Excel,
        Flash,
        AdobeIndesign,
        Key,
        Mdb,
        Movie,
        Mpp,
        Numbers,
        Nwc,
        Nwd,
        Nwf,
        Pages,
        Pdf,
        Picture,
        PowerPoint,
        AdobePhotoshop,
        Publisher,
        Qbb,
        Qbw,
        Rvt,
        Txt,
        Link,
        Vsd,
        Word,
        Zip,
        RequestList
    }

    /// <summary>
    /// Chooses the icon of an item: special folders and connector groups by their ids, other
    /// folders as folders, files by the extension of their name.
    /// </summary>
    public static class ItemIconMap
    {
        private static readonly Dictionary<string, ItemIconId> FolderIds = new Dictionary<string, ItemIconId>(StringComparer.OrdinalIgnoreCase)
        {
            { "home", ItemIconId.MyFilesAndFolders },
            { "top", ItemIconId.MyFilesAndFolders },
            { "favorites", ItemIconId.Favorites },
            { "allshared", ItemIconId.AllShared },
            { "box", ItemIconId.FileBox },
            { "c-cifs", ItemIconId.NetworkShares },
            { "c-sp", ItemIconId.SharePoint },
            { "c-personal", ItemIconId.PersonalCloud },
            { "c-office365", ItemIconId.Office365 },
            { "c-documentum", ItemIconId.Documentum },
            { "c-box", ItemIconId.Box },
            { "c-dropbox", ItemIconId.Dropbox },
            { "c-onedrive", ItemIconId.OneDrive },
            { "c-googledrive", ItemIconId.GoogleDrive },
            { "c-sharepoint365", ItemIconId.SharePoint365 },
            { "c-onedrivebusiness365", ItemIconId.OneDriveBusiness365 },
        };

        private static readonly Dictionary<string, ItemIconId> Extensions = new Dictionary<string, ItemIconId>(StringComparer.OrdinalIgnoreCase)
        {
            { ".ai", ItemIconId.AdobeIllustrator },
            { ".air", ItemIconId.AdobeAir },
            { ".mp3", ItemIconId.Audio }, { ".wav", ItemIconId.Audio }, { ".wma", ItemIconId.Audio }, { ".m4a", ItemIconId.Audio }, { ".flac", ItemIconId.Audio },
            { ".cs", ItemIconId.Code }, { ".js", ItemIconId.Code }, { ".html", ItemIconId.Code }, { ".htm", ItemIconId.Code }, { ".xml", ItemIconId.Code }, { ".json", ItemIconId.Code }, { ".css", ItemIconId.Code },
            { ".dwg", ItemIconId.Dwg },
            { ".eps", ItemIconId.Eps },
            { ".xls", ItemIconId.Excel }, { ".xlsx", ItemIconId.Excel }, { ".xlsm", ItemIconId.Excel }, { ".csv", ItemIconId.Excel },
            { ".swf", ItemIconId.Flash }, { ".fla", ItemIconId.Flash },
            { ".indd", ItemIconId.AdobeIndesign },
            { ".key", ItemIconId.Key },
            { ".mdb", ItemIconId.Mdb }, { ".accdb", ItemIconId.Mdb },
            { ".mp4", ItemIconId.Movie }, { ".mov", ItemIconId.Movie }, { ".avi", ItemIconId.Movie }, { ".wmv", ItemIconId.Movie }, { ".mkv", ItemIconId.Movie },
            { ".mpp", ItemIconId.Mpp },
            { ".numbers", ItemIconId.Numbers },
            { ".nwc", ItemIconId.Nwc },
            { ".nwd", ItemIconId.Nwd },
            { ".nwf", ItemIconId.Nwf },
            { ".pages", ItemIconId.Pages },
            { ".pdf", ItemIconId.Pdf },
            { ".jpg", ItemIconId.Picture }, { ".jpeg", ItemIconId.Picture }, { ".png", ItemIconId.Picture }, { ".gif", ItemIconId.Picture }, { ".bmp", ItemIconId.Picture }, { ".tif", ItemIconId.Picture }, { ".tiff", ItemIconId.Picture },
            { ".ppt", ItemIconId.PowerPoint }, { ".pptx", ItemIconId.PowerPoint },
            { ".psd", ItemIconId.AdobePhotoshop },
            { ".pub", ItemIconId.Publisher },
            { ".qbb", ItemIconId.Qbb },
            { ".qbw", ItemIconId.Qbw },
            { ".rvt", ItemIconId.Rvt },
            { ".txt", ItemIconId.Txt }, { ".log", ItemIconId.Txt }, { ".rtf", ItemIconId.Txt },
            { ".url", ItemIconId.Link }, { ".lnk", ItemIconId.Link },
            { ".vsd", ItemIconId.Vsd }, { ".vsdx", ItemIconId.Vsd },
            { ".doc", ItemIconId.Word }, { ".docx", ItemIconId.Word },
            { ".zip", ItemIconId.Zip }, { ".rar", ItemIconId.Zip }, { ".7z", ItemIconId.Zip },
        };

        public static ItemIconId GetIconId(ODataObject item)
        {
            switch (item)
            {
                case Folder folder:
                    return folder.Id != null && FolderIds.TryGetValue(folder.Id, out var folderIcon) ? folderIcon : ItemIconId.Folder;
                case Note _:
                    return ItemIconId.Note;
                case Link _:
                    return ItemIconId.Link;
                case Item file:
                    return GetFileIconId(file.FileName ?? file.Name);
                default:
                    return ItemIconId.Unknown;
            }
        }

        public static ItemIconId GetOakwoodIconId(IFileSystemOakwoodItem item)
        {
            if (item is IFileSystemFolderBase)
            {
                return ItemIconId.Folder;
            }

            return item == null ? ItemIconId.Unknown : GetFileIconId(item.Name.Value);
        }

        private static ItemIconId GetFileIconId(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                return ItemIconId.Unknown;
            }

            var extension = System.IO.Path.GetExtension(fileName);
            return Extensions.TryGetValue(extension ?? string.Empty, out var icon) ? icon : ItemIconId.Unknown;
        }
    }
}
