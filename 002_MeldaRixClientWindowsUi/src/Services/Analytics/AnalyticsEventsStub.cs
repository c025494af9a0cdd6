/*
 * Supplies an IAnalyticsEvents in which every event factory returns a new, empty TrackEvent and
 * ignores all of its arguments. A single private EventsStub object implements all twelve
 * event-group interfaces, and each group property on the outer class hands back that same object.
 * Callers can therefore use the usual pattern of reading a group and building an event without any
 * null checks. They get back only an empty TrackEvent, with no names, property values or side
 * effects. The stub holds no mutable state, so its members need no particular call order.
 */
using System;
using MeldaRix.Client.Services.Analytics;
using MeldaRix.Client.Services.Analytics.Events;
using MeldaRix.Client.Windows.Models.Database.Enums;
using MeldaRix.Pendo.Client.Models;
using OakwoodActionType = MeldaRix.Client.Services.Analytics.Events.OakwoodActionType;

namespace MeldaRix.Client.Windows.Ui.Services.Analytics
{
    /// <summary>
    /// Can be used wherever IAnalyticsEvents is expected. For example, it can be passed to
    /// PendoAnalyticsService, whose Events property simply returns the object it was given.
    /// </summary>
    public class AnalyticsEventsStub : IAnalyticsEvents
    {
        /// <summary>
        /// Each group property returns the same shared field, so reference comparisons between
        /// groups succeed, and casting one group to another interface also works.
        /// </summary>
        public ILoginEvents Login => eventsStub;
        public IGpoEvents Gpo => eventsStub;
        public IDashboardEvents Dashboard => eventsStub;
        public IContextMenuEvents ContextMenu => eventsStub;
        public IWorkflowEvents Workflow => eventsStub;
        public IViewDetailsEvents Details => eventsStub;
        public IRequestEvents Request => eventsStub;
        public IShareEvents Share => eventsStub;
        public IX86Events X86 => eventsStub;
        public ICoEditingEvents CoEditing => eventsStub;
        public IVersionUpgradeEvents VersionUpgrade => eventsStub;
        /// <summary>
        /// This property is named OakwoodEvents rather than Oakwood, and external callers must use
        /// that name.
        /// </summary>
        public IOakwoodEvents OakwoodEvents => eventsStub;

        /// <summary>
        /// Created once per outer instance and never replaced. It holds no state, so sharing it
        /// across the twelve properties is harmless.
        /// </summary>
        private readonly EventsStub eventsStub = new EventsStub();

        /// <summary>
        /// Every member is an explicit interface implementation, so none can be called on an
        /// EventsStub reference directly. They are reachable only through the interface-typed
        /// properties above.
        /// </summary>
        private class EventsStub : ILoginEvents, IGpoEvents, IDashboardEvents, IContextMenuEvents, IWorkflowEvents, IViewDetailsEvents, IRequestEvents, IShareEvents, IX86Events, ICoEditingEvents, IVersionUpgradeEvents, IOakwoodEvents
        {
            #region ILoginEvents
            /// <summary>
            /// Nothing about authType, isOIDCAuth, newUser or isBffBaseUrl reaches the event.
            /// Whatever values are passed, the caller gets the same empty TrackEvent.
            /// </summary>
            TrackEvent ILoginEvents.Login(Client.Core.Services.Analytics.OAuthTokenSource authType, bool? isOIDCAuth, bool newUser, bool isBffBaseUrl) => new TrackEvent();
            #endregion ILoginEvents

            #region IGpoEvents
            /// <summary>
            /// Even parameterless property-style events build a new TrackEvent on every read. Two
            /// reads of Account therefore give two distinct objects, and a sender that stamps
            /// metadata on one leaves the other untouched.
            /// </summary>
            TrackEvent IGpoEvents.Account => new TrackEvent();
            /// <summary>
            /// mode is discarded, so null, empty or any other string all produce identical results.
            /// </summary>
            TrackEvent IGpoEvents.AutoUpdate(string mode) => new TrackEvent();
            TrackEvent IGpoEvents.CacheLocation => new TrackEvent();
            TrackEvent IGpoEvents.CacheMode(string mode) => new TrackEvent();
            TrackEvent IGpoEvents.CacheSize => new TrackEvent();
            /// <summary>
            /// The bool-taking members in this group ignore both true and false alike. A disabled
            /// setting yields the same empty event as an enabled one.
            /// </summary>
            TrackEvent IGpoEvents.ClearCacheOnLogout(bool value) => new TrackEvent();
            TrackEvent IGpoEvents.ConnectorRefreshFrequency => new TrackEvent();
            TrackEvent IGpoEvents.DeleteCacheOnExit(bool value) => new TrackEvent();
            TrackEvent IGpoEvents.DesktopCoEditing(bool value) => new TrackEvent();
            TrackEvent IGpoEvents.DisableTutorial(bool value) => new TrackEvent();
            TrackEvent IGpoEvents.EnableApp(bool value) => new TrackEvent();
            TrackEvent IGpoEvents.EnableOfflineAccess(bool value) => new TrackEvent();
            TrackEvent IGpoEvents.EnableOnPremiseConnectors(bool value) => new TrackEvent();
            TrackEvent IGpoEvents.EnablePersonalConnectors(bool value) => new TrackEvent();
            TrackEvent IGpoEvents.ExcludeExtensionsFromUpload => new TrackEvent();
            TrackEvent IGpoEvents.ForcedOfflineSyncFolders => new TrackEvent();
            TrackEvent IGpoEvents.LogSize => new TrackEvent();
            TrackEvent IGpoEvents.MountPoints => new TrackEvent();
            TrackEvent IGpoEvents.PrefetchMetadata(bool value) => new TrackEvent();
            TrackEvent IGpoEvents.RecycleLocalData(bool value) => new TrackEvent();
            /// <summary>
            /// folderName is not validated or stored. Passing null does not throw here.
            /// </summary>
            TrackEvent IGpoEvents.RedirectFolder(string folderName) => new TrackEvent();
            TrackEvent IGpoEvents.RedirectionBackupRetentionPeriod => new TrackEvent();
            TrackEvent IGpoEvents.RedirectionBackupRootFolder => new TrackEvent();
            TrackEvent IGpoEvents.RedirectionCleanupInterval => new TrackEvent();
            TrackEvent IGpoEvents.UseCacheLocationForDB(bool value) => new TrackEvent();
            #endregion IGpoEvents

