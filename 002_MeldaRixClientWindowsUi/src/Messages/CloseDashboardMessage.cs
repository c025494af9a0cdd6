/*
 * Carries no data; only its type tells it apart.
 */
using MeldaRix.Client.Windows.Ui.ViewModels;

namespace MeldaRix.Client.Windows.Ui.Messages
{
    public class CloseDashboardMessage
    {
        public CloseDashboardMessage()
        {
        }
    }
}
