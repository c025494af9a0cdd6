/*
 * Exposes one Flush call that writes out pending queue contents.
 */
namespace MeldaRix.Client.Windows.Ui.Logging
{
    public interface IFlushQueue
    {
        void Flush();
    }
}