            #region IDashboardEvents
            /// <summary>
            /// helpOption, eventPropertyName and value are all ignored. Because value is object,
            /// any type, including null, is accepted.
            /// </summary>
            TrackEvent IDashboardEvents.Help(Core.Services.Analytics.HelpOption helpOption, Core.Services.Analytics.EventPropertyName eventPropertyName, object value) => new TrackEvent();
            TrackEvent IDashboardEvents.OfflineSyncReset => new TrackEvent();
            /// <summary>
            /// Unlike its neighbours, OfflineSyncSetting is a parameterless method rather than a
            /// property, so callers must invoke it with parentheses. It still returns a fresh empty
            /// event.
            /// </summary>
            TrackEvent IDashboardEvents.OfflineSyncSetting() => new TrackEvent();
            TrackEvent IDashboardEvents.OpenDashboard => new TrackEvent();
            TrackEvent IDashboardEvents.OpenFileLocation => new TrackEvent();
            TrackEvent IDashboardEvents.OpenFolder => new TrackEvent();
            TrackEvent IDashboardEvents.LaunchWebsite => new TrackEvent();
            TrackEvent IDashboardEvents.Exit => new TrackEvent();
            TrackEvent IDashboardEvents.Settings(Core.Services.Analytics.SettingOption settingOption, Core.Services.Analytics.EventPropertyName eventPropertyName, object value) => new TrackEvent();
            /// <summary>
            /// Any SyncingType value, including one outside the enum's declared members, is
            /// accepted and ignored.
            /// </summary>
            TrackEvent IDashboardEvents.Syncing(Core.Services.Analytics.SyncingType type) => new TrackEvent();
            TrackEvent IDashboardEvents.TaskListTabToggle(Core.Services.Analytics.TaskListTab tab) => new TrackEvent();
            TrackEvent IDashboardEvents.ViewWorkflows => new TrackEvent();
            #endregion IDashboardEvents

            #region IContextMenuEvents
            /// <summary>
            /// fromDashboard makes no difference in this group. Dashboard and non-dashboard origins
            /// produce indistinguishable events.
            /// </summary>
            TrackEvent IContextMenuEvents.AddFavorite(bool fromDashboard) => new TrackEvent();
            TrackEvent IContextMenuEvents.CheckIn(bool fromDashboard) => new TrackEvent();
            TrackEvent IContextMenuEvents.CheckOut(bool fromDashboard) => new TrackEvent();
            TrackEvent IContextMenuEvents.DiscardCheckOut(bool fromDashboard) => new TrackEvent();
            TrackEvent IContextMenuEvents.Download(bool fromDashboard) => new TrackEvent();
            TrackEvent IContextMenuEvents.InitiateWorkflow(bool fromDashboard) => new TrackEvent();
            TrackEvent IContextMenuEvents.MakeAvailableOffline(bool fromDashboard) => new TrackEvent();
            TrackEvent IContextMenuEvents.MakeOnlineOnly(bool fromDashboard) => new TrackEvent();
            TrackEvent IContextMenuEvents.OpenInWebsite(bool fromDashboard) => new TrackEvent();
            TrackEvent IContextMenuEvents.RemoveFavorite(bool fromDashboard) => new TrackEvent();
            TrackEvent IContextMenuEvents.ResolveConflict(bool fromDashboard) => new TrackEvent();
            TrackEvent IContextMenuEvents.SendForSignature(bool fromDashboard) => new TrackEvent();
            TrackEvent IContextMenuEvents.ViewDetails(bool fromDashboard) => new TrackEvent();
            /// <summary>
            /// shareType is dropped along with fromDashboard, so all share kinds look the same.
            /// </summary>
            TrackEvent IContextMenuEvents.Share(Core.Services.Analytics.MeldaRixType shareType, bool fromDashboard) => new TrackEvent();
            /// <summary>
            /// From here to the end of the group, the entries are properties with no origin flag.
            /// They differ from the methods above only in call syntax.
            /// </summary>
            TrackEvent IContextMenuEvents.Upload => new TrackEvent();
            TrackEvent IContextMenuEvents.OpenOriginalLocation => new TrackEvent();
            TrackEvent IContextMenuEvents.RefreshContent => new TrackEvent();
            TrackEvent IContextMenuEvents.Request => new TrackEvent();
            TrackEvent IContextMenuEvents.ManagePermissions => new TrackEvent();
            TrackEvent IContextMenuEvents.ConnectorSignIn => new TrackEvent();
            #endregion IContextMenuEvents

