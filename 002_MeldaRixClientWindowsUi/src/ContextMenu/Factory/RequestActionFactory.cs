/*
 * Creates a UnifiedRequestAction for a single folder from the permission, reporting and dispatcher
 * services stored by the constructor.
 */
using Obrotro.ContentCollaboration.Libraries.FluentFlags;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Windows.Cbfs.Permissions;
using MeldaRix.Client.Windows.Ui.ContextMenu.Actions;
using MeldaRix.Client.Windows.Ui.Helpers;

namespace MeldaRix.Client.Windows.Ui.ContextMenu.Factory
{
    public class RequestActionFactory : IRequestActionFactory
    {
        private readonly IPermissionService permissionService;
        private readonly IReportingService reportingService;
        private readonly IUIDispatcherService dispatcherService;
        protected readonly IReadOnlyFlagRegistry<string> flagRegistry;
        
        public RequestActionFactory(IPermissionService permissionService, IReportingService reportingService,
            IUIDispatcherService dispatcherService, IReadOnlyFlagRegistry<string> flagRegistry)
        {
            this.permissionService = permissionService;
            this.reportingService = reportingService;
            this.dispatcherService = dispatcherService;
            this.flagRegistry = flagRegistry;
        }
        
        /// <summary>
        /// A new action is created on every call; the folder is the only input that varies per
        /// call.
        /// </summary>
        public IContextMenuAction GetRequestAction(Folder folder)
        {
            return new UnifiedRequestAction(permissionService, reportingService, dispatcherService, folder);
        }
        
    }
}
