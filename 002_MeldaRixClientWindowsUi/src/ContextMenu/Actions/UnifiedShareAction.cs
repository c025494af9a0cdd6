/*
 * Opens a share window for selected items, choosing between single-item and bundle flows and then
 * by the link and email share permissions. CanExecute adds a share permission check after the base
 * checks. StartShare builds the window action, which also sends an analytics event, and passes it
 * to the dispatcher service. Each window is created new or, when one already exists, reloaded with
 * the current folder and items.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;

using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Enums;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Cbfs.Permissions;
using MeldaRix.Client.Windows.Ui.Messages;
using MeldaRix.Client.Windows.Ui.Services.Share;
using MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified;
using MeldaRix.Client.Windows.Ui.Windows;
using MeldaRix.Client.Windows.Ui.Windows.Share.Unified;

namespace MeldaRix.Client.Windows.Ui.ContextMenu.Actions
{
    public class UnifiedShareAction : ShareActionBase
    {
        /// <summary>
        /// Passed into the analytics event so shares started from the dashboard can be told apart
        /// from others.
        /// </summary>
        private readonly bool fromDashboard;
        private readonly IItemShareService itemShareService;

        public UnifiedShareAction(
            IPermissionService permissionService,
            IReportingService reportingService,
            IAppService appService,
            IIdentityService identityService,
            IUIDispatcherService dispatcherService,
            Folder parentFolder,
            ImmutableArray<Item> itemsToShare,
            bool fromDashboard,
            IItemShareService itemShareService) : base(permissionService,  reportingService,  appService,  identityService, dispatcherService, parentFolder, itemsToShare)
        {
            this.fromDashboard = fromDashboard;
            this.itemShareService = itemShareService;
        }

        protected override async Task<bool> CanExecute()
        {
            if (!await base.CanExecute())
            {
                return false;
            }

            // Evaluated only after the base checks pass.
            return await this.permissionService.CanShareAsync(this.itemsToShare, this.parentFolder);
        }

        protected override async Task StartShare()
        {
            // An empty selection opens no window.
            if (!itemsToShare.Any())
            {
                return;
            }

            var action = await GetWindowAction();
            dispatcherService.CheckBeginInvokeOnUI(action);
        }

        private async Task<Action> GetWindowAction()
        {
            var canShareLink = await permissionService.CanShareLinkAsync(itemsToShare, parentFolder);
            var canShareEmail = await permissionService.CanShareEmailAsync(itemsToShare, parentFolder);

            if (!canShareLink && !canShareEmail)
            {
                // Both permissions false is treated as a broken precondition, not as a silent
                // no-op.
                throw new InvalidOperationException("Can't share items if CanShareLinkAsync and CanShareEmailAsync both are false");
            }

            // The share service decides whether the selection is a bundle; the bundle and
            // single-item paths pick their windows differently.
            return itemShareService.ShouldShareAsBundle(itemsToShare)
                ? GetBundleWindowAction(canShareLink, canShareEmail)
                : GetSingleItemWindowAction(canShareLink, canShareEmail);
        }

        private Action GetSingleItemWindowAction(bool canShareLink, bool canShareEmail)
        {
            // The analytics event is sent when the action is built, before the dispatcher shows
            // any window.
            AnalyticsService.SendTrackEvent(AnalyticsService.Events.ContextMenu.Share(MeldaRixType.Single, fromDashboard));

            // Link takes priority. The link window also receives canShareEmail, so it can offer
            // email when that is allowed; email-only permission opens the email window.
            if (canShareLink)
            {
                return () =>
                    WindowManager.Show<ShareLinkWindow>(
                        (existing) =>
                        {
                            return existing == null
                                ? new ShareLinkWindow(SendType.SendFile, ShareActionType.Link, parentFolder, itemsToShare, canShareEmail)
                                : existing.Reload(SendType.SendFile, ShareActionType.Link, parentFolder, itemsToShare,
                                    canShareEmail);
                        });
            }
            else
            {
                return () => WindowManager.Show<ShareEmailWindow>(this.CreateOrUpdateEmailFactory);
            }
        }

        private Action GetBundleWindowAction(bool canShareLink, bool canShareEmail)
        {
            // Both permissions open the full bundle window, email alone opens the email window,
            // and link alone falls through to the get-link window.
            AnalyticsService.SendTrackEvent(AnalyticsService.Events.ContextMenu.Share(MeldaRixType.Bundle, fromDashboard));
            if (canShareLink && canShareEmail)
            {
                return () => WindowManager.Show<ShareBundleWindow>(
                    (existing) => existing == null
                        ? new ShareBundleWindow(SendType.SendFile, parentFolder, itemsToShare)
                        : existing.Reload(SendType.SendFile, parentFolder, itemsToShare));
            }
            else if (canShareEmail)
            {
                return () => WindowManager.Show<ShareEmailWindow>(this.CreateOrUpdateEmailFactory);
            }
            else // show getlink window
            {
                return () => WindowManager.Show<ShareBundleGetLinkWindow>(
                    (existing) => existing == null
                        ? new ShareBundleGetLinkWindow(SendType.SendFile, parentFolder, itemsToShare)
                        : existing.Reload(SendType.SendFile, parentFolder, itemsToShare));
            }
        }
        /// <summary>
        /// Shared by both flows, so email-only sharing uses the same window whether or not the
        /// selection is a bundle.
        /// </summary>
        private ShareEmailWindow CreateOrUpdateEmailFactory(ShareEmailWindow existing)
        {
            return existing == null
                ? new ShareEmailWindow(SendType.SendFile, parentFolder, itemsToShare)
                : existing.Reload(SendType.SendFile, parentFolder, itemsToShare);
        }
    }
}
