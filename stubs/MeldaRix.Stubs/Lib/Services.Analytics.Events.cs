// Stand-in for the product's analytics events (MeldaRix.Client.Services.Analytics.Events), which are not in this repo.
using System;
using MeldaRix.Client.Services.Analytics;
using MeldaRix.Pendo.Client.Models;
using MeldaRix.Client.Core.Services.Analytics;

namespace MeldaRix.Client.Services.Analytics.Events
{
    public enum OakwoodActionType
    {
        ShowContextMenu,
        ContextMenuDownload,
        ContextMenuUpload
    }

    public interface ILoginEvents
    {
        TrackEvent Login(OAuthTokenSource authType, bool? isOIDCAuth, bool newUser, bool isBffBaseUrl);
    }

    public interface IGpoEvents
    {
        TrackEvent Account { get; }
        TrackEvent AutoUpdate(string mode);
        TrackEvent CacheLocation { get; }
        TrackEvent CacheMode(string mode);
        TrackEvent CacheSize { get; }
        TrackEvent ClearCacheOnLogout(bool value);
        TrackEvent ConnectorRefreshFrequency { get; }
        TrackEvent DeleteCacheOnExit(bool value);
        TrackEvent DesktopCoEditing(bool value);
        TrackEvent DisableTutorial(bool value);
        TrackEvent EnableApp(bool value);
        TrackEvent EnableOfflineAccess(bool value);
        TrackEvent EnableOnPremiseConnectors(bool value);
        TrackEvent EnablePersonalConnectors(bool value);
        TrackEvent ExcludeExtensionsFromUpload { get; }
        TrackEvent ForcedOfflineSyncFolders { get; }
        TrackEvent LogSize { get; }
        TrackEvent MountPoints { get; }
        TrackEvent PrefetchMetadata(bool value);
        TrackEvent RecycleLocalData(bool value);
        TrackEvent RedirectFolder(string folderName);
        TrackEvent RedirectionBackupRetentionPeriod { get; }
        TrackEvent RedirectionBackupRootFolder { get; }
        TrackEvent RedirectionCleanupInterval { get; }
        TrackEvent UseCacheLocationForDB(bool value);
    }

    public interface IDashboardEvents
    {
        TrackEvent Help(HelpOption helpOption, EventPropertyName eventPropertyName = default, object value = null);
        TrackEvent Settings(SettingOption settingOption, EventPropertyName eventPropertyName, object value);
        TrackEvent Syncing(SyncingType type);
        TrackEvent TaskListTabToggle(TaskListTab tab);
        TrackEvent OfflineSyncReset { get; }
        TrackEvent OfflineSyncSetting();
        TrackEvent OpenDashboard { get; }
        TrackEvent OpenFileLocation { get; }
        TrackEvent OpenFolder { get; }
        TrackEvent LaunchWebsite { get; }
        TrackEvent Exit { get; }
        TrackEvent ViewWorkflows { get; }
    }

    public interface IContextMenuEvents
    {
        TrackEvent AddFavorite(bool fromDashboard);
        TrackEvent CheckIn(bool fromDashboard);
        TrackEvent CheckOut(bool fromDashboard);
        TrackEvent DiscardCheckOut(bool fromDashboard);
        TrackEvent Download(bool fromDashboard);
        TrackEvent InitiateWorkflow(bool fromDashboard);
        TrackEvent MakeAvailableOffline(bool fromDashboard);
        TrackEvent MakeOnlineOnly(bool fromDashboard);
        TrackEvent OpenInWebsite(bool fromDashboard);
        TrackEvent RemoveFavorite(bool fromDashboard);
        TrackEvent ResolveConflict(bool fromDashboard);
        TrackEvent SendForSignature(bool fromDashboard);
        TrackEvent ViewDetails(bool fromDashboard);
        TrackEvent Share(MeldaRixType shareType, bool fromDashboard);
        TrackEvent Upload { get; }
        TrackEvent OpenOriginalLocation { get; }
        TrackEvent RefreshContent { get; }
        TrackEvent Request { get; }
        TrackEvent ManagePermissions { get; }
        TrackEvent ConnectorSignIn { get; }
    }

    public interface IWorkflowEvents
    {
        TrackEvent Approval(DateTime dueDate, bool restartOnNewVersion);
        TrackEvent Feedback(DateTime dueDate);
        TrackEvent ViewInitiated { get; }
        TrackEvent ViewShared { get; }
    }

    public interface IViewDetailsEvents
    {
        TrackEvent DeleteVersion { get; }
        TrackEvent OpenVersion { get; }
    }

    public interface IRequestEvents
    {
        TrackEvent Email(bool? sendMeCopy, bool? requireLogin, int? expirationDays, bool? notify);
        TrackEvent EditEmailOptions(bool? sendMeCopy, bool? requireLogin, int? expirationDays, bool? notify);
        TrackEvent CopyLink { get; }
        TrackEvent Link(string accessLevel, int? expirationDays, bool? notify);
        TrackEvent EditLinkOptions(string accessLevel, int? expirationDays, bool? notify);
        TrackEvent SendLinkWithMailApp { get; }
    }

    public interface IShareEvents
    {
        TrackEvent AddMoreItems(bool addedExternalFilesFirst);
        TrackEvent GetLink(LinkAction action, IShareProperties options);
        TrackEvent EmailWithApp(MeldaRixType type);
        TrackEvent SendToPeople(IShareProperties options, bool encryption, bool rememberInfo, MeldaRixType meldaRixType);
        TrackEvent EditLinkOptions(IShareProperties options);
        TrackEvent EditSendEmailOptions(IShareProperties options);
        TrackEvent DeleteLink { get; }
        TrackEvent ReplaceLink { get; }
        TrackEvent ViewItems { get; }
    }

    public interface IX86Events
    {
        TrackEvent Running32Bit { get; }
    }

    public interface ICoEditingEvents
    {
        TrackEvent WopiSession { get; }
    }

    public interface IVersionUpgradeEvents
    {
        TrackEvent Upgrade(string newVersion);
    }

    public interface IOakwoodEvents
    {
        TrackEvent OakwoodEvent(MeldaRix.Client.Windows.Models.Database.Enums.ContainerType selectedContainerType, OakwoodActionType oakwoodActionType);
    }
}
