/*
 * Start and Stop do nothing, so no automatic check-out ever happens.
 */
namespace MeldaRix.Client.Windows.Ui.Services
{
    public class AutoCheckOutServiceDisabled : IAutoCheckOutService
    {
        public void Start()
        { }

        public void Stop()
        { }
    }
}
