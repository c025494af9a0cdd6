/*
 * Carries a download percentage as a settable int; nothing clamps its range.
 */
namespace MeldaRix.Client.Windows.Ui.Messages
{
    public class UpdateDownloadProgressMessage
    {
        public int PercentComplete { get; set; }
    }
}
