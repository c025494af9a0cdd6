/*
 * Carries one SFIconState value, fixed at construction in a readonly field.
 */
using MeldaRix.Client.Windows.Ui.Enums;

namespace MeldaRix.Client.Windows.Ui.Messages
{
    public class SetSystemTrayIconStateMessage
    {
        public readonly SFIconState IconState;

        public SetSystemTrayIconStateMessage(SFIconState iconState)
        {
            IconState = iconState;
        }
    }
}
