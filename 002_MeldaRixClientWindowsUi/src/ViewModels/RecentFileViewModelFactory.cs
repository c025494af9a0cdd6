/*
 * Builds one RecentFileViewModel for each API Item by holding every service that view model needs
 * and passing those services, together with the item, into its constructor. The factory is
 * constructed once with its dependencies. Each GetViewModel call then creates a fresh view model,
 * and all of those view models share the same service instances. RecentFilesViewModel depends only
 * on the IRecentFileViewModelFactory interface, which keeps it free of the long constructor list.
 */
using AutoNotifier;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Cbfs.Helpers;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Models.Converters;
using MeldaRix.Client.Windows.Ui.ContextMenu;
using MeldaRix.Client.Windows.Ui.Helpers;
using GalaSoft.MvvmLight.Messaging;

namespace MeldaRix.Client.Windows.Ui.ViewModels
{
    public interface IRecentFileViewModelFactory
    {
        RecentFileViewModel GetViewModel(Item item);
    }

    public class RecentFileViewModelFactory : IRecentFileViewModelFactory
    {
        //passed to model created
        private readonly IAppService appService;
        private readonly IMessenger messenger;
        private readonly IUIDispatcherService dispatcherService;
        private readonly IContextMenuPermissionService permissionService;
        private readonly IContextMenuActionHandler contextMenuActionHandler;
        private readonly IInternalActionService internalActionService;
        private readonly IProcessHelper processHelper;
        private readonly IDashboardItemActionsProvider dashboardItemActionsProvider;
        private readonly IPathResolver pathResolver;
        private readonly ILogger logger;

        /// <summary>
        /// These two services are only forwarded as well; the converter is what turns the API Item
        /// into the file-system model inside the view model's constructor.
        /// </summary>
        private readonly IIdentityService identityService;
        private readonly IModelConverter converter;
     

        public RecentFileViewModelFactory(
            IAppService appService,
            IMessenger messenger,
            IUIDispatcherService dispatcherService,
            IContextMenuPermissionService permissionService,
            IContextMenuActionHandler contextMenuActionHandler,
            IInternalActionService internalActionService,
            IDashboardItemActionsProvider dashboardItemActionsProvider,
            IPathResolver pathResolver,
            ILogger logger,
            IProcessHelper processHelper,
            IIdentityService identityService,
            IModelConverter converter
            )
        {
            this.appService = appService;
            this.messenger = messenger;
            this.dispatcherService = dispatcherService;
            this.pathResolver = pathResolver;
            this.permissionService = permissionService;
            this.internalActionService = internalActionService;
            this.contextMenuActionHandler = contextMenuActionHandler;
            this.dashboardItemActionsProvider = dashboardItemActionsProvider;
            this.logger = logger;
            this.processHelper = processHelper;
            this.identityService = identityService;
            this.converter = converter;
        }

       
        /// <summary>
        /// Returns a new instance on every call and does not cache by item, so calling it twice for
        /// the same item yields two independent view models. The arguments follow
        /// RecentFileViewModel's constructor order, not this constructor's order. Because every
        /// parameter has a distinct type, a misplaced argument fails to compile rather than
        /// silently swapping services.
        /// </summary>
        public RecentFileViewModel GetViewModel(Item item)
        {
            var recentFileViewModel = new RecentFileViewModel(appService,
                messenger,
                dispatcherService,
                pathResolver,
                permissionService,
                contextMenuActionHandler,
                internalActionService,
                dashboardItemActionsProvider,
                logger,
                identityService,
                item,
                processHelper,
                converter);

            return recentFileViewModel;
        }
        
        
    }
}
