// Stand-in for the product's shared Windows model enums (MeldaRix.Client.Windows.Models.Enums), which are not in this repo.
using System;

namespace MeldaRix.Client.Windows.Models.Enums
{
    /// <summary>
    /// What the user may do with an item (the permission bits of the service's item info).
    /// </summary>
    [Flags]
    public enum ItemAction
    {
        None = 0,
        CanAddFolder = 1 << 0,
        CanAddNote = 1 << 1,
        CanView = 1 << 2,
        CanDownload = 1 << 3,
        CanUpload = 1 << 4,
        CanSend = 1 << 5,
        CanDeleteCurrentItem = 1 << 6,
        CanDeleteChildItems = 1 << 7,
        CanManagePermissions = 1 << 8
    }

    /// <summary>
    /// Why an item is (or is not) kept on the local disk.
    /// </summary>
    public enum SyncReason
    {
        Unsynchronized = 0,
        Cloud = Unsynchronized,
        Sync = 2
    }

    /// <summary>
    /// How much of a folder is synced.
    /// </summary>
    public enum SyncState
    {
        NotSynced = 0,
        PartiallySynced = 1,
        Synced = 2
    }

    /// <summary>
    /// What kind of change conflicts between the local and the remote copy.
    /// </summary>
    public enum FileConflictType
    {
        Content = 0,
        Renamed = 1,
        MovedOrDeleted = 2,
        CheckedOut = 3,
        ConnectorRename = 4,
        ConnectorMove = 5
    }

    /// <summary>
    /// How a conflict is resolved.
    /// </summary>
    public enum FileConflictResolutionType
    {
        Prompt = 0,
        SaveACopy = 1,
        Overwrite = 2,
        Discard = 3
    }
}
