namespace MeldaRix.Client.Windows.Ui.Settings
{
    /// <summary>
    /// Key strings for feature flags. Some come from nameof and match the member name; others are
    /// literal strings that differ from it.
    /// </summary>
    public static class LocalFeatureNames
    {
        /// <summary>
        /// Renaming a member that uses nameof also changes its key, so stored values under the old
        /// key are no longer found.
        /// </summary>
        public const string SentryReporting = nameof(SentryReporting);
        /// <summary>
        /// These literal strings are the stored keys, so they must stay exactly as written.
        /// </summary>
        public const string UseWebView2 = "sfwin_use_webview2";
        public const string CloudNativeStandardUploadThreshold = nameof(CloudNativeStandardUploadThreshold);
        public const string CloudNativeMultiPartUpload = nameof(CloudNativeMultiPartUpload);
        public const string EnsSubscriptionFileSystemCallbacks = "EnsSubscriptionForFilesystemCallbacks";
        public const string EnsSubscriptionUserFolderNavigation = "EnsSubscriptionOnUserFolderNavigation";
        public const string AllowNonAtomicMoves = nameof(AllowNonAtomicMoves);
        public const string EnableCOMServer = nameof(EnableCOMServer);
        public const string SaveDesktopIconPositions = nameof(SaveDesktopIconPositions);
        public const string EnableUnifiedShareUI = nameof(EnableUnifiedShareUI);
        public const string PendoSamplingPercentage = nameof(PendoSamplingPercentage);
        public const string UseToastNotifications = nameof(UseToastNotifications);
        public const string PreventUploadSelfConflict = "prevent-upload-self-conflict";
        public const string ModifyBrowserUserAgent = "modify-browser-user-agent";
        public const string UseOidc = "sfwin_use_oidc";
        public const string UseBff = "sfwin_use_bff";
        public const string UseNewVirtualTtl = "sfwin_use_new_virtual_ttl";
        public const string UseTopLevelLastRefreshTimeForStale = "sfwin_use_top_level_last_refresh_time_for_stale";
        public const string EnableThrottlingEnsEvents = "sfwin_enable_throttling_ens_events";

        public const string EnableAntivirusProcessDetection = "sfwin_enable_antivirus_process_detection";

        public const string DisableConnectorConnection = "sfwin_disable_connector_connection";

        /// <summary>
        /// Calls sync actions with force-refresh=true when received a 404 in sync engine.
        /// While an earlier fix covers some cases when we receive a 404, it does not resolve all of them. We've decided to
        /// release a feature flag so we can determine how well this works for the rest of the cases.
        /// </summary>
        public const string EnableForceRefreshENS404 = "sfwin_enable_force_refresh_on_ens_404";

        /// <summary>
        /// Enable the lazy crawler in the case of virtual folder fails. This is disabled by default, because we do not
        /// entirely trust it to work reliablely. There are some cases where being in an error state is better than
        /// being out of date (IE if a batch of nested, recently moved folders are dehydrated in the proper order. And
        /// a user attempts to navigate to the destination of one of those items before the updates from ENS have been
        /// processed).
        /// </summary>
        public const string EnableLazyCrawler = "sfwin_enable_lazy_crawler";

        /// <summary>
        /// Same naming pattern as the other sfwin_ keys.
        /// </summary>
        public const string EnableOakwoodResources = "sfwin_enable_oakwood_resources";
    }
}
