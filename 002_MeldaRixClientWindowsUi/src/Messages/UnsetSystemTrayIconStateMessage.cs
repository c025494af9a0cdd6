/*
 * Carries one SFIconState value, fixed at construction, mirroring SetSystemTrayIconStateMessage.
 */
using MeldaRix.Client.Windows.Ui.Enums;

namespace MeldaRix.Client.Windows.Ui.Messages
{
    public class UnsetSystemTrayIconStateMessage
    {
        public readonly SFIconState IconState;

        public UnsetSystemTrayIconStateMessage(SFIconState iconState)
        {
            IconState = iconState;
        }
    }
}
