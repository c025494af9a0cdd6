using MeldaRix.Client.Windows.Cbfs;
using MeldaRix.Client.Windows.Cbfs.Enums;

namespace MeldaRix.Client.Windows.Ui.Settings
{
    public class DriverSettingsProvider : IDriverSettingsProvider
    {
        public DriverType DriverType { get; }
        public DriverSettingsProvider ( )
        {
            // Always WinFsp. No setting is consulted.
            DriverType = DriverType.WinFsp;
        }
    }
}
