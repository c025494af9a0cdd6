/*
 * Exercises sharing through the item share service and the share window view models, using
 * services, a root folder and new items from a SharingHelper and checking results against its
 * client's store. xUnit builds a new class instance for each test, so every test starts with its
 * own helper. Link tests create or update a share, then reload the link options view model from
 * that share to check what it reads back. File Box tests go through WithFilesPickedForTheBox,
 * which writes temp files and grants a role, then undoes both in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Actions;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Enums;
using MeldaRix.Client.Services;
using MeldaRix.Client.Services.Capabilities;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Cbfs.Transfer.Services;
using MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified;
using MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified.SubControl;
using MeldaRix.Client.Windows.Ui.Services.Share;
using MeldaRix.Client.Windows.Ui.Enums;
using Xunit;
using File = MeldaRix.Api.Client.Models.File;

namespace MeldaRix.Client.Windows.Ui.Tests
{
    public class SharingTests
    {
        private readonly SharingHelper app = new SharingHelper();

        /// <summary>
        /// Resolved from the helper on every access rather than cached in a field.
        /// </summary>
        private IItemShareService Shares => app.Get<IItemShareService>();

        /// <summary>The link options window's view model, loaded as a link's "Link options" loads it with the options read from the link.</summary>
        internal static async Task<ShareLinkOptionsOverlayViewModel> LinkOptionsAsync(SharingHelper app, Share share, List<Item> items, bool persistent)
        {
            var shares = app.Get<IItemShareService>();
            var window = new ShareLinkOptionsWindowViewModel(app.Get<IAppService>(), app.Get<IMessenger>(), app.Get<IUIDispatcherService>(), app.Get<IIdentityService>(), shares, _ => false);
            // The options come from the share itself through GetOptionsFromShare, so the view
            // model shows what was stored rather than the current defaults.
            window.ShareLinkOptionsOverlayViewModel.Load(app.Root, items, SendType.SendFile, ShareActionType.Link, UIAction.Edit, await shares.GetOptionsFromShare(share), persistent, share);
            return window.ShareLinkOptionsOverlayViewModel;
        }

        [Fact]
        public async Task ShareLinkIsCreatedForAFile()
        {
            var file = app.Add<File>("report.docx");
            var items = new List<Item> { file };
            var options = await Shares.GetCurrentOptions(ShareActionType.Link);
            var (share, result) = await Shares.CreateShare(app.Root, items, options, SendType.SendFile);

            Assert.True(result.IsSuccess, result.ToString());
            // Assert.Same checks that the store holds the very object that CreateShare returned,
            // not just an equal one.
            Assert.Same(share, app.Client.Store.GetShare(share.url));
            // The share refers to the file by its StreamID, which is what lets the lookups below
            // find it by stream id.
            Assert.Equal(new[] { file.StreamID }, share.Items.Select(i => i.Id));

            // Share on the file again: the window looks its links up and reads their options (its link controls hold WPF windows, so they are not built here).
            var (found, _) = await Shares.GetSharesForItemByStreamId(file, false);
            var link = Assert.Single(found);
            Assert.Equal(share.Id, link.Id);
            var linkOptions = (await LinkOptionsAsync(app, link, items, true)).ShareOptionsViewModel;
            Assert.Equal(app.Client.Store.Account.Preferences.SharePreferences.DefaultShareLinkAccessLevel, linkOptions.SelectedAccessLevel);
            // Assert.Equal compares these lists element by element, so both the four levels and
            // their order must match.
            Assert.Equal(new List<ShareAccessLevel> { ShareAccessLevel.Anonymous, ShareAccessLevel.RequireUserInfo, ShareAccessLevel.RequireLoginEmployeesAndClients, ShareAccessLevel.RequireLoginEmployeesOnly }, linkOptions.AccessLevels);

            // A new version of the file (an upload of the same name) finds the link too, as it links to the latest version.
            var next = await app.Client.GetFileUploader(new MeldaRix.Api.Client.Transfers.UploadSpecificationRequest { Parent = app.Root.url, FileName = "report.docx" }, new MemoryStream(new byte[1])).UploadAsync();
            // The uploaded item is a different object from file, so a match here shows that the
            // lookup goes by stream id.
            Assert.Equal(share.Id, Assert.Single((await Shares.GetSharesForItemByStreamId(next, false)).Item1).Id);
        }

        [Fact]
        public async Task ALinksAccessRightChangedToViewOnlyWithNotifyOnIsStoredAndReadBackByItsOptions()
        {
            var items = new List<Item> { app.Add<File>("terms.pdf") };
            var (share, _) = await Shares.CreateShare(app.Root, items, await Shares.GetCurrentOptions(ShareActionType.Link), SendType.SendFile, false);

            // A link made as the bundle link control makes it; its "Link options": view only, notify me, Save; the link is then updated with the options saved.
            var linkOptions = await LinkOptionsAsync(app, share, items, false);
            // Single throws unless exactly one displayed access right is view only.
            linkOptions.ShareOptionsViewModel.SelectedAccessRight = linkOptions.ShareOptionsViewModel.DisplayAccessRights.Single(r => r.IsViewOnly == true);
            linkOptions.ShareOptionsViewModel.NotifyMe = true;
            ShareOptions saved = null;
            // The saved options reach the test only through this event, so it is subscribed before
            // Save runs; without it, saved would stay null and UpdateShare would get no options.
            linkOptions.CloseRequestRaised += (_, e) => saved = e.UpdatedOptions;
            await linkOptions.SaveCommand.ExecuteAsync();
            var (updated, result) = await Shares.UpdateShare(share, app.Root, items, saved, SendType.SendFile);

            Assert.True(result.IsSuccess, result.ToString());
            var stored = app.Client.Store.GetShare(share.url);
            // The view-only choice is stored as ViewOnline, and "notify me" is stored as
            // NotifyOnDownload.
            Assert.Equal(ShareAccessRightType.ViewOnline, stored.ShareAccessRight.AccessRightType.Enum);
            Assert.True(stored.Settings.NotifyOnDownload);
            // Reloading from the updated share shows that the stored settings come back through
            // GetOptionsFromShare.
            var next = (await LinkOptionsAsync(app, updated, items, false)).ShareOptionsViewModel;
            Assert.Equal(ShareAccessRightType.ViewOnline, next.SelectedAccessRight.AccessRightType.Enum);
            Assert.True(next.NotifyMe);
        }

        [Fact]
        public async Task SeveralItemsAreSharedAsOneBundleLink()
        {
            var items = new List<Item> { app.Add<File>("a.txt"), app.Add<Folder>("b") };
            Assert.True(Shares.ShouldShareAsBundle(items));
            Assert.False(Shares.ShouldShareAsBundle(new List<Item> { items[0] }));
            // An empty list is rejected with an exception rather than answered true or false.
            Assert.Throws<InvalidOperationException>(() => Shares.ShouldShareAsBundle(new List<Item>()));

            var (share, result) = await Shares.CreateShare(app.Root, items, await Shares.GetCurrentOptions(ShareActionType.Link), SendType.SendFile);
            Assert.True(result.IsSuccess, result.ToString());
            // Both items, the file and the folder, end up in the one stored share.
            Assert.Equal(2, app.Client.Store.GetShare(share.url).Items.Count());
        }

        [Fact]
        public async Task ShareServiceReportsTheApisRefusal()
        {
            // The URL is built from an id that no share in the store has, so the API refuses both
            // calls below.
            var missing = new Share { Id = "gone", url = app.Client.Store.UriFor("Shares", "gone") };
            var expired = await Shares.ExpireShare(missing);
            // A failed expiry comes back as DeleteFailed in the result instead of being thrown.
            Assert.Equal(ShareErrorType.DeleteFailed, expired.ErrorType);

            var options = await Shares.GetCurrentOptions(ShareActionType.Link);
            var (share, updated) = await Shares.UpdateShare(missing, app.Root, new List<Item> { app.Add<File>("c.txt") }, options, SendType.SendFile);
            Assert.Null(share);
            // A failed update returns a null share together with the error type Unknown.
            Assert.Equal(ShareErrorType.Unknown, updated.ErrorType);
        }

        [Fact]
        public async Task AFileUploadedIntoTheFileBoxIsListedInIt()
        {
            await WithFilesPickedForTheBox(new[] { "box" }, async (list, locals) =>
            {
                await list.AddMoreItemsActions.UploadAsync();

                var box = (Folder)await app.Client.ExecuteAsync(app.Client.Items.Get(list.GetBox().url));
                // Only the file name is compared, since the local file sits in the temp folder and
                // the box child keeps just its name.
                Assert.Contains(box.Children, c => c.FileName == Path.GetFileName(locals[0]));
            });
        }

        [Fact]
        public async Task ClearingTheUploadListWhileItsFilesUploadTakesThemAllOff()
        {
            await WithFilesPickedForTheBox(new[] { "a", "b" }, (list, _) =>
            {
                // The upload window lists the picked files and starts their upload; "Clear all" while they upload.
                var window = new UploadItemsControlViewModel(app.Get<IAppService>(), app.Get<IMessenger>(), app.Get<IUIDispatcherService>(), app.Get<IIdentityService>());
                window.LoadFileList(list.AddMoreItemsActions);
                window.ClearAllItemsCommand.Execute();

                // The test fails if WaitFor returns false, which means the list did not empty and
                // Continue did not become executable.
                Assert.True(ItemCommandsDrive.WaitFor(() => window.SelectedItemCount == 0 && window.ContinueCommand.CanExecute()));
                // The step has no awaits, so it hands back a completed task.
                return Task.CompletedTask;
            });
        }

        /// <summary>
        /// New local files picked in a file's share window, as its file list takes them for the
        /// File Box when the user may use it; the files and the role are taken away afterwards.
        /// </summary>
        private async Task WithFilesPickedForTheBox(string[] names, Func<FileListViewModel, string[], Task> step)
        {
            // The role is added to the current user object itself, so it is taken off again in the
            // finally block to keep it from leaking into later code.
            var me = app.Client.Store.CurrentUser;
            // The "N" format gives 32 hex digits without hyphens, so "a" becomes a name like
            // "a-<32 hex digits>.txt" in the temp folder, unique for each run.
            var locals = names.Select(n => Path.Combine(Path.GetTempPath(), n + "-" + Guid.NewGuid().ToString("N") + ".txt")).ToArray();
            foreach (var local in locals)
            {
                System.IO.File.WriteAllText(local, "for the box");
            }
            // The role has to be in place before the list processes the picked files, since the
            // list takes them for the File Box only when the user may use it.
            me.Roles.Add(UserRole.CanUseFileBox);
            try
            {
                var list = new FileListViewModel(app.Get<IAppService>(), app.Get<IMessenger>(), app.Get<IUIDispatcherService>(), app.Get<IIdentityService>(), app.Get<ITransferQueue>(),
                    app.Get<IInternalActionService>(), app.Get<ICapabilityService>(), app.Get<IActionService>(), app.Get<ILogger>(), _ => { });
                list.LoadFileList(new List<Item> { app.Add<File>("brief.docx") }, true);
                // The picked files must be accepted before the step runs against the list.
                Assert.True(await list.ProcessUserSelectedFiles(locals));

                // The step runs inside the try, so a failed assertion still removes the role and
                // deletes the local files.
                await step(list, locals);
            }
            finally
            {
                me.Roles.Remove(UserRole.CanUseFileBox);
                foreach (var local in locals)
                {
                    System.IO.File.Delete(local);
                }
            }
        }

        [Fact]
        public async Task RequestLinkIsCreatedForAFolder()
        {
            var folder = app.Add<Folder>("Uploads");
            // Request links take their options from GetCurrentOptionsForRequest, not from
            // GetCurrentOptions.
            var options = await Shares.GetCurrentOptionsForRequest(ShareActionType.Link);
            var (share, result) = await Shares.CreateRequest(folder, options, SendType.RequestItems);

            Assert.True(result.IsSuccess, result.ToString());
            var stored = app.Client.Store.GetShare(share.url);
            Assert.Equal(ShareType.Request, stored.ShareType.Enum);
            // The stored request has the folder as its parent, which shows it was created in the
            // folder the test passed in.
            Assert.Equal(folder.Id, stored.Parent.Id);
        }

        [Fact]
        public async Task RequestUpdateOfAMissingRequestFails()
        {
            var missing = new Share { Id = "gone", url = app.Client.Store.UriFor("Shares", "gone") };
            var (share, result) = await Shares.UpdateRequest(missing, app.Add<Folder>("In"), await Shares.GetCurrentOptionsForRequest(ShareActionType.Link), SendType.RequestItems);
            Assert.Null(share);
            // An update of a missing request returns a null share and a failed result, the same
            // way UpdateShare does for links.
            Assert.False(result.IsSuccess);
        }
    }
}
