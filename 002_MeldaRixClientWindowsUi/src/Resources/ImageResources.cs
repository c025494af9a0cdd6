/*
 * Central list of WPF pack URIs for icons stored as resources in the MeldaRix assembly. Each
 * property is a static get-only Uri built once during type initialization, so every caller shares
 * the same instance. Top-level entries draw on two folders: MeldaRixAssets for .ico files and
 * Common for .svg files. ApprovalIcons reuses the Common prefix, and FileTypes builds URIs under
 * Common/FileTypes through CreateUri. The SVG entries are the kind of URI that SvgImage.FromUri
 * turns into drawings.
 */
using System;

namespace MeldaRix.Client.Windows.Ui.Resources
{
    public static class ImageResources
    {
        /// <summary>
        /// The prefix ends with a slash, so file names are appended directly; "window_icon.ico"
        /// yields ".../Assets/MeldaRixAssets/window_icon.ico".
        /// </summary>
        public const string AppAssetsUriPrefix = "pack://application:,,,/MeldaRix;component/Assets/MeldaRixAssets/";

        /// <summary>
        /// Plain concatenation here gives the same string as the interpolation used further down.
        /// </summary>
        public static Uri WindowIcon { get; } = new Uri(AppAssetsUriPrefix + "window_icon.ico");

        public static Uri AppIcon { get; } = new Uri(AppAssetsUriPrefix + "app_icon.ico");

        /// <summary>
        /// UriPrefix is declared further down but is a const, so its value is inlined at compile
        /// time and these initializers never see it unset.
        /// </summary>
        public static Uri GroupAvatar { get; } = new Uri($"{UriPrefix}groups-avatar.svg");

        public static Uri Search { get; } = new Uri($"{UriPrefix}search.svg");

        public static Uri SearchDark { get; } = new Uri($"{UriPrefix}search_d.svg");

        /// <summary>
        /// ErrorIcon is an .ico taken from the MeldaRixAssets folder, unlike its SVG neighbours,
        /// which come from Common.
        /// </summary>
        public static Uri ErrorIcon { get; } = new Uri($"{AppAssetsUriPrefix}error.ico");

        /// <summary>
        /// Resolves to the same path as FileTypes.Folder, yet it is a separate Uri instance.
        /// </summary>
        public static Uri FolderIcon { get; } = new Uri($"{UriPrefix}FileTypes/folder.svg");

        public static Uri Success { get; } = new Uri($"{UriPrefix}success_green.svg");

        public static Uri InfoLarge { get; } = new Uri($"{UriPrefix}info.svg");

        /// <summary>
        /// Changing this const into a static readonly field would make the properties above it read
        /// null during type initialization, because static initializers run in declaration order.
        /// </summary>
        public const string UriPrefix = "pack://application:,,,/MeldaRix;component/Assets/Common/";

        /// <summary>
        /// The nested class reads the outer UriPrefix directly, so approval icons live in Common
        /// next to the top-level SVGs.
        /// </summary>
        public static class ApprovalIcons
        {
            public static Uri Approved { get; } = new Uri($"{UriPrefix}approval_approved.svg");

            public static Uri InProgress { get; } = new Uri($"{UriPrefix}approval_in-progress.svg");

            public static Uri Cancelled { get; } = new Uri($"{UriPrefix}approval_cancelled.svg");

            public static Uri Rejected { get; } = new Uri($"{UriPrefix}approval_rejected.svg");

            public static Uri RequestedChange { get; } = new Uri($"{UriPrefix}approval_requested_change.svg");
        }

        public static class FileTypes
        {
            /// <summary>
            /// This spells out UriPrefix plus "FileTypes/" in full, so editing UriPrefix does not
            /// move these icons.
            /// </summary>
            private const string FileTypesUriPrefix = "pack://application:,,,/MeldaRix;component/Assets/Common/FileTypes/";

            /// <summary>
            /// A malformed string makes the Uri constructor throw during type initialization, which
            /// turns the first access to any FileTypes member into a TypeInitializationException.
            /// </summary>
            private static Uri CreateUri(string uri)
            {
                return new Uri(uri);
            }

            public static Uri Ai { get; } = CreateUri($"{FileTypesUriPrefix}ai.svg");

            public static Uri Air { get; } = CreateUri($"{FileTypesUriPrefix}air.svg");

            public static Uri Audio { get; } = CreateUri($"{FileTypesUriPrefix}audio.svg");

            public static Uri Code { get; } = CreateUri($"{FileTypesUriPrefix}code.svg");

            public static Uri Dwg { get; } = CreateUri($"{FileTypesUriPrefix}dwg.svg");

            public static Uri Eps { get; } = CreateUri($"{FileTypesUriPrefix}eps.svg");

            public static Uri Excel { get; } = CreateUri($"{FileTypesUriPrefix}excel.svg");

            /// <summary>
            /// File and Unknown both map to unknown.svg, so callers get the same image for either.
            /// </summary>
            public static Uri File { get; } = CreateUri($"{FileTypesUriPrefix}unknown.svg");

            public static Uri FileBox { get; } = CreateUri($"{FileTypesUriPrefix}filebox.svg");

            public static Uri Flash { get; } = CreateUri($"{FileTypesUriPrefix}flash.svg");

            public static Uri Folder { get; } = CreateUri($"{FileTypesUriPrefix}folder.svg");

