/*
 * A one-shot flag: MarkPreserveSettings sets it, and ConsumePreserveSettings returns true once and
 * clears it, so a second consume returns false until the flag is marked again.
 */
using MeldaRix.Client.Services;

namespace MeldaRix.Client.Windows.Ui.Services
{
    public class PopupLogoutMarker : IPopupLogoutMarker
    {
        private volatile bool preserveSettings;

        public void MarkPreserveSettings() => preserveSettings = true;

        public bool ConsumePreserveSettings()
        {
            if (!preserveSettings) return false;
            preserveSettings = false;
            return true;
        }
    }
}
