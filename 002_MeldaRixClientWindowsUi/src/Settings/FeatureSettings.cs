/*
 * Exposes feature flags read from the application configuration's "featureFlags" section as
 * nullable typed properties. The section is read once, on the first property access, through a
 * Lazy that builds an immutable dictionary mapping each feature name to its enabled flag and
 * integer value. Every property looks up one fixed key: a missing key yields null, while a present
 * key yields either its enabled part or its value part, which may itself be null. Keys are matched
 * case-sensitively, so each key string must match the config exactly.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Configuration;
using MeldaRix.Client.Windows.Ui.CustomConfig.FeatureFlag;

namespace MeldaRix.Client.Windows.Ui.Settings
{
    class FeatureSettings : IFeatureSettings
    {
        /// <summary>
        /// Cached snapshot of all configured flags, built at most once per instance; Lazy's default
        /// thread-safe mode makes concurrent first reads share one load. If the load throws, Lazy
        /// keeps the exception and rethrows it on every later property access.
        /// </summary>
        private readonly Lazy<ImmutableDictionary<string, (bool? enabled, int? value)>> features;

        public FeatureSettings()
        {
            // Only the factory is stored here, so constructing the settings object never touches
            // configuration; the read waits until a property is used.
            this.features = new Lazy<ImmutableDictionary<string, (bool? enabled, int? value)>>(this.GetFeatureFlags);
        }

        private ImmutableDictionary<string, (bool? enabled, int? value)> GetFeatureFlags()
        {
            Dictionary<string, (bool? enabled, int? value)> toReturn = new Dictionary<string, (bool? enabled, int? value)>();
            // GetSection returns null when no "featureFlags" section exists, and casting null
            // stays null, so a missing section ends as an empty dictionary rather than an error; a
            // section of another type would make the cast throw.
            FeatureFlagConfig config = (FeatureFlagConfig)ConfigurationManager.GetSection("featureFlags");
            if (config?.Features != null)
            {
                foreach (FeatureFlagElement feature in config.Features)
                {
                    // Indexer assignment rather than Add means a feature listed twice does not
                    // throw; the later entry overwrites the earlier one.
                    toReturn[feature.Feature] = (feature.Enabled, feature.Value);
                }
            }
            // The default string comparer is ordinal and case-sensitive, so "sentryreporting" in
            // config would not satisfy the "SentryReporting" lookup.
            return toReturn.ToImmutableDictionary();
        }
        public bool? IsSentryReportingEnabled
        {
            get
            {
                // Null here means the flag is absent from config, so callers can apply their own
                // default; a present entry returns its stored enabled part, which the tuple type
                // also allows to be null.
                if (!this.features.Value.TryGetValue("SentryReporting", out var flag))
                {
                    return null;
                }
                return flag.enabled;
            }
        }

        public bool? UseWebView2
        {
            get
            {
                if (!this.features.Value.TryGetValue("sfwin_use_webview2", out var flag))
                {
                    return null;
                }
                return flag.enabled;
            }
        }

        /// <summary>
        /// Unlike the boolean flags, this reads the tuple's int value and ignores its enabled part;
        /// a present entry is returned as stored, including a null value.
        /// </summary>
        public int? CloudNativeStandardUploadThreshold
        {
            get
            {
                if (!this.features.Value.TryGetValue("CloudNativeStandardUploadThreshold", out var flag))
                {
                    return null;
                }
                return flag.value;
            }
        }

        public bool? CloudNativeMultiPartUpload
        {
            get
            {
                if (!this.features.Value.TryGetValue("CloudNativeMultiPartUpload", out var flag))
                {
                    return null;
                }
                return flag.enabled;
            }
        }
        /// <summary>
        /// The config key is "EnsSubscriptionForFilesystemCallbacks", not the property name, so
        /// renaming either side alone breaks the link.
        /// </summary>
        public int? EnsSubscriptionFileSystemCallbacks
        {
            get
            {
                if (!this.features.Value.TryGetValue("EnsSubscriptionForFilesystemCallbacks", out var flag))
                {
                    return null;
                }
                return flag.value;
            }
        }
        public int? EnsSubscriptionUserFolderNavigation
        {
            get
            {
                if (!this.features.Value.TryGetValue("EnsSubscriptionOnUserFolderNavigation", out var flag))
                {
                    return null;
                }
                return flag.value;
            }
        }

        public bool? AllowNonAtomicMoves
        {
            get
            {
                if (!this.features.Value.TryGetValue("AllowNonAtomicMoves", out var flag))
                {
                    return null;
                }
                return flag.enabled;
            }
        }

        public bool? EnableCOMServer
        {
            get
            {
                // The explicitly typed out variable binds the same (bool?, int?) tuple as the var
                // form used in the other getters.
                if (!this.features.Value.TryGetValue("EnableCOMServer", out (bool? enabled, int? value) flag))
                {
                    return null;
                }
                return flag.enabled;
            }
        }

        public bool? SaveDesktopIconPositions
        {
            get
            {
                if (!this.features.Value.TryGetValue("SaveDesktopIconPositions", out (bool? enabled, int? value) flag))
                {
                    return null;
                }
                return flag.enabled;
            }
        }

        public bool? EnableUnifiedShareUI
        {
            get
            {
                if (!this.features.Value.TryGetValue("EnableUnifiedShareUI", out (bool? enabled, int? value) flag))
                {
                    return null;
                }
                return flag.enabled;
            }
        }

        /// <summary>
        /// Returned unvalidated: no 0–100 range check is done here, so any integer from config
        /// passes through.
        /// </summary>
        public int? PendoSamplingPercentage
        {
            get
            {
                if (!this.features.Value.TryGetValue("PendoSamplingPercentage", out var flag))
                {
                    return null;
                }
                return flag.value;
            }
        }

        public bool? UseToastNotifications
        {
            get
            {
                if (!this.features.Value.TryGetValue("UseToastNotifications", out var flag))
                {
                    return null;
                }
                return flag.enabled;
            }
        }

        /// <summary>
        /// Key styles differ between properties (PascalCase, hyphenated, sfwin_ prefixed); each
        /// lookup must use the exact string present in config.
        /// </summary>
        public bool? PreventUploadSelfConflict
        {
            get
            {
                if (!this.features.Value.TryGetValue("prevent-upload-self-conflict", out var flag))
                {
                    return null;
                }
                return flag.enabled;
            }
        }

        public bool? ModifyBrowserUserAgent
        {
            get
            {
                if (!this.features.Value.TryGetValue("modify-browser-user-agent", out var flag))
                {
                    return null;
                }
                return flag.enabled;
            }
        }

        public bool? UseOidc
        {
            get
            {
                if (!this.features.Value.TryGetValue("sfwin_use_oidc", out var flag))
                {
                    return null;
                }
                return flag.enabled;
            }
        }

        public bool? UseBff
        {
            get
            {
                if (!features.Value.TryGetValue("sfwin_use_bff", out var flag))
                {
                    return null;
                }
                return flag.enabled;
            }
        }

        public bool? UseNewVirtualTtl
        {
            get
            {
                if (!this.features.Value.TryGetValue("sfwin_use_new_virtual_ttl", out var flag))
                {
                    return null;
                }
                return flag.enabled;
            }
        }

        public bool? UseTopLevelLastRefreshTimeForStale
        {
            get
            {
                if (!this.features.Value.TryGetValue("sfwin_use_top_level_last_refresh_time_for_stale", out var flag))
                {
                    return null;
                }
                return flag.enabled;
            }
        }


        public bool? EnableThrottlingEnsEvents
        {
            get
            {
                if (!features.Value.TryGetValue("sfwin_enable_throttling_ens_events", out (bool? enabled, int? value) flag))
                {
                    return null;
                }
                return flag.enabled;
            }
        }


        public bool? EnableAntivirusProcessDetection
        {
            get
            {
                if (!this.features.Value.TryGetValue("sfwin_enable_antivirus_process_detection", out var flag))
                {
                    return null;
                }
                return flag.enabled;
            }
        }

        public bool? DisableConnectorConnection
        {
            get
            {
                if (!this.features.Value.TryGetValue("sfwin_disable_connector_connection", out var flag))
                {
                    return null;
                }
                return flag.enabled;
            }
        }

        public bool? EnableForceRefreshENS404
        {
            get
            {
                if (!this.features.Value.TryGetValue("sfwin_enable_force_refresh_on_ens_404", out var flag))
                {
                    return null;
                }
                return flag.enabled;
            }
        }


        public bool? EnableLazyCrawler
        {
            get
            {
                if (!this.features.Value.TryGetValue("sfwin_enable_lazy_crawler", out var flag))
                {
                    return null;
                }
                return flag.enabled;
            }
        }

        public bool? EnableOakwoodResources
        {
            get
            {
                if (!this.features.Value.TryGetValue("sfwin_enable_oakwood_resources", out var flag))
                {
                    return null;
                }
                return flag.enabled;
            }
        }
    }
}
