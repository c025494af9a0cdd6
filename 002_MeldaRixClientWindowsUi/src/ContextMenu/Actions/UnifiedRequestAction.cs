/*
 * Opens a file-request window for a parent folder, choosing the window from the folder's link and
 * email request permissions. CanExecute adds a request-files permission check to the base checks.
 * StartRequest builds a window action and passes it to the dispatcher service. Each window type
 * has a factory that reloads an existing window or creates a new one.
 */
using System;
using System.Threading.Tasks;

using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Enums;
using MeldaRix.Client.Windows.Cbfs.Permissions;
using MeldaRix.Client.Windows.Ui.Messages;
using MeldaRix.Client.Windows.Ui.Windows;
using MeldaRix.Client.Windows.Ui.Windows.Request.Unified;

namespace MeldaRix.Client.Windows.Ui.ContextMenu.Actions
{
    public class UnifiedRequestAction : RequestActionBase
    {
        public UnifiedRequestAction(IPermissionService permissionService, IReportingService reportingService, IUIDispatcherService dispatcherService, Folder parentFolder) : base(permissionService, reportingService, dispatcherService, parentFolder)
        {
        }

        protected override async Task<bool> CanExecute()
        {
            if (!await base.CanExecute())
            {
                return false;
            }

            // The base checks run first and short-circuit, so this permission query is made only
            // when they pass.
            return await this.permissionService.CanRequestFilesAsync(this.parentFolder);
        }

        protected override async Task StartRequest()
        {
            // Without a parent folder there is nothing to request into, so no window opens.
            if (this.parentFolder == null)
            {
                return;
            }

            var action = await GetWindowAction();
            // The window is opened through the dispatcher service instead of directly, because
            // this method runs after awaits.
            this.dispatcherService.CheckBeginInvokeOnUI(action);
        }

        /// <summary>
        /// Both permissions true gives the landing window, only link gives the link window, and
        /// only email gives the email window. Both false throws, which CanExecute is expected to
        /// have ruled out.
        /// </summary>
        private async Task<Action> GetWindowAction()
        {
            var canRequestLink = await this.permissionService.CanRequestFilesLinkAsync(this.parentFolder);
            var canRequestEmail = await this.permissionService.CanRequestFilesEmailAsync(this.parentFolder);

            if (!canRequestLink && !canRequestEmail)
            {
                throw new InvalidOperationException("Can't request items if CanRequestFilesLinkAsync and CanRequestFilesEmailAsync both are false");
            }
            
            if (canRequestLink && canRequestEmail)
            {
                return () => WindowManager.Show<RequestLandingWindow>(CreateOrUpdateFactory);
            }
            if (canRequestLink)
            {
                return () => WindowManager.Show<RequestLinkWindow>(CreateOrUpdateFactory);
            }

            return () => WindowManager.Show<RequestEmailWindow>(CreateOrUpdateFactory);
        }

        /// <summary>
        /// WindowManager.Show passes an existing window or null. The factory reuses the existing
        /// one by reloading it for this folder, and the overload is chosen by window type.
        /// </summary>
        private RequestLandingWindow CreateOrUpdateFactory(RequestLandingWindow existing)
        {
            return existing == null
                ? new RequestLandingWindow(SendType.RequestItems, parentFolder)
                : existing.Reload(SendType.RequestItems, parentFolder);
        }

        private RequestLinkWindow CreateOrUpdateFactory(RequestLinkWindow existing)
        {
            return existing == null
                ? new RequestLinkWindow(SendType.RequestItems, parentFolder)
                : existing.Reload(SendType.RequestItems, parentFolder);
        }

        private RequestEmailWindow CreateOrUpdateFactory(RequestEmailWindow existing)
        {
            return existing == null
                ? new RequestEmailWindow(SendType.RequestItems, parentFolder)
                : existing.Reload(SendType.RequestItems, parentFolder);
        }
    }
}
