/*
 * Base for context-menu share actions over a set of items in a parent folder. Execute requires a
 * parent folder and at least one item. If any item is a checked-out file, it builds a warning and
 * asks the user on the UI thread before calling the subclass's StartShare; otherwise it shares
 * directly. For one file, lock wording (with the expiry date and time, and the owner's full name
 * fetched through the client when someone else holds the lock) takes precedence over check-out
 * wording. Several items get one generic message.
 */
namespace MeldaRix.Client.Windows.Ui.ContextMenu.Actions
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Immutable;
    using System.Linq;
    using System.Threading.Tasks;

    using MeldaRix.Api.Client;
    using MeldaRix.Api.Client.Models;
    using MeldaRix.Client.Core;
    using MeldaRix.Client.Core.Extensions;
    using MeldaRix.Client.Core.Services;
    using MeldaRix.Client.Core.Services.Analytics;
    using MeldaRix.Client.Services;
    using MeldaRix.Client.Windows.Cbfs.Permissions;
    using MeldaRix.Client.Windows.Models.Extensions;
    using MeldaRix.Client.Windows.Ui.Extensions;
    using MeldaRix.Client.Windows.Ui.Resources;
    using MeldaRix.Client.Windows.Ui.Windows;

    public abstract class ShareActionBase : ContextMenuActionBase
    {
        private readonly IAppService appService;

        private readonly IIdentityService identityService;

        protected readonly IUIDispatcherService dispatcherService;

        protected readonly Folder parentFolder;

        protected readonly List<Item> itemsToShare;

        protected IAnalyticsService AnalyticsService => this.appService.AnalyticsService;

        protected ShareActionBase(IPermissionService permissionService, IReportingService reportingService, IAppService appService, IIdentityService identityService, IUIDispatcherService dispatcherService, Folder parentFolder, ImmutableArray<Item> itemsToShare)
            : base(permissionService, reportingService)
        {
            this.appService = appService;
            this.identityService = identityService;
            this.dispatcherService = dispatcherService;
            this.parentFolder = parentFolder;
            this.itemsToShare = itemsToShare.ToList();
        }

        protected virtual async Task ShowConfirmationWindow()
        {
            var wording = await GetConfirmationMessageWording(this.itemsToShare);

            var message = wording;
            // The window runs from the UI dispatcher and StartShare's task is handed to Forget
            // rather than awaited, so the user's choice and any share error never come back to
            // Execute.
            this.dispatcherService.CheckBeginInvokeOnUI(
                async () =>
                {
                    var window = new ShareActionConfirmationWindow(message);

                    if (await window.GetUserConfirmation())
                    {
                        StartShare().Forget();
                    }
                });
        }

        public override async Task Execute()
        {
            if (!await this.CanExecute())
            {
                return;
            }

            // A single checked-out file among the items is enough to require confirmation.
            if (this.itemsToShare.Any(v => (v as File).IsCheckedOut()))
            {
                await ShowConfirmationWindow();
            }
            else
            {
                await this.StartShare();
            }
        }

        protected override Task<bool> CanExecute()
        {
            if (this.parentFolder == null || this.itemsToShare.IsNullOrEmpty())
            {
                return Task.FromResult(false);
            }

            return Task.FromResult(true);
        }

        protected async Task<string> GetConfirmationMessageWording(List<Item> items)
        {
            string message = null;

            // With more than one item, the message names only the action and no file, even if just
            // one of the items is checked out.
            if (items.Count > 1)
            {
                message = string.Format(AppResources.Confirmation_Action_CheckedOutMultiples, AppResources.Share);
            }
            else
            {
                // Reached from Execute only after some item tested as checked out; with a single
                // item, that item is this one, hence the cast to File.
                var item = (File)items[0];
                message = await this.GetFileLockedMessage(item);
                if (message == null)
                {
                    // Lock wording takes precedence; check-out wording is used only when it is
                    // null, and an empty string is used when neither applies.
                    message = await this.GetFileCheckedOutMessage(item) ?? string.Empty;
                }
            }

            return message;
        }

        private async Task<string> GetFileLockedMessage(File file)
        {
            string message = null;

            // Lock support and whether the current user holds the file are resolved up front, even
            // when the file carries no FileLockInfo.
            var supportsLocking = await this.permissionService.GetSupportsFileLock(file);
            var isFileCheckedOutByCurrentUserResult = this.IsFileCheckedOutByCurrentUser(file);

            if (supportsLocking && file.FileLockInfo != null)
            {
                // Expiry falls back to now plus ExpirationTimeInMinutes, and to now when that is
                // missing too. Example: no date and 30 minutes at 10:00 gives 10:30, which is then
                // split into date and time text.
                var expirationDate = (file.FileLockInfo.ExpirationDate ?? DateTime.Now.AddMinutes(file.FileLockInfo.ExpirationTimeInMinutes ?? 0))
                    .ToLocalTime();
                var expirationDateStr = expirationDate.GetConvertedDateTime("date");
                var expirationTimeStr = expirationDate.GetConvertedDateTime("time");

                // Get appropriate wording
                if (isFileCheckedOutByCurrentUserResult)
                {
                    // Checked out by the current user
                    message = string.Format(AppResources.Confirmation_Action_FileLockedCurrentUser, AppResources.Share,
                        file.FileName, expirationDateStr, expirationTimeStr);
                }
                else
                {
                    // Checked out by someone else
                    var user = await this.appService.MeldaRixClient.Users.Get(file.FileLockInfo.Owner.Id)
                        .Select("FullName")
                        .ExecuteAsync();

                    // The owner's full name comes from a client request that selects only
                    // FullName, so this branch waits on that call before the message is built.
                    message = string.Format(AppResources.Confirmation_Action_FileLockedByOther, AppResources.Share, file.FileName, user.FullName,
                        expirationDateStr, expirationTimeStr);
                }
            }

            return message;
        }

        private async Task<string> GetFileCheckedOutMessage(File file)
        {
            string message = null;

            var supportsCheckOut = await this.permissionService.GetSupportsCheckOut(file);
            var isCheckedOutByCurrentUser = this.IsFileCheckedOutByCurrentUser(file);

            // Check-out wording needs both check-out support and a LockedBy user; otherwise null
            // is returned and the caller falls back to an empty string.
            if (supportsCheckOut && file.LockedBy != null)
            {
                if (isCheckedOutByCurrentUser)
                {
                    message = string.Format(AppResources.Confirmation_Action_CheckedOutCurrentUser, AppResources.Share, file.FileName);
                }
                else
                {
                    message = string.Format(AppResources.Confirmation_Action_CheckedOutByOther, AppResources.Share, file.FileName, file.LockedBy.Username);
                }
            }

            return message;
        }

        private bool IsFileCheckedOutByCurrentUser(File file)
        {
            // A null result from the helper counts as not checked out by the current user.
            return CoreUtils.IsCheckedOutByCurrentUser(file.NotNull("file"), appService.MeldaRixClient, this.identityService.AppUser).GetValueOrDefault();
        }

        protected abstract Task StartShare();
    }
}
