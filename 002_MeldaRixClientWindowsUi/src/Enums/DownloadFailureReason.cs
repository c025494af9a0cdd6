/*
 * The reasons a download can fail, with Unknown covering any other cause.
 */
namespace MeldaRix.Client.Windows.Ui.Enums
{
    public enum DownloadFailureReason
    {
        PathTooLong,
        RootFolderNotSelected,
        NoDestinationSelected,
        Unknown
    }
}
