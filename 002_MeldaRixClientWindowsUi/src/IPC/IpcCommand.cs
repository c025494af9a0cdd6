/*
 * Command names exchanged over IPC, one string per request. Each value equals its constant name,
 * and the text must match exactly on both ends of the channel.
 */
namespace MeldaRix.Client.Windows.Ui.IPC
{
    public static class IpcCommand
    {
        public const string GetAllowedActions = "GetAllowedActions";
        public const string RefreshContent = "RefreshContent";
        public const string OpenInMeldaRix = "OpenInMeldaRix";
        public const string Share = "Share";
        public const string InitiateWorkflow = "InitiateWorkflow";
        public const string Request = "Request";
        public const string AddPeopleToFolder = "AddPeopleToFolder";
        public const string ManageFolderPermissions = "ManageFolderPermissions";
        public const string ViewDetails = "ViewDetails";
        public const string AddFavorite = "AddFavorite";
        public const string RemoveFavorite = "RemoveFavorite";
        /// <summary>
        /// GetBadge, GetMountPoints, SimulateOfflineMode and SetAutoConflictResolutionType have no
        /// method of the same name on IContextMenuActionService. SfResult has error codes for
        /// failures of the last two.
        /// </summary>
        public const string GetBadge = "GetBadge";
        public const string CheckOut = "CheckOut";
        public const string CheckIn = "CheckIn";
        public const string ConnectorSignIn = "ConnectorSignIn";
        public const string Download = "Download";
        public const string Upload = "Upload";
        public const string DiscardCheckOut = "DiscardCheckOut";
        public const string ResolvePath = "ResolvePath";
        public const string Sync = "Sync";
        public const string Unsync = "Unsync";
        public const string OpenOriginalLocation = "OpenOriginalLocation";
        public const string GetMountPoints = "GetMountPoints";
        public const string Resolve = "Resolve";
        public const string SimulateOfflineMode = "SimulateOfflineMode";
        public const string SetAutoConflictResolutionType = "SetAutoConflictResolutionType";
        public const string SendForSignature = "SendForSignature";
    }
}
