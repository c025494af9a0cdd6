/*
 * Looks up an app setting by key, reporting whether it was found.
 */
namespace ObdaVik.Services
{
    public interface IConfigurationService
    {
        bool TryGetAppSetting(string key, out string value);
    }
}
