/*
 * Works out the beta-features polling interval in milliseconds from a setting given in minutes,
 * once, on first access. A missing or unparsable setting falls back to 12 hours, that is 720
 * minutes, giving 43,200,000 ms; a setting of "30" gives 1,800,000 ms.
 */
using System;

namespace MeldaRix.Client.Windows.Ui.Settings
{
    public class BetaFeaturesSettings : IBetaFeaturesSettings
    {
        private static readonly double DefaultPollingInterval = TimeSpan.FromHours(12).TotalMinutes;
        private readonly IAppConfigSettingsProvider config;
        private const string PollingIntervalKey = "BetaFeaturesASTPollingIntervalInMin";
        private readonly Lazy<double> pollingIntervalInMs;

        public double PollingIntervalInMs { get { return pollingIntervalInMs.Value; } }

        public BetaFeaturesSettings( IAppConfigSettingsProvider config )
        {
            this.config = config;
            pollingIntervalInMs = new Lazy<double>(GetPollingIntervalInMs);
        }

        private double GetPollingIntervalInMs()
        {
            // The value is read as a double, so fractional minutes such as "0.5" are accepted.
            return TimeSpan.FromMinutes(
                    config.GetValueOrDefault(PollingIntervalKey, DefaultPollingInterval))
                    .TotalMilliseconds;
        }
    }
}
