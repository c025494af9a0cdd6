// Stand-in for the product's sync engine and drive (MeldaRix.Client.Windows.Cbfs.Enums), which is not in this repo.
using System;

namespace MeldaRix.Client.Windows.Cbfs.Enums
{
    public enum DriverType
    {
        WinFsp,
        Cbfs,
    }

    public enum FileSystemUnloadMode
    {
        PreserveDiskCache,
        ClearDiskCache,
    }

    [Flags]
    public enum AppState
    {
        None = 0,
        UserAuthenticated = 1,
        DriveMounted = 2,
        NetworkAvailable = 4,
        HasPendingActions = 8,
    }
}
