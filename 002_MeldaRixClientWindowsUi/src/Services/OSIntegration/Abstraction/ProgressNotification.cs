/*
 * Immutable snapshot of deployment progress, holding the state name and percentage, passed to
 * install progress callbacks.
 */
namespace MeldaRix.Client.Windows.Ui.Services.OSIntegration.Abstraction
{
    public struct ProgressNotification
    {
        public string State { get; }
        public uint Percentage { get; }

        public ProgressNotification(string state, uint percentage)
        {
            State = state;
            Percentage = percentage;
        }
    }
}
