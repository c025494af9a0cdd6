/*
 * Start and Stop mark when the automatic check-out service is active.
 */
namespace MeldaRix.Client.Windows.Ui.Services
{
    public interface IAutoCheckOutService
    {
        void Start();
        void Stop();
    }
}
