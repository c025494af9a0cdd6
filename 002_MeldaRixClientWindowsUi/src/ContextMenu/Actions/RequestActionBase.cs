/*
 * Base for context-menu actions that start a request in a parent folder. Execute runs the
 * permission gate and then the subclass's StartRequest. The default gate requires only a non-null
 * parent folder; subclasses may override CanExecute to add further checks.
 */
namespace MeldaRix.Client.Windows.Ui.ContextMenu.Actions
{
    using System.Threading.Tasks;

    using MeldaRix.Api.Client.Models;
    using MeldaRix.Client.Core.Services;
    using MeldaRix.Client.Windows.Cbfs.Permissions;

    public abstract class RequestActionBase : ContextMenuActionBase
    {
        protected readonly IUIDispatcherService dispatcherService;

        protected readonly Folder parentFolder;

        protected RequestActionBase(IPermissionService permissionService, IReportingService reportingService, IUIDispatcherService dispatcherService, Folder parentFolder)
            : base(permissionService, reportingService)
        {
            this.dispatcherService = dispatcherService;
            this.parentFolder = parentFolder;
        }

        public override async Task Execute()
        {
            if (!await this.CanExecute())
            {
                return;
            }

            // StartRequest is awaited, so its exceptions reach the caller of Execute.
            await this.StartRequest();
        }

        protected override Task<bool> CanExecute()
        {
            if (this.parentFolder == null)
            {
                return Task.FromResult(false);
            }

            return Task.FromResult(true);
        }

        protected abstract Task StartRequest();
    }
}
