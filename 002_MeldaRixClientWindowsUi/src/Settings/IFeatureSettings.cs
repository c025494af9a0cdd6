namespace MeldaRix.Client.Windows.Ui.Settings
{
    /// <summary>
    /// Nullable flags, where null means the value is not set.
    /// </summary>
    public interface IFeatureSettings
    {
        /// <summary>
        /// NOTE: The flag being set to null or false does not mean the feature is "off". The feature flag should designate if the stability of the 
        /// feature would block a new user's default app experience.
        /// </summary>
        bool? IsSentryReportingEnabled { get; }
        /// <summary>
        /// Each property here has a key of the same or similar name in LocalFeatureNames.
        /// </summary>
        bool? UseWebView2 { get; }
        int? CloudNativeStandardUploadThreshold { get; }
        bool? CloudNativeMultiPartUpload { get; }
        int? EnsSubscriptionFileSystemCallbacks { get; }
        int? EnsSubscriptionUserFolderNavigation { get; }
        bool? AllowNonAtomicMoves { get; }
        bool? EnableCOMServer { get; }
        bool? SaveDesktopIconPositions { get; }
        bool? EnableUnifiedShareUI { get; }
        int? PendoSamplingPercentage { get; }
        bool? UseToastNotifications { get; }
        bool? PreventUploadSelfConflict { get; }
        bool? ModifyBrowserUserAgent { get; }
        bool? UseOidc { get; }
        bool? UseBff { get; }
        bool? UseNewVirtualTtl { get; }
        bool? UseTopLevelLastRefreshTimeForStale { get; }
        bool? EnableThrottlingEnsEvents { get; }

        bool? EnableAntivirusProcessDetection { get; }
        bool? DisableConnectorConnection { get; }

        bool? EnableForceRefreshENS404 { get; }
        bool? EnableLazyCrawler { get; }
        bool? EnableOakwoodResources { get; }
    }
}