            #region IWorkflowEvents
            /// <summary>
            /// Neither dueDate nor restartOnNewVersion is validated. A past date or
            /// DateTime.MinValue is accepted and discarded.
            /// </summary>
            TrackEvent IWorkflowEvents.Approval(DateTime dueDate, bool restartOnNewVersion) => new TrackEvent();
            TrackEvent IWorkflowEvents.Feedback(DateTime dueDate) => new TrackEvent();
            TrackEvent IWorkflowEvents.ViewInitiated => new TrackEvent();
            TrackEvent IWorkflowEvents.ViewShared => new TrackEvent();
            #endregion IWorkflowEvents

            #region IViewDetailsEvents
            TrackEvent IViewDetailsEvents.DeleteVersion => new TrackEvent();
            TrackEvent IViewDetailsEvents.OpenVersion => new TrackEvent();
            #endregion IViewDetailsEvents

            #region IRequestEvents
            /// <summary>
            /// All four nullable options are ignored, so a call with every argument null matches
            /// one with every argument set.
            /// </summary>
            TrackEvent IRequestEvents.Email(bool? sendMeCopy, bool? requireLogin, int? expirationDays, bool? notify) => new TrackEvent();
            TrackEvent IRequestEvents.EditEmailOptions(bool? sendMeCopy, bool? requireLogin, int? expirationDays, bool? notify) => new TrackEvent();
            TrackEvent IRequestEvents.CopyLink => new TrackEvent();
            /// <summary>
            /// accessLevel is an unchecked string, and expirationDays may be null, zero or negative
            /// without effect.
            /// </summary>
            TrackEvent IRequestEvents.Link(string accessLevel, int? expirationDays, bool? notify) => new TrackEvent();
            TrackEvent IRequestEvents.EditLinkOptions(string accessLevel, int? expirationDays, bool? notify) => new TrackEvent();
            TrackEvent IRequestEvents.SendLinkWithMailApp => new TrackEvent();
            #endregion IRequestEvents

            #region IShareEvents
            TrackEvent IShareEvents.AddMoreItems(bool uploadFile) => new TrackEvent();
            /// <summary>
            /// options is an IShareProperties that is never read, so a null options object causes
            /// no failure here.
            /// </summary>
            TrackEvent IShareEvents.GetLink(Core.Services.Analytics.LinkAction action, IShareProperties options) => new TrackEvent();
            TrackEvent IShareEvents.EditLinkOptions(IShareProperties options) => new TrackEvent();
            TrackEvent IShareEvents.EditSendEmailOptions(IShareProperties options) => new TrackEvent();
            TrackEvent IShareEvents.EmailWithApp(Core.Services.Analytics.MeldaRixType type) => new TrackEvent();
            /// <summary>
            /// None of the four arguments are inspected. encryption and rememberInfo in particular
            /// leave no trace in the result.
            /// </summary>
            TrackEvent IShareEvents.SendToPeople(IShareProperties options, bool encryption, bool rememberInfo, Core.Services.Analytics.MeldaRixType meldaRixType) => new TrackEvent();
            TrackEvent IShareEvents.DeleteLink => new TrackEvent();
            TrackEvent IShareEvents.ReplaceLink => new TrackEvent();
            TrackEvent IShareEvents.ViewItems => new TrackEvent();
            #endregion IShareEvents

            #region IX86Events
            /// <summary>
            /// This group has a single event, returned as a fresh empty TrackEvent like the rest.
            /// </summary>
            TrackEvent IX86Events.Running32Bit => new TrackEvent();
            #endregion Ix86Events

            #region ICoEditingEvents
            /// <summary>
            /// Returns a new empty event on each read, like every other property here.
            /// </summary>
            TrackEvent ICoEditingEvents.WopiSession => new TrackEvent();
            #endregion ICoEditingEvents

            #region VersionUpgradeEvents
            /// <summary>
            /// newVersion is not parsed or stored.
            /// </summary>
            TrackEvent IVersionUpgradeEvents.Upgrade(string newVersion) => new TrackEvent();
            #endregion VersionUpgradeEvents

            #region OakwoodEvents
            /// <summary>
            /// Both enum arguments are ignored. OakwoodActionType here refers to the alias declared
            /// in the usings, not any other type of that name.
            /// </summary>
            TrackEvent IOakwoodEvents.OakwoodEvent(ContainerType selectedContainerType, OakwoodActionType oakwoodActionType) => new TrackEvent();
            #endregion OakwoodEvents

        }
    }
}
