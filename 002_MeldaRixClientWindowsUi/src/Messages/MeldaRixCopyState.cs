/*
 * The stages of a copy: it starts, then completes or fails.
 */
namespace MeldaRix.Client.Windows.Ui.Messages
{
    public enum MeldaRixCopyState
    {
        Started,
        Completed,
        Failed
    }
}
