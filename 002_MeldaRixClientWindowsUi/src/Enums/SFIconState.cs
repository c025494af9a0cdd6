/*
 * Bit flags for icon error conditions. Several can be set at once, and ErrorFree, which is zero,
 * means none is set.
 */
using System;

namespace MeldaRix.Client.Windows.Ui.Enums
{
    [Flags]
    public enum SFIconState
    {
        ErrorFree = 0x00,
        DriveNotMounted = 0x01,
        NetworkUnavailable = 0x02,
        UserNotLoggedIn = 0x04,
        RecoverableErrors = 0x08,
        UnrecoverableErrors = 0x10,
        ClientEndOfLife = 0x20,
        AccountStorageEnforcement = 0x40,
    }
}
