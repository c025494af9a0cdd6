/*
 * Tests the Explorer item commands against a disposable ItemCommandsDrive. Each test runs named
 * commands on mount-point paths with Run, then checks one or more of: the item the store holds,
 * the allowed-action flags for a path, drive.Errors, or messages caught on Messenger.Default.
 * Tests that need the menu to offer actions sign in through a SharingHelper and sign out again in
 * a finally block. Every Messenger registration and registered listener is also undone there,
 * because Messenger.Default is static and shared by every test in the process. Asynchronous
 * outcomes are polled with ItemCommandsDrive.WaitFor instead of being awaited.
 */
using System.Collections.Generic;
using System.Linq;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Windows.Cbfs.Conflict;
using MeldaRix.Client.Windows.Cbfs.Local;
using MeldaRix.Client.Windows.Cbfs.Local.ScopedUpdates;
using MeldaRix.Client.Windows.Cbfs.RemoteAction.Actions;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Models.Types;
using MeldaRix.Client.Windows.Ui.ContextMenu;
using MeldaRix.Client.Windows.Ui.Enums;
using MeldaRix.Client.Windows.Ui.Messages;
using MeldaRix.Client.Services;
using MeldaRix.Client.SQLite.Services;
using MeldaRix.Client.ViewModels.Messages;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MeldaRix.Client.Windows.Ui.Tests
{
    /// <summary>The Explorer item commands (C4), workflows (C12), notes, details and help (C16) and the tray menu (C20).</summary>
    public class ItemCommandsTests
    {
        /// <summary>
        /// The reply a completed command returns. Run's output is compared with it verbatim, so
        /// even commands on unknown paths answer with it and report their failure only through
        /// drive.Errors.
        /// </summary>
        private const string Success = "{\"response\":{\"SfResult\":0,\"SfResult_txt\":\"SfSuccess\"}}";

        [Fact]
        public void FavoriteCommandsMarkAndUnmarkTheServerItemOnce()
        {
            using var drive = new ItemCommandsDrive();
            MountPointPath file = drive.PathOf(drive.Folder.Name, "a.txt");

            Assert.Equal(Success, drive.Run("AddFavorite", file));
            // drive.File is the item the store holds for a.txt, so a non-null Favorite shows the
            // command reached the store's item and not only the local view.
            Assert.NotNull(drive.File.Favorite);
            // Adding again is no toggle back.
            drive.Run("AddFavorite", file);
            // A second AddFavorite must keep the mark; if it toggled, Favorite would be null here.
            Assert.NotNull(drive.File.Favorite);
            Assert.Equal(Success, drive.Run("RemoveFavorite", file));
            Assert.Null(drive.File.Favorite);
            // No error means the add, the repeated add and the remove all completed.
            Assert.Empty(drive.Errors);
        }

        [Fact]
        public void CheckInOfAnotherUsersLockOrCommandsOnUnknownFilesChangeNothing()
        {
            using var drive = new ItemCommandsDrive();
            drive.SignIn();
            drive.Store.Account.Preferences.EnableFileLocking = true;
            var other = new User { Id = "other" };
            // The lock belongs to another user, so CheckIn and DiscardCheckOut on a.txt must leave
            // this same User object in place, which the final assertion checks by reference.
            drive.File.LockedBy = other;

            drive.Run("CheckIn", drive.PathOf(drive.Folder.Name, "a.txt"));
            drive.Run("DiscardCheckOut", drive.PathOf(drive.Folder.Name, "a.txt"));
            // Each command on a path with no item still returns Success; the failure shows only as
            // a reported error.
            foreach (string command in new[] { "CheckIn", "CheckOut", "DiscardCheckOut", "AddFavorite", "Download" })
            {
                Assert.Equal(Success, drive.Run(command, drive.PathOf(drive.Folder.Name, "missing.txt")));
            }

            // Errors are reported asynchronously, so the count is polled rather than read once.
            Assert.True(ItemCommandsDrive.WaitFor(() => drive.Errors.Count == 5));
            // Every reported error carries the same generic text, whatever the command.
            Assert.All(drive.Errors, e => Assert.Equal("The action could not be completed.", e));
            Assert.Same(other, drive.File.LockedBy);
        }

        [Fact]
        public void GetBadgeShowsAFileTheDriveHoldsCheckedOut()
        {
            using var drive = new ItemCommandsDrive();
            MountPointPath path = drive.PathOf(drive.Folder.Name, "a.txt");
            var held = (FileSystemFile)drive.ItemAt(path);
            held.LockedBy = drive.Store.CurrentUser;
            // Setting LockedBy is followed by a FileLockInfoUpdate to the local item service, so
            // the badge query sees the lock held by the current user.
            drive.Ioc.GetInstance<ILocalItemService>().Update(new FileLockInfoUpdate(held.LocalId, held));

            // The badge comes back as JSON with an integer "badge" field. Casting it to Badges and
            // naming it checks for CheckedOut without the test depending on the enum's number.
            Assert.Equal("CheckedOut", ((MeldaRix.Client.Windows.Cbfs.Badge.Badges)(int)JObject.Parse(drive.Run("GetBadge", path))["badge"]).ToString());
            // An unknown path yields badge 0 rather than an error reply.
            Assert.Equal(0, (int)JObject.Parse(drive.Run("GetBadge", drive.PathOf(drive.Folder.Name, "missing.txt")))["badge"]);
        }

        [Fact]
        public void SendForSignatureIsOfferedOnlyWithTheAccountsESignatureAndOpensTheDocumentsPage()
        {
            using var drive = new ItemCommandsDrive();
            MountPointPath path = drive.PathOf(drive.Folder.Name, "a.txt");
            // The Explorer menu offers actions to a connected user only.
            var app = new SharingHelper();
            app.SignIn(true);
            // Reads the flags afresh on each call, so the same check shows the change once
            // HasESignature flips.
            bool Offered() => drive.AllowedActions(path).HasFlag(ContextMenuAction.SendForSignature);
            var opened = new List<System.Uri>();
            // The list itself is the registration token, which is what Unregister in finally
            // releases.
            Messenger.Default.Register<OpenInWebMessage>(opened, m => opened.Add(m.Uri));
            try
            {
                Assert.False(Offered());

                // Only the account flag changes between the two checks; the file stays the same.
                drive.Store.HasESignature = true;
                Assert.True(Offered());
                Assert.Equal(Success, drive.Run("SendForSignature", path));

                Assert.True(ItemCommandsDrive.WaitFor(() => opened.Count == 1));
                // The page is built from the store's ApiHost and the id of the file's
                // ESignatureDocument, so the file must carry that document once the command has
                // run.
                Assert.Equal($"https://{drive.Store.ApiHost}/home/esignature/{drive.File.ESignatureDocument.Id}", opened[0].ToString());
                Assert.Empty(drive.Errors);
            }
            finally
            {
                drive.Store.HasESignature = false;
                Messenger.Default.Unregister(opened);
                app.SignIn(false);
            }
        }

        [Fact]
        public void ACheckOutThroughTheExplorersActionShowsItsTrayNotice()
        {
            using var drive = new ItemCommandsDrive();
            // The check-out is run with file locking enabled in the account preferences.
            drive.Store.Account.Preferences.EnableFileLocking = true;
            var app = new SharingHelper();
            app.SignIn(true);
            var listener = drive.Ioc.GetInstance<Services.GlobalMessageListener>();
            // The listener is unregistered in finally so it does not keep reacting to messages in
            // later tests.
            listener.RegisterMessageListeners();
            // The app opens the signed-in user's databases after sign-in; the action records the lock in them.
            var user = drive.Ioc.GetInstance<IIdentityService>().LocalUser;
            // A fresh guid gives this run its own user databases, which finally deletes and
            // uninitializes.
            user.UserDBGuid = System.Guid.NewGuid().ToString("N");
            drive.Ioc.GetInstance<IDatabaseManager>().InitializeUserDatabases(user).Wait();
            var notices = new List<ShowSystemTrayMessage>();
            Messenger.Default.Register<ShowSystemTrayMessage>(notices, notices.Add);
            try
            {
                var file = (FileSystemFile)drive.ItemAt(drive.PathOf(drive.Folder.Name, "a.txt"));
                // The factory is built with the drive's process helper, and the silent check-out
                // action is waited on synchronously, so the assertions below see its result.
                drive.Build<ContextMenu.Factory.ContextMenuActionFactory>(drive.ProcessHelper).GetSilentCheckOut(file).Execute().GetAwaiter().GetResult();

                Assert.Same(drive.Store.CurrentUser, drive.File.LockedBy);
                // Sequence equality demands exactly one notice, the check-out title; any further
                // notice fails it.
                Assert.Equal(new[] { Resources.AppResources.Notification_CheckOut_Title }, notices.Select(n => n.Title));
                Assert.Empty(drive.Errors);
                // View details names who checked the file out.
                var details = drive.Ioc.GetInstance<ViewModels.ISfWindowsItemViewModelFactory>().GetInstance(file);
                details.LoadCheckedOutStatusAsync().GetAwaiter().GetResult();
                // The expected status is the resource format filled with the current user's first
                // name.
                Assert.Equal(string.Format(Resources.AppResources.ViewDetails_Status_ByUser, drive.Store.CurrentUser.FirstName), details.CheckedOutStatus);
            }
            finally
            {
                Messenger.Default.Unregister(notices);
                Messenger.Default.Unregister(listener);
                var databases = drive.Ioc.GetInstance<Cbfs.Database.ISFWindowsDatabaseManager>();
                databases.DeleteDatabases().Wait();
                databases.UninitializeCurrentUserDatabases().Wait();
                app.SignIn(false);
            }
        }

        [Fact]
        public void AConflictOnTheFourthFileOfAFolderOffersResolveOnThatFileAndNotOnTheFirst()
        {
            using var drive = new ItemCommandsDrive();
            string[] names = { "a.txt", "b.txt", "c.txt", "d.txt" };
            foreach (string name in names.Skip(1))
            {
                // b, c and d share a.txt's Info, so the four files differ only in name and
                // position in the folder.
                drive.Store.Add(new File { Name = name, FileName = name, FileSizeBytes = 1, Info = drive.File.Info }, drive.Folder);
            }

            var app = new SharingHelper();
            app.SignIn(true);
            bool Resolve(string name) => drive.AllowedActions(drive.PathOf(drive.Folder.Name, name)).HasFlag(ContextMenuAction.Resolve);
            var conflicts = (ConflictDetectionService)drive.Ioc.GetInstance<IConflictDetectionService>();
            // None of the four files offers Resolve before a conflict is registered.
            Assert.DoesNotContain(names, Resolve);
            var upload = new UploadFile(drive.PathOf(drive.Folder.Name, "d.txt").Value);
            // The conflict is keyed by the upload's id and refers to d.txt by its path value;
            // Resolve must then appear for d.txt and not for a.txt, the first file.
            conflicts.AddConflict(upload.Id, upload);
            try
            {
                Assert.True(Resolve("d.txt"));
                Assert.False(Resolve("a.txt"));
            }
            finally
            {
                // Removes the conflict from the service so it cannot affect other tests.
                conflicts.RemoveConflict(upload.Id);
                app.SignIn(false);
            }
        }

        [Fact]
        public void OpenOriginalLocationSelectsTheFileOutsideFavorites()
        {
            using var drive = new ItemCommandsDrive();
            // The result is not checked here; the favorite test above covers it.
            drive.Run("AddFavorite", drive.PathOf(drive.Folder.Name, "a.txt"));

            // The command runs on the entry under Favorites, but the selection must be the file in
            // its own folder.
            Assert.Equal(Success, drive.Run("OpenOriginalLocation", drive.PathOf("Favorites", "a.txt")));

            Assert.True(ItemCommandsDrive.WaitFor(() => drive.ProcessHelper.Selected.Count == 1));
            // The process helper records selected paths; backslashes become '/' so the path
            // compares with the mount path's value.
            Assert.Equal(drive.PathOf(drive.Folder.Name, "a.txt").Value, drive.ProcessHelper.Selected.Single().Replace('\\', '/'));
        }

        [Fact]
        public void AFavoriteIsListedInTheDrivesFavoritesFolderWhereItsMenuOffersRemoveAndTheOriginalLocation()
        {
            using var drive = new ItemCommandsDrive();
            var app = new SharingHelper();
            app.SignIn(true);
            drive.Run("AddFavorite", drive.PathOf(drive.Folder.Name, "a.txt"));
            try
            {
                // Listing the Favorites internal path through the item service must include the
                // favorite among its children.
                var listed = drive.Ioc.GetInstance<IItemService>().TryGetChildren(new InternalPath("Favorites")).GetAwaiter().GetResult().Children;
                Assert.Contains(listed, i => i.FileName.ToString() == "a.txt");
                // The toggle's refresh of the folder by its id writes it to the drive.
                Assert.True(ItemCommandsDrive.WaitFor(() => System.IO.Directory.Exists(drive.PathOf("Favorites").Value)));
                ContextMenuAction actions = drive.AllowedActions(drive.PathOf("Favorites", "a.txt"));
                // actions.ToString() is the failure message, showing which flags were set.
                Assert.True(actions.HasFlag(ContextMenuAction.RemoveFavorite) && actions.HasFlag(ContextMenuAction.OpenOriginalLocation), actions.ToString());
            }
            finally
            {
                // Removing the favorite in finally keeps the mark from outliving the test.
                drive.Run("RemoveFavorite", drive.PathOf(drive.Folder.Name, "a.txt"));
                app.SignIn(false);
            }
        }

        [Fact]
        public void AFolderIsOfferedSyncAtStartThenUnsyncAndUnsyncingItLeavesNoSyncRootBelowIt()
        {
            using var drive = new ItemCommandsDrive();
            // Sub lets the test sync a folder below the parent first, leaving a sync root under
            // it.
            drive.Store.Add(new Folder { Name = "Sub", FileName = "Sub", Children = new List<Item>(), Info = drive.File.Info }, drive.Folder);
            var app = new SharingHelper();
            app.SignIn(true);
            MountPointPath folder = drive.PathOf(drive.Folder.Name);
            try
            {
                Assert.True(drive.AllowedActions(folder).HasFlag(ContextMenuAction.Sync));
                drive.Run("Sync", drive.PathOf(drive.Folder.Name, "Sub"));
                drive.Run("Sync", folder);
                // After Sync the parent is offered Unsync in place of Sync.
                Assert.True(drive.AllowedActions(folder).HasFlag(ContextMenuAction.Unsync));
                drive.Run("Unsync", folder);

                // IsDescendantOfExclusive leaves out the folder's own root, so only roots below
                // it, such as Sub's, can match; unsyncing the parent must have removed them.
                var below = drive.Ioc.GetInstance<Cbfs.Sync.ISyncService>().SyncRoots.Where(r => r.Path.IsDescendantOfExclusive(new InternalPath(drive.Folder.Name)));
                Assert.Empty(below);
            }
            finally
            {
                app.SignIn(false);
            }
        }

        [Fact]
        public void AFileOfTheDrivePickedForAnUploadIntoAnotherOfItsFoldersIsCopiedThereOnTheServerWithTheCopyNotices()
        {
            using var drive = new ItemCommandsDrive();
            // Store.Add returns the added item, which is kept so its children can be checked after
            // the upload.
            var target = (Folder)drive.Store.Add(new Folder { Name = "Target", FileName = "Target", Children = new List<Item>(), Info = drive.File.Info }, drive.Folder);
            // The file as Windows' picker writes it: under Mono a path that starts with '/' reads as an internal path to TransferAction.
            drive.Files = new DriveTests.Picker(drive.PathOf(drive.Folder.Name, "a.txt").Value.Replace('/', '\\'));
            var app = new SharingHelper();
            app.SignIn(true);
            var listener = drive.Ioc.GetInstance<Services.GlobalMessageListener>();
            listener.RegisterMessageListeners();
            var notices = new List<ShowSystemTrayMessage>();
            Messenger.Default.Register<ShowSystemTrayMessage>(notices, notices.Add);
            try
            {
                // The two-notice count is passed as the condition for Run, since both copy notices
                // arrive asynchronously.
                Assert.Equal(Success, drive.Run("Upload", () => notices.Count == 2, drive.PathOf(drive.Folder.Name, "Target")));

                // The copy-start and copy-complete notices, in that order, show the picked file
                // was copied on the server.
                Assert.Equal(new[] { Resources.AppResources.Notification_CopyOnSF_Title, Resources.AppResources.Notification_CopyOnSFComplete_Title }, notices.Select(n => n.Title));
                // The copy appears among the target folder's children in the store.
                Assert.Contains(target.Children, c => c.FileName == "a.txt");
            }
            finally
            {
                Messenger.Default.Unregister(notices);
                Messenger.Default.Unregister(listener);
                app.SignIn(false);
            }
        }

        [Fact]
        public void ConnectorSignInIsOfferedOnAConnectorFolderWhereItsSignInStartsAndNotOnItsGroup()
        {
            using var drive = new ItemCommandsDrive();
            // Adds a folder with an optional id under a parent and returns it, so nested calls
            // build Connectors/Group/Share.
            Folder Add(string id, string name, Folder parent) => (Folder)drive.Store.Add(new Folder { Id = id, Name = name, FileName = name, Children = new List<Item>(), Info = drive.File.Info }, parent);
            Folder group = Add(null, "Group", Add("connectors", "Connectors", drive.Folder));
            // Share is the only folder given a url; the test expects the sign-in offer on Share
            // and not on Group.
            Add(null, "Share", group).url = new System.Uri("https://files.example/cifs/Items(share)");
            var app = new SharingHelper();
            app.SignIn(true);
            var sent = new List<Cbfs.Messages.ConnectorAuthMessage>();
            Messenger.Default.Register<Cbfs.Messages.ConnectorAuthMessage>(sent, sent.Add);
            try
            {
                Assert.False(drive.AllowedActions(drive.PathOf(drive.Folder.Name, "Connectors", "Group")).HasFlag(ContextMenuAction.ConnectorSignIn));
                MountPointPath share = drive.PathOf(drive.Folder.Name, "Connectors", "Group", "Share");
                Assert.True(drive.AllowedActions(share).HasFlag(ContextMenuAction.ConnectorSignIn));
                drive.Run("ConnectorSignIn", share);
                // Running the command sends one ConnectorAuthMessage, which is awaited by polling.
                Assert.True(ItemCommandsDrive.WaitFor(() => sent.Count == 1));
            }
            finally
            {
                Messenger.Default.Unregister(sent);
                app.SignIn(false);
            }
        }
    }
}
