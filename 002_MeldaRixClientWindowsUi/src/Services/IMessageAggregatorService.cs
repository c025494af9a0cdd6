/*
 * Start and Stop mark when the message aggregation service is running.
 */
namespace MeldaRix.Client.Windows.Ui.Services
{
    public interface IMessageAggregatorService
    {
        void Start();
        void Stop();
    }
}
