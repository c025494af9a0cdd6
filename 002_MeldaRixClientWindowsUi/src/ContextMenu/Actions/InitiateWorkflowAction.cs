/*
 * Context-menu action that opens the workflow-creation window for a single file. It first asks the
 * permission service whether a workflow can be started on the file within its parent folder. The
 * window work is queued onto the UI dispatcher. If a workflow window is already open, it is shown
 * and its items are replaced with this file; otherwise a new window is created for it.
 */
using MeldaRix.Client.Windows.Cbfs.Permissions;
using MeldaRix.Client.Windows.Ui.Helpers;
using MeldaRix.Client.Windows.Ui.Windows;

namespace MeldaRix.Client.Windows.Ui.ContextMenu.Actions
{
    using System;
    using System.Threading.Tasks;

    using MeldaRix.Api.Client.Models;
    using MeldaRix.Client.Core.Services;

    public class InitiateWorkflowAction : ContextMenuActionBase
    {
        private readonly IUIDispatcherService dispatcherService;
        private readonly File file;

        public InitiateWorkflowAction(IPermissionService permissionService, IReportingService reportingService, IUIDispatcherService dispatcherService, File file)
            : base(permissionService, reportingService)
        {
            this.dispatcherService = dispatcherService;
            this.file = file;
        }

        protected override Task<bool> CanExecute()
        {
            // The file's parent is cast directly to Folder, so the permission check is always made
            // against the file's containing folder.
            return this.permissionService.CanInitiateWorkflow(this.file, (Folder)this.file.Parent);
        }

        public override async Task Execute()
        {
            if (!await this.CanExecute())
            {
                return;
            }

            this.dispatcherService.CheckBeginInvokeOnUI(
                async () =>
                {
                    this.reportingService.LeaveBreadcrumb(SfWindowsItemBreadcrumb.WorkflowStart.Breadcrumb);
                    var existing = WindowManager.GetExisting<CreateWorkflowWindow>();

                    if (existing != null)
                    {
                        existing.Show();

                        // Reusing the open window keeps a single workflow window, and its earlier
                        // items give way to this file rather than being added to.
                        await ((CreateWorkflowWindow)existing).ReplaceExistingItems(new[] { this.file });
                    }
                    else
                    {
                        WindowManager.Show(() => new CreateWorkflowWindow(new[] { this.file }), false);
                    }
                });
        }
    }
}
