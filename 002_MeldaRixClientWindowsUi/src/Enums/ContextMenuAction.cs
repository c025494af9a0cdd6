/*
 * A bit-flag set of context-menu commands in which each command owns one bit, so several can be
 * allowed together. Unspecified, which is zero, means no command is allowed.
 */
#region

using System;

#endregion

namespace MeldaRix.Client.Windows.Ui.Enums
{
    [Flags]
    public enum ContextMenuAction
    {
        /// <summary>
        /// Combine flags with |: CheckOut | CheckIn gives 0x60. Test a flag with a bitwise and.
        /// </summary>
        Unspecified = 0x0000,
        AddPeopleToFolder = 0x0001,
        ManageFolderPermissions = 0x0002,
        SendForSignature = 0x0004,
        OpenInWebsite = 0x0008,
        ViewDetails = 0x0010,
        CheckOut = 0x0020,
        CheckIn = 0x0040,
        Favorite = 0x0080,
        RemoveFavorite = 0x0100,
        RefreshContent = 0x200,
        ConnectorSignIn = 0x400,
        Download = 0x800,
        Upload = 0x1000,
        DiscardCheckOut = 0x2000,
        Sync = 0x4000,
        Unsync = 0x8000,
        OpenOriginalLocation = 0x10000,
        Resolve = 0x20000,
        Share = 0x40000,
        InitiateWorkflow_TopLevel = 0x80000,
        Request = 0x100000,
    }
}
