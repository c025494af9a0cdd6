/*
 * Declares typed lookups of config values by string key: a presence check, a read with a fallback,
 * and a try-get.
 */
namespace MeldaRix.Client.Windows.Ui.Settings
{
    public interface IAppConfigSettingsProvider
    {
        bool ContainsKey<T>(string key);
        T GetValueOrDefault<T>(string key, T defaultValue);
        bool TryGetValue<T>(string key, out T value);
    }
}
