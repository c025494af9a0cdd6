/*
 * Answers feature-flag queries from values held locally. Boolean flags come from constant lambdas,
 * and numeric flags read the current IFeatureSettings on every query. Float and variant queries
 * always fall back to the caller's default. Names missing from a map yield null internally, and
 * each public getter replaces that null with the supplied default.
 */
using System;
using System.Collections.Immutable;
using Obrotro.ContentCollaboration.Libraries.FluentFlags;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Ui.Settings;

namespace MeldaRix.Client.Windows.Ui.FeatureFlags
{
    /// <summary>
    /// Implements both the flag library's provider contract and ILocalConfig, whose Is*Defined
    /// methods let callers tell a configured value from a fallback.
    /// </summary>
    public class LocalConfigProvider : FeatureConfigurationProvider, ILocalConfig
    {
        /// <summary>
        /// Keyed by the feature names that FlagRegistryCreator passes to the provider, not by its
        /// registry keys.
        /// </summary>
        private readonly ImmutableDictionary<string, Func<bool?>> featureMap;

        private readonly ImmutableDictionary<string, Func<int?>> numericFeatureMap;
        private readonly ImmutableDictionary<string, Func<float?>> floatFeatureMap;

        public LocalConfigProvider(IFeatureSettings featureSettings) : base()
        {
            // Mapped names override the caller's default in IsEnabled. For example,
            // sfwin_use_webview2 answers false although FlagRegistryCreator gives it a default of
            // true, and sfwin_enable_throttling_ens_events likewise answers false.
            this.featureMap = ImmutableDictionary.ToImmutableDictionary<string, Func<bool?>>(
                             new System.Collections.Generic.Dictionary<string, Func<bool?>>
                             {
                            { "sfwin_use_webview2", () => false },
                            { "cloud-native-multi-part-upload", () => true },
                            { "allow-non-atomic-moves", () => true },                          
                            { "enable-COMServer", () => true },   
                            { "save-desktop-icon-positions", () => true },        
                            { "use-toast-notifications", () => true      },
                            { "prevent-upload-self-conflict", () => true },
                            { "modify-browser-user-agent", () => true },
                            { "sfwin_use_oidc", () => true },
                            { "sfwin_use_bff", () => true },
                            { "sfwin_use_new_virtual_ttl", () => true },
                            { "sfwin_use_top_level_last_refresh_time_for_stale", () => true },
                            { "sfwin_enable_throttling_ens_events", () => false },
                            { "sfwin_enable_antivirus_process_detection", () => true },
                            { "sfwin_disable_connector_connection", () => true },
                            { "sfwin_enable_force_refresh_on_ens_404", () => true },
                            { "sfwin_enable_lazy_crawler", () => true },
                            { "sfwin_enable_oakwood_resources", () => true }
                             });


            // The lambdas capture featureSettings, so each query reads the setting's current
            // value; a null there means GetInt returns the default passed to it.
            this.numericFeatureMap = ImmutableDictionary.ToImmutableDictionary<string, Func<int?>>(
                             new System.Collections.Generic.Dictionary<string, Func<int?>>
                             {
                                 { "cloud-native-standard-upload-threshold", () => featureSettings.CloudNativeStandardUploadThreshold },
                                 { "ens-subscription-filesystem", () => featureSettings.EnsSubscriptionFileSystemCallbacks },
                                 { "ens-subscription-user-navigation", () => featureSettings.EnsSubscriptionUserFolderNavigation },
                                 { "pendo-sampling-percentage", () => featureSettings.PendoSamplingPercentage }
                             });


            // Empty, so GetFloat always returns its default and IsFloatDefined is always false.
            this.floatFeatureMap = ImmutableDictionary.ToImmutableDictionary<string, Func<float?>>(
                             new System.Collections.Generic.Dictionary<string, Func<float?>>(
                                 ));
        }

        /// <summary>
        /// No variants are configured; the context is ignored here and in every other getter.
        /// </summary>
        public override string GetVariant(string featureName, UserContext context, string defaultValue = null)
        {
            return defaultValue;
        }

        public override int GetInt(string featureName, int defaultValue, UserContext context)
        {
            return GetNumericFlag(featureName) ?? defaultValue;
        }

        public override float GetFloat(string featureName, float defaultValue, UserContext context)
        {
            return this.GetFloatFlag(featureName) ?? defaultValue;
        }

        public override bool IsEnabled(string featureName, UserContext context, bool defaultValue = false)
        {
            return GetFlag(featureName) ?? defaultValue;
        }

        /// <summary>
        /// Evaluates the lambda, so a name counts as defined only when it is mapped and its value
        /// is non-null; every current boolean entry is non-null.
        /// </summary>
        public bool IsFlagDefined(string featureName)
        {
            return this.GetFlag(featureName) != null;
        }

        public bool IsVariantDefined(string featureName)
        {
            return false;
        }

        /// <summary>
        /// A mapped numeric name whose setting is currently null reports as undefined.
        /// </summary>
        public bool IsNumericDefined(string featureName)
        {
            return this.GetNumericFlag(featureName) != null;
        }

        public bool IsFloatDefined(string featureName)
        {
            return this.GetFloatFlag(featureName) != null;
        }

        /// <summary>
        /// The keys use the default string comparer, so matching is exact and case-sensitive; an
        /// unknown name gives null.
        /// </summary>
        private bool? GetFlag(string featureName)
        {
            if (this.featureMap.TryGetValue(featureName, out var func))
            {
                return func();
            }
            return null;
        }

        private int? GetNumericFlag(string featureName)
        {
            if (numericFeatureMap.TryGetValue(featureName, out var func))
            {
                return func();
            }
            return null;
        }

        private float? GetFloatFlag(string featureName)
        {
            if (this.floatFeatureMap.TryGetValue(featureName, out var func))
            {
                return func();
            }
            return null;
        }
    }
}
