/*
 * The kinds of grouped transfer messages, numbered from 1. Zero matches no member, so an unset
 * value is detectable.
 */
namespace MeldaRix.Client.Windows.Ui.Services
{
    public enum AggregateMessageType
    {
        UploadComplete = 1,
        ExternalUploadComplete = 2,
        UploadFailed = 3,
        ExternalUploadFailed = 4,
        MoveFailed = 5,
        RenameFailed = 6,
        DeleteFailed = 7,
        DownloadComplete = 8,
        DownloadFailed = 9
    }
}
