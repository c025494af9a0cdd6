/*
 * Exposes one read-only polling interval, given in milliseconds as a double.
 */
namespace MeldaRix.Client.Windows.Ui.Settings
{
    public interface IBetaFeaturesSettings
    {
        double PollingIntervalInMs { get; }
    }
}
