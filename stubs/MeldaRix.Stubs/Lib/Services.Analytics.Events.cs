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

    /// <summary>
    /// The analytics event sources: each event is a Pendo track event named after it, with its
    /// arguments as properties.
    /// </summary>
    public class AnalyticsEventSources : ILoginEvents, IGpoEvents, IDashboardEvents, IContextMenuEvents, IWorkflowEvents, IViewDetailsEvents, IRequestEvents, IShareEvents, IX86Events, ICoEditingEvents, IVersionUpgradeEvents, IOakwoodEvents
    {
        private static TrackEvent Event(string name, params (string Key, object Value)[] properties)
        {
            var trackEvent = new TrackEvent { Name = name, Timestamp = DateTimeOffset.UtcNow };
            foreach (var (key, value) in properties)
            {
                trackEvent.Properties[key] = value;
            }

            return trackEvent;
        }

        TrackEvent ILoginEvents.Login(OAuthTokenSource authType, bool? isOIDCAuth, bool newUser, bool isBffBaseUrl) => Event("Login", ("authType", authType), ("isOIDCAuth", isOIDCAuth), ("newUser", newUser), ("isBffBaseUrl", isBffBaseUrl));
        TrackEvent IGpoEvents.Account => Event("Account");
        TrackEvent IGpoEvents.AutoUpdate(string mode) => Event("AutoUpdate", ("mode", mode));
        TrackEvent IGpoEvents.CacheLocation => Event("CacheLocation");
        TrackEvent IGpoEvents.CacheMode(string mode) => Event("CacheMode", ("mode", mode));
        TrackEvent IGpoEvents.CacheSize => Event("CacheSize");
        TrackEvent IGpoEvents.ClearCacheOnLogout(bool value) => Event("ClearCacheOnLogout", ("value", value));
        TrackEvent IGpoEvents.ConnectorRefreshFrequency => Event("ConnectorRefreshFrequency");
        TrackEvent IGpoEvents.DeleteCacheOnExit(bool value) => Event("DeleteCacheOnExit", ("value", value));
        TrackEvent IGpoEvents.DesktopCoEditing(bool value) => Event("DesktopCoEditing", ("value", value));
        TrackEvent IGpoEvents.DisableTutorial(bool value) => Event("DisableTutorial", ("value", value));
        TrackEvent IGpoEvents.EnableApp(bool value) => Event("EnableApp", ("value", value));
        TrackEvent IGpoEvents.EnableOfflineAccess(bool value) => Event("EnableOfflineAccess", ("value", value));
        TrackEvent IGpoEvents.EnableOnPremiseConnectors(bool value) => Event("EnableOnPremiseConnectors", ("value", value));
        TrackEvent IGpoEvents.EnablePersonalConnectors(bool value) => Event("EnablePersonalConnectors", ("value", value));
        TrackEvent IGpoEvents.ExcludeExtensionsFromUpload => Event("ExcludeExtensionsFromUpload");
        TrackEvent IGpoEvents.ForcedOfflineSyncFolders => Event("ForcedOfflineSyncFolders");
        TrackEvent IGpoEvents.LogSize => Event("LogSize");
        TrackEvent IGpoEvents.MountPoints => Event("MountPoints");
        TrackEvent IGpoEvents.PrefetchMetadata(bool value) => Event("PrefetchMetadata", ("value", value));
        TrackEvent IGpoEvents.RecycleLocalData(bool value) => Event("RecycleLocalData", ("value", value));
        TrackEvent IGpoEvents.RedirectFolder(string folderName) => Event("RedirectFolder", ("folderName", folderName));
        TrackEvent IGpoEvents.RedirectionBackupRetentionPeriod => Event("RedirectionBackupRetentionPeriod");
        TrackEvent IGpoEvents.RedirectionBackupRootFolder => Event("RedirectionBackupRootFolder");
        TrackEvent IGpoEvents.RedirectionCleanupInterval => Event("RedirectionCleanupInterval");
        TrackEvent IGpoEvents.UseCacheLocationForDB(bool value) => Event("UseCacheLocationForDB", ("value", value));
        TrackEvent IDashboardEvents.Help(HelpOption helpOption, EventPropertyName eventPropertyName, object value) => Event("Help", ("helpOption", helpOption), ("eventPropertyName", eventPropertyName), ("value", value));
        TrackEvent IDashboardEvents.Settings(SettingOption settingOption, EventPropertyName eventPropertyName, object value) => Event("Settings", ("settingOption", settingOption), ("eventPropertyName", eventPropertyName), ("value", value));
        TrackEvent IDashboardEvents.Syncing(SyncingType type) => Event("Syncing", ("type", type));
        TrackEvent IDashboardEvents.TaskListTabToggle(TaskListTab tab) => Event("TaskListTabToggle", ("tab", tab));
        TrackEvent IDashboardEvents.OfflineSyncReset => Event("OfflineSyncReset");
        TrackEvent IDashboardEvents.OfflineSyncSetting() => Event("OfflineSyncSetting");
        TrackEvent IDashboardEvents.OpenDashboard => Event("OpenDashboard");
        TrackEvent IDashboardEvents.OpenFileLocation => Event("OpenFileLocation");
        TrackEvent IDashboardEvents.OpenFolder => Event("OpenFolder");
        TrackEvent IDashboardEvents.LaunchWebsite => Event("LaunchWebsite");
        TrackEvent IDashboardEvents.Exit => Event("Exit");
        TrackEvent IDashboardEvents.ViewWorkflows => Event("ViewWorkflows");
        TrackEvent IContextMenuEvents.AddFavorite(bool fromDashboard) => Event("AddFavorite", ("fromDashboard", fromDashboard));
        TrackEvent IContextMenuEvents.CheckIn(bool fromDashboard) => Event("CheckIn", ("fromDashboard", fromDashboard));
        TrackEvent IContextMenuEvents.CheckOut(bool fromDashboard) => Event("CheckOut", ("fromDashboard", fromDashboard));
        TrackEvent IContextMenuEvents.DiscardCheckOut(bool fromDashboard) => Event("DiscardCheckOut", ("fromDashboard", fromDashboard));
        TrackEvent IContextMenuEvents.Download(bool fromDashboard) => Event("Download", ("fromDashboard", fromDashboard));
        TrackEvent IContextMenuEvents.InitiateWorkflow(bool fromDashboard) => Event("InitiateWorkflow", ("fromDashboard", fromDashboard));
        TrackEvent IContextMenuEvents.MakeAvailableOffline(bool fromDashboard) => Event("MakeAvailableOffline", ("fromDashboard", fromDashboard));
        TrackEvent IContextMenuEvents.MakeOnlineOnly(bool fromDashboard) => Event("MakeOnlineOnly", ("fromDashboard", fromDashboard));
        TrackEvent IContextMenuEvents.OpenInWebsite(bool fromDashboard) => Event("OpenInWebsite", ("fromDashboard", fromDashboard));
        TrackEvent IContextMenuEvents.RemoveFavorite(bool fromDashboard) => Event("RemoveFavorite", ("fromDashboard", fromDashboard));
        TrackEvent IContextMenuEvents.ResolveConflict(bool fromDashboard) => Event("ResolveConflict", ("fromDashboard", fromDashboard));
        TrackEvent IContextMenuEvents.SendForSignature(bool fromDashboard) => Event("SendForSignature", ("fromDashboard", fromDashboard));
        TrackEvent IContextMenuEvents.ViewDetails(bool fromDashboard) => Event("ViewDetails", ("fromDashboard", fromDashboard));
        TrackEvent IContextMenuEvents.Share(MeldaRixType shareType, bool fromDashboard) => Event("Share", ("shareType", shareType), ("fromDashboard", fromDashboard));
        TrackEvent IContextMenuEvents.Upload => Event("Upload");
        TrackEvent IContextMenuEvents.OpenOriginalLocation => Event("OpenOriginalLocation");
        TrackEvent IContextMenuEvents.RefreshContent => Event("RefreshContent");
        TrackEvent IContextMenuEvents.Request => Event("Request");
        TrackEvent IContextMenuEvents.ManagePermissions => Event("ManagePermissions");
        TrackEvent IContextMenuEvents.ConnectorSignIn => Event("ConnectorSignIn");
        TrackEvent IWorkflowEvents.Approval(DateTime dueDate, bool restartOnNewVersion) => Event("Approval", ("dueDate", dueDate), ("restartOnNewVersion", restartOnNewVersion));
        TrackEvent IWorkflowEvents.Feedback(DateTime dueDate) => Event("Feedback", ("dueDate", dueDate));
        TrackEvent IWorkflowEvents.ViewInitiated => Event("ViewInitiated");
        TrackEvent IWorkflowEvents.ViewShared => Event("ViewShared");
        TrackEvent IViewDetailsEvents.DeleteVersion => Event("DeleteVersion");
        TrackEvent IViewDetailsEvents.OpenVersion => Event("OpenVersion");
        TrackEvent IRequestEvents.Email(bool? sendMeCopy, bool? requireLogin, int? expirationDays, bool? notify) => Event("Email", ("sendMeCopy", sendMeCopy), ("requireLogin", requireLogin), ("expirationDays", expirationDays), ("notify", notify));
        TrackEvent IRequestEvents.EditEmailOptions(bool? sendMeCopy, bool? requireLogin, int? expirationDays, bool? notify) => Event("EditEmailOptions", ("sendMeCopy", sendMeCopy), ("requireLogin", requireLogin), ("expirationDays", expirationDays), ("notify", notify));
        TrackEvent IRequestEvents.CopyLink => Event("CopyLink");
        TrackEvent IRequestEvents.Link(string accessLevel, int? expirationDays, bool? notify) => Event("Link", ("accessLevel", accessLevel), ("expirationDays", expirationDays), ("notify", notify));
        TrackEvent IRequestEvents.EditLinkOptions(string accessLevel, int? expirationDays, bool? notify) => Event("EditLinkOptions", ("accessLevel", accessLevel), ("expirationDays", expirationDays), ("notify", notify));
        TrackEvent IRequestEvents.SendLinkWithMailApp => Event("SendLinkWithMailApp");
        TrackEvent IShareEvents.AddMoreItems(bool addedExternalFilesFirst) => Event("AddMoreItems", ("addedExternalFilesFirst", addedExternalFilesFirst));
        TrackEvent IShareEvents.GetLink(LinkAction action, IShareProperties options) => Event("GetLink", ("action", action), ("options", options));
        TrackEvent IShareEvents.EmailWithApp(MeldaRixType type) => Event("EmailWithApp", ("type", type));
        TrackEvent IShareEvents.SendToPeople(IShareProperties options, bool encryption, bool rememberInfo, MeldaRixType meldaRixType) => Event("SendToPeople", ("options", options), ("encryption", encryption), ("rememberInfo", rememberInfo), ("meldaRixType", meldaRixType));
        TrackEvent IShareEvents.EditLinkOptions(IShareProperties options) => Event("EditLinkOptions", ("options", options));
        TrackEvent IShareEvents.EditSendEmailOptions(IShareProperties options) => Event("EditSendEmailOptions", ("options", options));
        TrackEvent IShareEvents.DeleteLink => Event("DeleteLink");
        TrackEvent IShareEvents.ReplaceLink => Event("ReplaceLink");
        TrackEvent IShareEvents.ViewItems => Event("ViewItems");
        TrackEvent IX86Events.Running32Bit => Event("Running32Bit");
        TrackEvent ICoEditingEvents.WopiSession => Event("WopiSession");
        TrackEvent IVersionUpgradeEvents.Upgrade(string newVersion) => Event("Upgrade", ("newVersion", newVersion));
        TrackEvent IOakwoodEvents.OakwoodEvent(MeldaRix.Client.Windows.Models.Database.Enums.ContainerType selectedContainerType, OakwoodActionType oakwoodActionType) => Event("OakwoodEvent", ("selectedContainerType", selectedContainerType), ("oakwoodActionType", oakwoodActionType));
    }
}
