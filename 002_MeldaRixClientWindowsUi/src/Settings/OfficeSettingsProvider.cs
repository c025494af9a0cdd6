/*
 * Determines the WOPI service id used for Office integration. The constructor first picks an id
 * from the current environment type, then lets an OfficeServiceId value under the current user's
 * MeldaRix registry key override it; that order is what makes the registry value win.
 */
using MeldaRix.Client.Windows.Cbfs.Helpers;
using MeldaRix.Client.Windows.COM.Settings;
using Microsoft.Win32;
using IOfficeSettingsProvider = MeldaRix.Client.Windows.COM.Settings.IOfficeSettingsProvider;

namespace MeldaRix.Client.Windows.Ui.Settings
{
    public class OfficeSettingsProvider : IOfficeSettingsProvider
    {
        private const string OfficeServiceId = "TP_MELDARIX_PLUS";
        private const string OfficeQaServiceId = "TP_MELDARIX_QA_TEST";
        private const string OfficeServiceIdValueName = "OfficeServiceId";

        private readonly IRegistryHelper registryHelper;

        public OfficeSettingsProvider(IRegistryHelper registryHelper)
        {
            this.registryHelper = registryHelper;
            this.WOPIServiceId = GetWOPIServiceId();
            // Runs after the environment default is set, so when the registry read fails the
            // default stays in place.
            LoadRegistryValueIfPresent();
        }

        public string WOPIServiceId { get; private set; }

        private void LoadRegistryValueIfPresent()
        {
            try
            {
                // Any exception opening or reading the key is swallowed by the empty catch, so
                // construction does not fail here; a null key or absent value also keeps the
                // environment-based id.
                using (RegistryKey registryKey = this.registryHelper.OpenSubKey(Registry.CurrentUser,
                    "SOFTWARE\\MeldaRix\\MeldaRix for Windows"))
                {
                    if (registryKey != null
                        && this.registryHelper.TryGetValue(registryKey, OfficeServiceIdValueName,
                            out string registryOfficeId))
                    {
                        this.WOPIServiceId = registryOfficeId;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Return the WOPI service ID to be used in this environment
        /// </summary>
        private string GetWOPIServiceId()
        {
            SFEnvironmentType currentEnvironment = SFEnvironment.CurrentEnvironment.Type;

            // Personal, Test and Local environments get the QA id; every other environment type
            // gets the standard id.
            switch(currentEnvironment)
            {
                case SFEnvironmentType.Personal:
                case SFEnvironmentType.Test:
                case SFEnvironmentType.Local:
                    return OfficeQaServiceId;
                default:
                    return OfficeServiceId;
            }
        }
    }
}
