/*
 * Creates the unified share action for a set of items inside a parent folder. The constructor
 * stores the services, and each GetUnifiedShareAction call builds a new UnifiedShareAction from
 * them plus the call's arguments.
 */
using Obrotro.ContentCollaboration.Libraries.FluentFlags;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Cbfs.Permissions;
using MeldaRix.Client.Windows.Ui.ContextMenu.Actions;
using MeldaRix.Client.Windows.Ui.Services;
using MeldaRix.Client.Windows.Ui.Services.Share;
using System.Collections.Immutable;

namespace MeldaRix.Client.Windows.Ui.ContextMenu.Factory
{
    /// <summary>
    /// The fields are protected and GetUnifiedShareAction is virtual, so a derived factory can
    /// build a different share action from the same services.
    /// </summary>
    public class ShareActionFactory : IShareActionFactory
    {
        protected readonly IPermissionService permissionService;
        protected readonly IAppService appService;
        protected readonly IReportingService reportingService;
        protected readonly IUIDispatcherService dispatcherService;
        protected readonly IIdentityService identityService;
        protected readonly IReadOnlyFlagRegistry<string> flagRegistry;
        private readonly IItemShareService itemShareService;

        public ShareActionFactory(IPermissionService permissionService,
            IAppService appService,
            IReportingService reportingService,
            IUIDispatcherService dispatcherService,
            IIdentityService identityService,
            IReadOnlyFlagRegistry<string> flagRegistry,
            IItemShareService itemShareService)
        {
            this.permissionService = permissionService;
            this.appService = appService;
            this.reportingService = reportingService;
            this.dispatcherService = dispatcherService;
            this.identityService = identityService;
            this.flagRegistry = flagRegistry;
            this.itemShareService = itemShareService;
        }

        /// <summary>
        /// The argument order differs from this method's signature: the services come first, then
        /// parentFolder, itemsToShare and fromDashboard, with itemShareService last.
        /// </summary>
        public virtual IContextMenuAction GetUnifiedShareAction(Folder parentFolder, ImmutableArray<Item> itemsToShare, bool fromDashboard)
        {
            return new UnifiedShareAction(permissionService,
                    reportingService,
                    appService,
                    identityService,
                    dispatcherService,
                    parentFolder,
                    itemsToShare, fromDashboard, itemShareService);
        }
        
    }
}
