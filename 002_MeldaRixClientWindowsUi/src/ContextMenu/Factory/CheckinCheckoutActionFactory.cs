/*
 * Builds the check-in, check-out and discard-checkout context-menu actions for a single
 * `FileSystemFile`. Every factory method creates a fresh CheckInCheckOutViewModel, so actions
 * never share view-model state, while the injected services are passed through unchanged. The
 * fields exist only to be forwarded to those action constructors. The two check-out methods build
 * the same `CheckOutAction` and differ only in the silentCheckOut argument.
 */
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Cbfs.Diff;
using MeldaRix.Client.Windows.Cbfs.Explorer;
using MeldaRix.Client.Windows.Cbfs.Local;
using MeldaRix.Client.Windows.Cbfs.Permissions;
using MeldaRix.Client.Windows.Cbfs.Refresh;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Models.Converters;
using MeldaRix.Client.Windows.Ui.ContextMenu.Actions;

namespace MeldaRix.Client.Windows.Ui.ContextMenu.Factory
{
    public class CheckinCheckoutActionFactory : ICheckinCheckoutActionFactory
    {
        private readonly IPermissionService permissionService;
        private readonly IAppService appService;
        private readonly ILocalItemService localItemService;
        private readonly ILastKnownRemoteItemService lastKnownRemoteItemService;
        private readonly IReportingService reportingService;
        private readonly IModelConverter modelConverter;
        private readonly IMessenger messenger;
        private readonly IUIDispatcherService dispatcherService;
        private readonly IFileSystemNotifier fileSystemNotifier;
        private readonly ILogger logger;
        /// <summary>
        /// Referenced through its namespace-qualified name. It is used only to build the per-action
        /// CheckInCheckOutViewModel, never passed to an action directly.
        /// </summary>
        private readonly Client.Services.Capabilities.ICapabilityService capabilityService;
        private readonly IIdentityService identityService;
        /// <summary>
        /// Passed only to CheckOutAction; discard and check-in actions are built without it.
        /// </summary>
        private readonly IRunningFiles runningFiles;
        /// <summary>
        /// Unlike runningFiles, this is passed to all three kinds of action.
        /// </summary>
        private readonly IRefreshService refreshService;

        public CheckinCheckoutActionFactory(
            IPermissionService permissionService,
            IAppService appService,
            ILocalItemService localItemService,
            ILastKnownRemoteItemService lastKnownRemoteItemService,
            IReportingService reportingService,
            IModelConverter modelConverter,
            IFileSystemNotifier fileSystemNotifier,
            IMessenger messenger,
            IUIDispatcherService dispatcherService,
            ILogger logger,
            Client.Services.Capabilities.ICapabilityService capabilityService,
            IIdentityService identityService,
            IRunningFiles runningFiles,
            IRefreshService refreshService)
        {
            this.permissionService = permissionService;
            this.appService = appService;
            this.localItemService = localItemService;
            this.lastKnownRemoteItemService = lastKnownRemoteItemService;
            this.reportingService = reportingService;
            this.modelConverter = modelConverter;
            this.messenger = messenger;
            this.dispatcherService = dispatcherService;
            this.fileSystemNotifier = fileSystemNotifier;
            this.logger = logger;
            this.capabilityService = capabilityService;
            this.identityService = identityService;
            this.runningFiles = runningFiles;
            this.refreshService = refreshService;
        }

        public IContextMenuAction GetDiscardCheckOut(FileSystemFile fileToDiscard)
        {
            // Takes the same arguments, in the same order, as CheckInAction; the two differ only
            // in the action type built.
            return new DiscardCheckOutAction(
                permissionService,
                reportingService,
                localItemService,
                lastKnownRemoteItemService,
                modelConverter,
                new CheckInCheckOutViewModel(appService, messenger, dispatcherService, capabilityService, identityService),
                fileToDiscard,
                fileSystemNotifier,
                messenger,
                refreshService,
                dispatcherService,
                logger);
        }

        public IContextMenuAction GetCheckOutWithPrompt(FileSystemFile fileToCheckOut)
        {
            // silentCheckOut is false here; this call is otherwise identical to GetSilentCheckOut,
            // including the order of every argument.
            return new CheckOutAction(
                permissionService,
                reportingService,
                localItemService,
                lastKnownRemoteItemService,
                modelConverter,
                new CheckInCheckOutViewModel(appService, messenger, dispatcherService, capabilityService, identityService),
                fileToCheckOut,
                fileSystemNotifier,
                messenger,
                runningFiles,
                refreshService,
                dispatcherService,
                logger,
                silentCheckOut: false);
        }

        public IContextMenuAction GetSilentCheckOut(FileSystemFile fileToCheckOut)
        {
            // silentCheckOut is true; every other argument matches GetCheckOutWithPrompt,
            // including the freshly built view model.
            return new CheckOutAction(
                permissionService,
                reportingService,
                localItemService,
                lastKnownRemoteItemService,
                modelConverter,
                new CheckInCheckOutViewModel(appService, messenger, dispatcherService, capabilityService, identityService),
                fileToCheckOut,
                fileSystemNotifier,
                messenger,
                runningFiles,
                refreshService,
                dispatcherService,
                logger,
                silentCheckOut: true);
        }

        public IContextMenuAction GetCheckIn(FileSystemFile fileToCheckIn)
        {
            // Each call returns a new action bound to fileToCheckIn, with its own view model.
            return new CheckInAction(
                permissionService,
                reportingService,
                localItemService,
                lastKnownRemoteItemService,
                modelConverter,
                new CheckInCheckOutViewModel(appService, messenger, dispatcherService, capabilityService, identityService),
                fileToCheckIn,
                fileSystemNotifier,
                messenger,
                refreshService,
                dispatcherService,
                logger);
        }
    }
}
