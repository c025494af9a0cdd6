/*
 * Start and Stop control listening for conflict resolution events.
 */
namespace MeldaRix.Client.Windows.Ui.Services.Conflicts
{
    public interface IConflictResolutionListener
    {
        void Start();
        void Stop();
    }
}
