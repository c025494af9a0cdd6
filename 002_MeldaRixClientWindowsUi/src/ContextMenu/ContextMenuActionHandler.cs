/*
 * Routes named context-menu commands, arriving from Explorer or from the dashboard, to an action
 * service, then returns a JSON result string. The two public entry points differ only in the
 * fromDashboard flag they pass to one shared switch. That switch hands each command either the
 * whole path list or a single path taken from it. Most commands await the service, send an
 * analytics event and end with a shared success string. RefreshContent, GetBadge and
 * ConnectorSignIn return their own result, and an unmatched name yields an unknown-command error.
 * The services are resolved lazily, so constructing the handler touches none of them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Windows.Cbfs.Badge;
using MeldaRix.Client.Windows.Models.Types;
using MeldaRix.Client.Windows.Ui.Enums;
using MeldaRix.Client.Windows.Ui.IPC;

namespace MeldaRix.Client.Windows.Ui.ContextMenu
{
    public class ContextMenuActionHandler : IContextMenuActionHandler
    {
        private static readonly string LogTag = "[ContextMenuActionHandler]";
        /// <summary>
        /// Serialized once when the type is initialized and reused by every success path except
        /// GetBadge, which builds its own payload that carries the badge.
        /// </summary>
        private static readonly string SuccessJson = JsonResponseSerializer.FromResult(SfResult.SfSuccess);

        private readonly ILogger logger;
        /// <summary>
        /// Each Lazy is resolved only on the first read of its property below, so a command
        /// resolves only the services it uses; GetBadge, for example, needs only the badge service.
        /// </summary>
        private readonly Lazy<IContextMenuActionService> actionService;
        private readonly Lazy<IBadgeService> badgeService;
        private readonly Lazy<IAnalyticsService> analyticsService;
        private IContextMenuActionService ActionService => actionService.Value;
        private IBadgeService BadgeService => badgeService.Value;
        private IAnalyticsService AnalyticsService => analyticsService.Value;

        public ContextMenuActionHandler(
            ILogger logger,
            Lazy<IContextMenuActionService> actionService,
            Lazy<IBadgeService> badgeService,
            Lazy<IAnalyticsService> analyticsService)
        {
            this.logger = logger;
            this.actionService = actionService;
            this.badgeService = badgeService;
            this.analyticsService = analyticsService;
        }

        /// <summary>
        /// Passes fromDashboard false, which selects the Explorer variant of the flag-taking
        /// analytics events and is forwarded to Share.
        /// </summary>
        public Task<string> ExecuteCommandFromExplorer(string command, List<MountPointPath> localPaths)
        {
            return ExecuteCommand(command, localPaths, fromDashboard: false);
        }

        /// <summary>
        /// The same dispatch as the Explorer entry, with fromDashboard true.
        /// </summary>
        public Task<string> ExecuteCommandFromDashboard(string command, List<MountPointPath> localPaths)
        {
            return ExecuteCommand(command, localPaths, fromDashboard: true);
        }

        /// <summary>
        /// The switch compares the command by exact, case-sensitive text. A null or unmatched name
        /// falls to the default error without touching any service. No exception is caught here, so
        /// a failing service call reaches the caller instead of a JSON result. localPaths must not
        /// be null for the branches that call FirstOrDefault or LastOrDefault, because LINQ throws
        /// on a null source.
        /// </summary>
        private async Task<string> ExecuteCommand(string command, List<MountPointPath> localPaths, bool fromDashboard)
        {
            // Logged before dispatch, so unknown commands also appear in the trace.
            logger.Trace($"{LogTag} Starting IpcCommand: {command}");

            switch (command)
            {
                case "RefreshContent":
                    // Returned directly, because the helper answers before the refresh it started
                    // has finished.
                    return await GetRefreshContent(localPaths);
                case "OpenInMeldaRix":
                    // OpenInMeldaRix acts on the last selected path, while every other single-path
                    // command uses the first. With an empty list, both pass a null path to the
                    // service.
                    await GetOpenInMeldaRix(localPaths.LastOrDefault(), fromDashboard);
                    break;
                case "Share":
                    // Share receives the full list and the flag itself, and no analytics event is
                    // sent for it here.
                    await GetShare(localPaths, fromDashboard);
                    break;
                case "InitiateWorkflow":
                    await GetInitiateWorkflow(localPaths.FirstOrDefault(), fromDashboard);
                    break;
                case "Request":
                    await GetRequest(localPaths.FirstOrDefault());
                    break;
                case "AddPeopleToFolder":
                    await GetAddPeopleToFolder(localPaths.FirstOrDefault());
                    break;
                case "ManageFolderPermissions":
                    await GetManageFolderPermissions(localPaths.FirstOrDefault());
                    break;
                case "ViewDetails":
                    await GetViewDetails(localPaths.FirstOrDefault(), fromDashboard);
                    break;
                case "AddFavorite":
                    await GetAddFavorite(localPaths.FirstOrDefault(), fromDashboard);
                    break;
                case "RemoveFavorite":
                    await GetRemoveFavorite(localPaths.FirstOrDefault(), fromDashboard);
                    break;
                case "CheckOut":
                    await GetCheckOut(localPaths.FirstOrDefault(), fromDashboard);
                    break;
                case "CheckIn":
                    await GetCheckIn(localPaths.FirstOrDefault(), fromDashboard);
                    break;
                case "GetBadge":
                    // GetBadge and ConnectorSignIn run synchronously and return their own string
                    // without reaching the shared success return.
                    return GetBadge(localPaths.FirstOrDefault());
                case "ConnectorSignIn":
                    return GetConnectorSignIn(localPaths.FirstOrDefault());
                case "Download":
                    await GetDownload(localPaths, fromDashboard);
                    break;
                case "Upload":
                    await GetUpload(localPaths.FirstOrDefault());
                    break;
                case "DiscardCheckOut":
                    await GetDiscardCheckOut(localPaths.FirstOrDefault(), fromDashboard);
                    break;
                case "Sync":
                    await GetSync(localPaths, fromDashboard);
                    break;
                case "Unsync":
                    await GetUnsync(localPaths, fromDashboard);
                    break;
                case "OpenOriginalLocation":
                    await GetOpenOriginalLocation(localPaths.FirstOrDefault());
                    break;
                case "Resolve":
                    await GetResolve(localPaths, fromDashboard);
                    break;
                case "SendForSignature":
                    await GetSendForSignature(localPaths.FirstOrDefault(), fromDashboard);
                    break;
                default:
                    // An error result rather than an exception, so the IPC caller always gets a
                    // JSON answer for a bad command name.
                    return JsonResponseSerializer.FromResult(SfResult.SfError_UnknownCommand);
            }
                    
            // Every command that breaks out of the switch ends here. The helpers' own return
            // values are discarded, so the result is SuccessJson whenever the awaited service call
            // completes without throwing.
            return SuccessJson;
        }

        private Task<string> GetRefreshContent(List<MountPointPath> localPaths)
        {
            // Fire and forget refresh content operation.
            ActionService.RefreshContent(localPaths).Forget();
            // The event is sent as soon as the refresh has been started. It therefore records the
            // request, and the caller gets SuccessJson without waiting for the refresh to finish.
            AnalyticsService.SendTrackEvent(AnalyticsService.Events.ContextMenu.RefreshContent);
            return Task.FromResult(SuccessJson);
        }

        /// <summary>
        /// In this and the awaited helpers below, the analytics event comes after the service call,
        /// so a call that throws sends no event.
        /// </summary>
        private async Task<string> GetOpenInMeldaRix(MountPointPath localPath, bool fromDashboard)
        {
            await ActionService.OpenInMeldaRix(localPath);
            AnalyticsService.SendTrackEvent(AnalyticsService.Events.ContextMenu.OpenInWebsite(fromDashboard));
            return SuccessJson;
        }

        private async Task<string> GetSendForSignature(MountPointPath localPath, bool fromDashboard)
        {
            await ActionService.SendForSignature(localPath);
            AnalyticsService.SendTrackEvent(AnalyticsService.Events.ContextMenu.SendForSignature(fromDashboard));
            return SuccessJson;
        }

        private async Task<string> GetShare(List<MountPointPath> localPaths, bool fromDashboard)
        {
            // Here fromDashboard goes to the service rather than to an analytics event.
            await ActionService.Share(localPaths, fromDashboard);
            return SuccessJson;
        }

        private async Task<string> GetInitiateWorkflow(MountPointPath localPath, bool fromDashboard)
        {
            await ActionService.InitiateWorkflow(localPath);
            AnalyticsService.SendTrackEvent(AnalyticsService.Events.ContextMenu.InitiateWorkflow(fromDashboard));
            return SuccessJson;
        }

        private async Task<string> GetRequest(MountPointPath localPath)
        {
            await ActionService.Request(localPath);
            AnalyticsService.SendTrackEvent(AnalyticsService.Events.ContextMenu.Request);
            return SuccessJson;
        }

        /// <summary>
        /// No analytics event is sent for this command.
        /// </summary>
        private async Task<string> GetAddPeopleToFolder(MountPointPath localPath)
        {
            await ActionService.AddPeopleToFolder(localPath);
            return SuccessJson;
        }

        private async Task<string> GetManageFolderPermissions(MountPointPath localPath)
        {
            await ActionService.ManageFolderPermissions(localPath);
            // This event takes no flag, so Explorer and dashboard uses are counted alike; Request,
            // Upload and OpenOriginalLocation are counted the same way.
            AnalyticsService.SendTrackEvent(AnalyticsService.Events.ContextMenu.ManagePermissions);
            return SuccessJson;
        }

        private async Task<string> GetViewDetails(MountPointPath localPath, bool fromDashboard)
        {
            await ActionService.ViewDetails(localPath);
            AnalyticsService.SendTrackEvent(AnalyticsService.Events.ContextMenu.ViewDetails(fromDashboard));
            return SuccessJson;
        }

        private async Task<string> GetAddFavorite(MountPointPath localPath, bool fromDashboard)
        {
            await ActionService.AddFavorite(localPath);
            AnalyticsService.SendTrackEvent(AnalyticsService.Events.ContextMenu.AddFavorite(fromDashboard));
            return SuccessJson;
        }

        private async Task<string> GetRemoveFavorite(MountPointPath localPath, bool fromDashboard)
        {
            await ActionService.RemoveFavorite(localPath);
            AnalyticsService.SendTrackEvent(AnalyticsService.Events.ContextMenu.RemoveFavorite(fromDashboard));
            return SuccessJson;
        }

        private async Task<string> GetCheckOut(MountPointPath localPath, bool fromDashboard)
        {
            await ActionService.CheckOut(localPath);
            AnalyticsService.SendTrackEvent(AnalyticsService.Events.ContextMenu.CheckOut(fromDashboard));
            return SuccessJson;
        }

        private async Task<string> GetCheckIn(MountPointPath localPath, bool fromDashboard)
        {
            await ActionService.CheckIn(localPath);
            // Intentionally the same as CheckOut
            AnalyticsService.SendTrackEvent(AnalyticsService.Events.ContextMenu.CheckOut(fromDashboard));
            return SuccessJson;
        }

        private string GetBadge(MountPointPath localPath)
        {
            // With an empty path list, localPath is null and is passed to the badge service as is.
            var badge = BadgeService.GetBadge(localPath);
            // Unlike the other commands, the response carries data: the success code together with
            // the badge the service returned.
            return JsonResponseSerializer.FromBadge(SfResult.SfSuccess, badge);
        }

        private string GetConnectorSignIn(MountPointPath localPath)
        {
            // The call is not awaited, so the event and the success result follow as soon as it
            // returns.
            ActionService.ConnectorSignIn(localPath);
            AnalyticsService.SendTrackEvent(AnalyticsService.Events.ContextMenu.ConnectorSignIn);
            return SuccessJson;
        }

        private async Task<string> GetDownload(List<MountPointPath> localPaths, bool fromDashboard)
        {
            // Download, Sync, Unsync and Resolve receive every selected path, whereas the
            // single-path commands receive only one.
            await ActionService.Download(localPaths);
            AnalyticsService.SendTrackEvent(AnalyticsService.Events.ContextMenu.Download(fromDashboard));
            return SuccessJson;
        }

        /// <summary>
        /// Upload uses the first path and receives no fromDashboard flag, so its event cannot tell
        /// the two sources apart.
        /// </summary>
        private async Task<string> GetUpload(MountPointPath localPath)
        {
            await ActionService.Upload(localPath);
            AnalyticsService.SendTrackEvent(AnalyticsService.Events.ContextMenu.Upload);
            return SuccessJson;
        }

        private async Task<string> GetDiscardCheckOut(MountPointPath localPath, bool fromDashboard)
        {
            await ActionService.DiscardCheckOut(localPath);
            AnalyticsService.SendTrackEvent(AnalyticsService.Events.ContextMenu.DiscardCheckOut(fromDashboard));
            return SuccessJson;
        }

        private async Task<string> GetSync(List<MountPointPath> localPaths, bool fromDashboard)
        {
            await ActionService.Sync(localPaths);
            // Sync is recorded under the MakeAvailableOffline event rather than an event named
            // after the command.
            AnalyticsService.SendTrackEvent(AnalyticsService.Events.ContextMenu.MakeAvailableOffline(fromDashboard));
            return SuccessJson;
        }

        private async Task<string> GetUnsync(List<MountPointPath> localPaths, bool fromDashboard)
        {
            await ActionService.Unsync(localPaths);
            // Unsync is recorded as MakeOnlineOnly, the counterpart of the event sent by Sync.
            AnalyticsService.SendTrackEvent(AnalyticsService.Events.ContextMenu.MakeOnlineOnly(fromDashboard));
            return SuccessJson;
        }

        private async Task<string> GetOpenOriginalLocation(MountPointPath localPath)
        {
            await ActionService.OpenOriginalLocation(localPath);
            AnalyticsService.SendTrackEvent(AnalyticsService.Events.ContextMenu.OpenOriginalLocation);
            return SuccessJson;
        }

        private async Task<string> GetResolve(List<MountPointPath> localPaths, bool fromDashboard)
        {
            await ActionService.Resolve(localPaths);
            // Resolve is recorded as ResolveConflict, once per command no matter how many paths
            // were resolved.
            AnalyticsService.SendTrackEvent(AnalyticsService.Events.ContextMenu.ResolveConflict(fromDashboard));
            return SuccessJson;
        }
    }
}
