/*
 * Unsigned result codes in which zero means success and each listed error has the high hex digit
 * A. The leading zero written on IpcNameTooLong and IpcEnded leaves their values at 0xA0000006 and
 * 0xA0000007.
 */
namespace MeldaRix.Client.Windows.Ui.Enums
{
    public enum SfResult : uint
    {
        SfSuccess = 0,
        SfError_NoMemory = 0xA0000001, //customer code bit, error severity
        SfError_NullPointer = 0xA0000002,
        SfError_BadArgument = 0xA0000003,
        SfError_IpcCancelled = 0xA0000004,
        SfError_IpcNotFound = 0xA0000005,
        SfError_IpcNameTooLong = 0x0A0000006,
        SfError_IpcEnded = 0x0A0000007,
        SfError_InvalidProtocol = 0xA0000008,
        SfError_UnknownCommand = 0xA0000009,
        SfError_MissingPath = 0xA000000A,
        SfError_BadUri = 0xA000000B,
        SfError_UnableToResolvePath = 0xA000000C,
        SfError_UnableToSimulateOfflineMode = 0xA000000D,
        SfError_UnableToSetAutoConflictResolutionType = 0xA000000E,
        /// <summary>
        /// This is the base for wrapped Windows error numbers: base + 109 gives 0xA100006D.
        /// </summary>
        SFError_WindowsBase = 0xA1000000,
        SFError_WindowsPipeEnded = SFError_WindowsBase + 109, //remote has closed the connection (ERROR_BROKEN_PIPE)
    }
}