            public static Uri Ind { get; } = CreateUri($"{FileTypesUriPrefix}ind.svg");

            public static Uri Key { get; } = CreateUri($"{FileTypesUriPrefix}key.svg");

            public static Uri Mdb { get; } = CreateUri($"{FileTypesUriPrefix}mdb.svg");

            public static Uri Mpp { get; } = CreateUri($"{FileTypesUriPrefix}mpp.svg");

            public static Uri Note { get; } = CreateUri($"{FileTypesUriPrefix}note.svg");

            public static Uri Numbers { get; } = CreateUri($"{FileTypesUriPrefix}numbers.svg");

            public static Uri Nwc { get; } = CreateUri($"{FileTypesUriPrefix}nwc.svg");

            public static Uri Nwd { get; } = CreateUri($"{FileTypesUriPrefix}nwd.svg");

            public static Uri Nwf { get; } = CreateUri($"{FileTypesUriPrefix}nwf.svg");

            public static Uri Pages { get; } = CreateUri($"{FileTypesUriPrefix}pages.svg");

            public static Uri Pdf { get; } = CreateUri($"{FileTypesUriPrefix}pdf.svg");

            public static Uri Picture { get; } = CreateUri($"{FileTypesUriPrefix}picture.svg");

            public static Uri Powerpoint { get; } = CreateUri($"{FileTypesUriPrefix}powerpoint.svg");

            public static Uri Ps { get; } = CreateUri($"{FileTypesUriPrefix}ps.svg");

            public static Uri Publisher { get; } = CreateUri($"{FileTypesUriPrefix}publisher.svg");

            public static Uri Qbb { get; } = CreateUri($"{FileTypesUriPrefix}qbb.svg");

            public static Uri Qbw { get; } = CreateUri($"{FileTypesUriPrefix}qbw.svg");

            public static Uri Rvt { get; } = CreateUri($"{FileTypesUriPrefix}rvt.svg");

            public static Uri Sketch { get; } = CreateUri($"{FileTypesUriPrefix}sketch.svg");

            public static Uri Txt { get; } = CreateUri($"{FileTypesUriPrefix}txt.svg");

            public static Uri Unknown { get; } = CreateUri($"{FileTypesUriPrefix}unknown.svg");

            /// <summary>
            /// Link and Movie use file names that differ from the property names: url.svg and
            /// video.svg.
            /// </summary>
            public static Uri Link { get; } = CreateUri($"{FileTypesUriPrefix}url.svg");

            public static Uri Movie { get; } = CreateUri($"{FileTypesUriPrefix}video.svg");

            public static Uri Vsd { get; } = CreateUri($"{FileTypesUriPrefix}vsd.svg");

            public static Uri Word { get; } = CreateUri($"{FileTypesUriPrefix}word.svg");

            public static Uri Zip { get; } = CreateUri($"{FileTypesUriPrefix}zip.svg");

            public static Uri RequestList { get; } = CreateUri($"{FileTypesUriPrefix}requestlist.svg");

            /// <summary>
            /// MyFiles, Favorites and AllShared all reuse folder.svg; they are separate Uri objects
            /// that compare equal by value.
            /// </summary>
            public static Uri MyFiles { get; } = CreateUri($"{FileTypesUriPrefix}folder.svg");

            public static Uri Favorites { get; } = CreateUri($"{FileTypesUriPrefix}folder.svg");

            public static Uri AllShared { get; } = CreateUri($"{FileTypesUriPrefix}folder.svg");

            /// <summary>
            /// The drive icons follow the "i_" file-name pattern also used by most connectors
            /// below.
            /// </summary>
            public static Uri WindowsDrive { get; } = CreateUri($"{FileTypesUriPrefix}i_windows.svg");

            public static Uri MacDrive { get; } = CreateUri($"{FileTypesUriPrefix}i_mac.svg");

            /// <summary>
            /// CIFS and SP break the "i_" pattern, using networkshares.svg and sharepoint.svg;
            /// SharePoint365 has its own i_sharepoint365.svg.
            /// </summary>
            public static Uri Connector_CIFS { get; } = CreateUri($"{FileTypesUriPrefix}networkshares.svg");

            public static Uri Connector_SP { get; } = CreateUri($"{FileTypesUriPrefix}sharepoint.svg");

            public static Uri Connector_Box { get; } = CreateUri($"{FileTypesUriPrefix}i_box.svg");

            public static Uri Connector_Documentum { get; } = CreateUri($"{FileTypesUriPrefix}i_documentum.svg");

            public static Uri Connector_Dropbox { get; } = CreateUri($"{FileTypesUriPrefix}i_dropbox.svg");

            public static Uri Connector_GoogleDrive { get; } = CreateUri($"{FileTypesUriPrefix}i_googledrive.svg");

            public static Uri Connector_Office365 { get; } = CreateUri($"{FileTypesUriPrefix}i_office365.svg");

            public static Uri Connector_OneDrive { get; } = CreateUri($"{FileTypesUriPrefix}i_onedrive.svg");

            public static Uri Connector_PersonalCloud { get; } = CreateUri($"{FileTypesUriPrefix}i_personalcloud.svg");

            public static Uri Connector_SharePoint365 { get; } = CreateUri($"{FileTypesUriPrefix}i_sharepoint365.svg");
        }
    }
}
