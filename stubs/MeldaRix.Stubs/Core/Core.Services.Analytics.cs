// Stand-in for the product's shared client core library (MeldaRix.Client.Core.Services.Analytics), which is not in this repo.
#nullable enable
using System;
using System.Reflection;

namespace MeldaRix.Client.Core.Services.Analytics
{
    /// <summary>The name an enum value is reported under in analytics.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class NameAttribute : Attribute
    {
        public NameAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }

        /// <summary>
        /// Returns the name given to an enum value by <see cref="NameAttribute"/>, or the fallback.
        /// </summary>
        public static string ReadName(Enum value, string fallback)
        {
            return value.GetType().GetField(value.ToString())?.GetCustomAttribute<NameAttribute>()?.Name ?? fallback;
        }
    }

    public static class NameAttributeExtensions
    {
        /// <summary>The name given to the enum value by <see cref="NameAttribute"/>, or the value's own name.</summary>
        public static string ReadName(this Enum value)
        {
            return NameAttribute.ReadName(value, value.ToString());
        }
    }

    /// <summary>The screen an analytics event belongs to.</summary>
    public enum AnalyticsPage
    {
        None,
        AddUser,
        BetaFeatures,
        ConflictResolution,
        CreateWorkflow,
        Details,
        EditPermissions,
        InitiatedWorkflows,
        Login,
        Note,
        NotifyUsers,
        RequestEmail,
        RequestFilesCopyLink,
        RequestLanding,
        RequestOptions,
        SelectiveSync,
        Settings,
        ShareAddMoreItems,
        ShareBundle,
        ShareEmail,
        ShareLink,
        ShareOptions,
        ShareViewItems,
        SyncMigration,
        Tutorial,
        VacuumDatabase
    }

    /// <summary>Names of the properties sent with analytics events.</summary>
    public enum EventPropertyName
    {
        None,
        ApiCP,
        AppCP,
        AppVersion,
        Connection,
        DeleteData,
        DotNetVersion,
        Environment,
        EnvironmentVersion,
        IncludeDBFiles,
        IsCoEditEnabled,
        Launch,
        PlanTrack,
        PlanType,
        PlatformArchitecture,
        Resolution,
        Subdomain
    }

    /// <summary>The kind of connection an analytics session runs on.</summary>
    public enum ConnectionMode
    {
        Offline,
        Online,
        WiFi,
        Cellular,
        WiFiCellular
    }

    /// <summary>What a share or request covers.</summary>
    public enum MeldaRixType
    {
        Single,
        SingleFile,
        MultiFile,
        Files,
        Folders,
        Bundle
    }

    /// <summary>Link actions on the share screens.</summary>
    public enum LinkAction
    {
        CreateLink,
        AddLink,
        GetBundleLink
    }

    /// <summary>Tabs of the dashboard task list.</summary>
    public enum TaskListTab
    {
        RecentFiles,
        Queue,
        Errors
    }

    /// <summary>Sync pause and resume.</summary>
    public enum SyncingType
    {
        SyncPause,
        SyncResume
    }

    /// <summary>Options on the settings screen.</summary>
    public enum SettingOption
    {
        CoEditToggle,
        FreeUpSpace,
        HandleConflict,
        LaunchOnStartUp,
        LearnMore,
        ResetApp,
        SignOut
    }

    /// <summary>Where an OAuth token came from.</summary>
    public enum OAuthTokenSource
    {
        Login,
        Refresh
    }

    /// <summary>Entries of the help menu.</summary>
    public enum HelpOption
    {
        Feedback,
        MeldaRixHelp,
        PrivacyPolicy,
        SendLogs,
        Support,
        ThirdPartyNotice,
        UserAgreement
    }

    /// <summary>Sends usage events.</summary>
    public interface IAnalyticsService
    {
        /// <summary>The catalogue of events the client sends.</summary>
        MeldaRix.Client.Services.Analytics.IAnalyticsEvents Events { get; }

        void SendTrackEvent(MeldaRix.Pendo.Client.Models.TrackEvent @event);

        void SetPendoEventSystemProperty(EventPropertyName eventPropertyName, string value);

        /// <summary>Starts a new analytics session for the signed-in user.</summary>
        void NewSession(MeldaRix.Client.Sync.AppModel.ILocalUser localUser, ConnectionMode connectionMode);
    }
}
