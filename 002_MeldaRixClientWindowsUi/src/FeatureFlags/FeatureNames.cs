/*
 * Feature-flag keys kept as constant strings so that every lookup uses one spelling. Two key
 * styles coexist: underscore keys with the sfwin_ prefix and hyphenated keys. A flag is found only
 * by its exact key text, so changing a constant's value points every caller at a different flag.
 */
namespace MeldaRix.Client.Windows.Ui.FeatureFlags
{
    public static class FeatureNames
    {
        public const string UseWebView2 = "sfwin_use_webview2";
        public const string CloudNativeStandardUploadThreshold = "cloud-native-standard-upload-threshold";
        public const string CloudNativeMultiPartUpload = "cloud-native-multi-part-upload";
        /// <summary>
        /// The constant names here are not the key text, for example
        /// EnsSubscriptionFileSystemCallbacks reads ens-subscription-filesystem, so search by the
        /// key string as well.
        /// </summary>
        public const string EnsSubscriptionFileSystemCallbacks = "ens-subscription-filesystem";
        public const string EnsSubscriptionUserFolderNavigation = "ens-subscription-user-navigation";
        public const string AllowNonAtomicMoves = "allow-non-atomic-moves";
        /// <summary>
        /// This key mixes upper and lower case, unlike the other keys, so any case-sensitive lookup
        /// must keep it exactly as written.
        /// </summary>
        public const string EnableCOMServer = "enable-COMServer";
        public const string SaveRedirectedDesktopIconPositions = "save-desktop-icon-positions";
        public const string PendoSamplingPercentage = "pendo-sampling-percentage";
        public const string UseToastNotifications = "use-toast-notifications";
        public const string PreventUploadSelfConflict = "prevent-upload-self-conflict";
        public const string ModifyBrowserUserAgent = "modify-browser-user-agent";
        public const string UseOidc = "sfwin_use_oidc";
        public const string UseBFF = "sfwin_use_bff";
        public const string UseNewVirtualTtl = "sfwin_use_new_virtual_ttl";
        public const string UseTopLevelLastRefreshTimeForStale = "sfwin_use_top_level_last_refresh_time_for_stale";
        public const string EnableThrottlingEnsEvents = "sfwin_enable_throttling_ens_events";
        public const string EnableAntivirusProcessDetection = "sfwin_enable_antivirus_process_detection";
        public const string DisableConnectorConnection = "sfwin_disable_connector_connection";
        public const string EnableLazyCrawler = "sfwin_enable_lazy_crawler";
        public const string EnableForceRefreshENS404 = "sfwin_enable_force_refresh_on_ens_404";
        public const string EnableOakwoodResources = "sfwin_enable_oakwood_resources";
    }
}
