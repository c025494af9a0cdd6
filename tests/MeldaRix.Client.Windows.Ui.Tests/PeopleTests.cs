/*
 * These xUnit tests cover sharing and requesting files by e-mail, folder permissions, adding
 * people to a folder, the address book and file versions. Each test builds its own view models
 * over services from a SharingHelper container, and checks the resulting shares, access controls,
 * notices and items in the in-process server store. Many commands report their end only through
 * messenger messages. Until runs an action and waits up to 5 s for the expected completion message
 * or for ErrorMessages, then unregisters its handlers. Failure cases are set up by removing an
 * item from the store after its view model has loaded, so the later server call finds nothing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Messages;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Core.Services.Connection;
using MeldaRix.Client.Windows.Cbfs.Auth.ObrotroFilesAuth;
using MeldaRix.Client.Enums;
using MeldaRix.Client.Services;
using MeldaRix.Client.Services.Capabilities;
using MeldaRix.Client.Sync.Services;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.ViewModels.Messages;
using MeldaRix.Client.ViewModels.Services;
using MeldaRix.Client.Windows.Cbfs.Local;
using MeldaRix.Client.Windows.Cbfs.Permissions;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Cbfs.Transfer.Services;
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Ui.Extensions;
using MeldaRix.Client.Windows.Ui.Services.Share;
using MeldaRix.Client.Windows.Ui.ViewModels;
using MeldaRix.Client.Windows.Ui.ViewModels.Request.Unified;
using MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified;
using MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified.SubControl;
using Xunit;

namespace MeldaRix.Client.Windows.Ui.Tests
{
    public class PeopleTests
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so each test has its own SharingHelper,
        /// store and messenger.
        /// </summary>
        private readonly SharingHelper app = new SharingHelper();

        private IMessenger Messenger => app.Get<IMessenger>();

        private MeldaRixStore Store => app.Client.Store;

        /// <summary>
        /// The contact view model is built for the given address, with a Contact that carries only
        /// that e-mail.
        /// </summary>
        private ContactViewModel Person(string email) =>
            new ContactViewModel(email, app.Get<IAppService>(), Messenger, app.Get<IUIDispatcherService>(), app.Get<IIdentityService>()) { Contact = new Contact { Email = email } };

        /// <summary>Runs the action and waits for the message it ends with (or for the errors it reports).</summary>
        private async Task<(TMessage Done, List<ErrorMessage> Errors)> Until<TMessage>(Action action)
            where TMessage : class
        {
            // done is completed either by the awaited message or, with null, by the first
            // ErrorMessage. Later calls to TrySetResult are ignored.
            var done = new TaskCompletionSource<TMessage>();
            var errors = new List<ErrorMessage>();
            // Both handlers are registered under one token, so the single Unregister in finally
            // removes both.
            var token = new object();
            Messenger.Register<TMessage>(token, m => done.TrySetResult(m));
            Messenger.Register<ErrorMessage>(token, m => { errors.Add(m); done.TrySetResult(null); });
            try
            {
                action();
                // WhenAny returns after 5 s even if nothing arrived, so a missing message never
                // throws here.
                await Task.WhenAny(done.Task, Task.Delay(5000));
                // On timeout or after an error the message part is null. The caller then relies on
                // the errors list, which may be empty on a timeout.
                return (done.Task.IsCompleted ? done.Task.Result : null, errors);
            }
            finally
            {
                Messenger.Unregister(token);
            }
        }

        /// <summary>Sends the item by email as the share email form does, with the command built over the container's services.</summary>
        private async Task<(SendCompletedEventArgs Result, List<ErrorMessage> Errors)> ShareByEmailAsync(Item item, bool viewOnly = false)
        {
            var shares = app.Get<IItemShareService>();
            // The e-mail share options are loaded, then adjusted for one file sent from the root
            // with SendFile.
            var options = await shares.GetCurrentOptions(ShareActionType.Email, true);
            shares.OverrideShareOptionsIfNeeded(options, app.Root, new List<Item> { item }, SendType.SendFile, ShareActionType.Email, false);
            // The first access right whose view-only flag matches the argument is chosen; First
            // throws if the options offer none.
            options.ShareAccessRight = options.ShareAccessRights.First(r => r.IsViewOnly == viewOnly);
            var command = new SendByShareEmailCommand(app.Get<IAppService>(), Messenger, app.Get<ITransferQueue>());
            SendCompletedEventArgs result = null;
            // The finished event's arguments are kept; the tests read SendFailed and the view-only
            // refusal from them.
            command.SendFinished += (s, e) => result = e;
            var email = new SendEmailInformation { ShareOptions = options, EmailSubject = "Quarterly plan", EmailMessage = "See attached", Contacts = new ObservableCollection<ContactViewModel> { Person("ann@example.com") } };
            Task send = null;
            // The send task is taken inside the action, so it can be awaited once the message or
            // error has arrived.
            var (_, errors) = await Until<SendItemsCompleteMessage>(() => send = command.SendShareAsync(new List<Item> { item }, email, app.Root));
            // Awaiting the send lets any exception from SendShareAsync fail the test here.
            await send;
            return (result, errors);
        }

        [Fact]
        public async Task ShareByEmailSendsTheFileToTheRecipients()
        {
            var file = app.Add<File>("plan.docx");

            var (result, errors) = await ShareByEmailAsync(file, viewOnly: true);

            Assert.Empty(errors);
            Assert.False(result.SendFailed);
            // Exactly one share for the file is expected, of the Send type, with the subject as
            // its title and the one recipient.
            var share = Store.SharesOf(file, false).Single();
            Assert.Equal(ShareType.Send, share.ShareType.Enum);
            Assert.Equal("Quarterly plan", share.Title);
            Assert.Equal(new[] { "ann@example.com" }, share.AccessControlList.Select(a => a.Principal.Email));
            // Get link on the file lists the e-mail share, and its Link options load with the access right it was sent.
            var (found, _) = await app.Get<IItemShareService>().GetSharesForItemByStreamId(file, false);
            Assert.Equal(share.Id, Assert.Single(found).Id);
            var options = (await SharingTests.LinkOptionsAsync(app, found[0], new List<Item> { file }, false)).ShareOptionsViewModel;
            // The link options opened over that share show ViewOnline, the right the file was sent
            // with.
            Assert.Equal(ShareAccessRightType.ViewOnline, options.SelectedAccessRight.AccessRightType.Enum);
        }

        [Fact]
        public async Task ShareByEmailReportsTheApisViewOnlyRefusal()
        {
            // This file differs from the one in the previous test only by its name. A view-only
            // send of it is expected to be refused.
            var file = app.Add<File>("setup.exe");

            var (result, errors) = await ShareByEmailAsync(file, viewOnly: true);

            Assert.Single(errors);
            Assert.True(result.SendFailed);
            Assert.True(result.IsViewOnlyUnsupportedException);
            // A refused send leaves no share on the file.
            Assert.Empty(Store.SharesOf(file, true));
        }

        private async Task<RequestByEmailControlViewModel> RequestEmailFormAsync(Folder folder)
        {
            var window = new RequestEmailWindowViewModel(app.Get<IAppService>(), Messenger, app.Get<IUIDispatcherService>(), app.Get<IIdentityService>(), app.Get<IItemShareService>(),
                app.Get<IContactService>(), app.Get<IViewModelService>(), app.Get<ILocalUserService>(), app.Get<ICapabilityService>());
            // Loading for RequestItems fills the window's request-by-email form for the folder.
            await window.LoadAsync(folder, SendType.RequestItems);
            var form = window.RequestByEmailControlViewModel;
            form.EmailSubject = "Send me the invoices";
            return form;
        }

        [Fact]
        public async Task RequestByEmailAsksTheRecipientsForFiles()
        {
            var folder = app.Add<Folder>("Invoices");
            var form = await RequestEmailFormAsync(folder);
            // With no recipients yet, the request command cannot run.
            Assert.False(form.RequestCommand.CanExecute());
            form.Contacts.Add(Person("bob@example.com"));

            var (done, errors) = await Until<RequestFileCompleteMessage>(() => form.RequestCommand.Execute());

            Assert.NotNull(done);
            Assert.Empty(errors);
            // The request is found as the one share whose parent is the folder, and it must be of
            // the Request type.
            var request = Store.Shares().Single(s => s.Parent?.Id == folder.Id);
            Assert.Equal(ShareType.Request, request.ShareType.Enum);
            Assert.Equal("Send me the invoices", request.Title);
            Assert.Equal(new[] { "bob@example.com" }, request.AccessControlList.Select(a => a.Principal.Email));
        }

        [Fact]
        public async Task RequestByEmailIntoAFolderTheApiLacksFails()
        {
            var folder = app.Add<Folder>("Gone");
            var form = await RequestEmailFormAsync(folder);
            form.Contacts.Add(Person("bob@example.com"));
            // The folder is removed from the store after the form has loaded, so the request is
            // sent for a folder the server no longer has.
            Store.Remove(folder);

            var (done, errors) = await Until<RequestFileCompleteMessage>(() => form.RequestCommand.Execute());

            // No completion message arrives, exactly one error is reported, and no share points at
            // the folder.
            Assert.Null(done);
            Assert.Single(errors);
            Assert.DoesNotContain(Store.Shares(), s => s.Parent?.Id == folder.Id);
        }

        private (FileSystemFolder Folder, User Bob) TeamFolder()
        {
            var folder = app.Add<FileSystemFolder>("Team");
            // The folder is owned by the signed-in user, and one other user gets view and download
            // rights but not upload.
            folder.Owner = Store.CurrentUser;
            var bob = Store.AddUser(new User { Email = "bob@example.com", FirstName = "Bob", LastName = "Baker", FullName = "Bob Baker", IsEmployee = false });
            Store.AddAccessControl(new AccessControl { Item = folder, Principal = bob, CanView = true, CanDownload = true, CanUpload = false });
            return (folder, bob);
        }

        private async Task<SfWindowsItemViewModel> PermissionsOfAsync(Folder folder)
        {
            // The session made at sign-in makes the user connected.
            app.SignIn(true);
            Assert.True(app.Get<IUserConnectionService>().IsUserConnected);
            var item = app.Get<ISfWindowsItemViewModelFactory>().GetInstance((FileSystemFolder)folder);
            await item.LoadAccessControlsAsync();
            return item;
        }

        [Fact]
        public async Task FolderPermissionsAreChangedAndRemovedInTheApi()
        {
            var (folder, bob) = TeamFolder();
            var item = await PermissionsOfAsync(folder);
            // The folder's single access-control row is expected to be that of the user added by
            // TeamFolder, with permissions it can edit.
            var row = item.AccessControls.OfType<SfWindowsAccessControlViewModel>().Single();
            Assert.Equal(bob.Id, row.ContactViewModel.Contact.Id);
            Assert.True(row.CanEditPermissions);

            // The row's Upload box ticked: the stored right changes only once saved.
            row.CanUpload = true;
            // Ticking the box changes only the view model; the stored access control is unchanged
            // until saved.
            Assert.False(Store.AccessControlsOf(folder.url).Single().CanUpload);
            var (updated, errors) = await Until<UpdateAccessControlCompleteMessage>(() => row.UpdateFolderOptionsCommand.Execute(folder));
            Assert.NotNull(updated);
            Assert.True(Store.AccessControlsOf(folder.url).Single().CanUpload);

            // The custom notification of the permissions window goes to the selected person.
            row.Message = "Your rights changed";
            row.NotifyUsersCommand.Execute(folder);
            // Sending the notification runs in the background. The check polls up to 5 s for a
            // notice with this recipient, folder and message.
            Assert.True(System.Threading.SpinWait.SpinUntil(() => Store.Notices().Any(n => n.Recipient.Id == bob.Id && n.Item.Id == folder.Id && n.Message == "Your rights changed"), 5000));

            var (deleted, _) = await Until<AccessControlDeletedMessage>(() => row.DeleteAccessControlCommand.Execute());
            Assert.NotNull(deleted);
            Assert.Empty(Store.AccessControlsOf(folder.url));
        }

        [Fact]
        public async Task FolderPermissionsOfAFolderTheApiLacksAreNotSaved()
        {
            var (folder, _) = TeamFolder();
            var item = await PermissionsOfAsync(folder);
            var row = item.AccessControls.Single();
            // The folder is removed after its permissions have loaded, so saving the row targets a
            // folder the server lacks.
            Store.Remove(folder);

            var (updated, errors) = await Until<UpdateAccessControlCompleteMessage>(() => row.UpdateFolderOptionsCommand.Execute(folder));

            Assert.Null(updated);
            Assert.Single(errors);
        }

        [Fact]
        public void SaveAndRemoveSelectedOnTwoPeopleSendEveryRow()
        {
            var (folder, bob) = TeamFolder();
            var carol = Store.AddUser(new User { Email = "carol@example.com", FirstName = "Carol", LastName = "Quill", FullName = "Carol Quill", IsEmployee = false });
            // The test repeats the same save-then-remove sequence five times. Each round starts
            // from both people having view and download rights.
            for (int round = 0; round < 5; round++)
            {
                // In round 0, TeamFolder has already added the first person, so only the second is
                // added. In later rounds both are added again, because the previous round removed
                // every access control.
                foreach (var person in round == 0 ? new[] { carol } : new[] { bob, carol })
                {
                    Store.AddAccessControl(new AccessControl { Item = folder, Principal = person, CanView = true, CanDownload = true, CanUpload = false });
                }

                // The round runs on the UI thread, where the window's messenger handlers are
                // delivered.
                DriveAndServiceHelper.OnUiThread(async () =>
                {
                    var item = await PermissionsOfAsync(folder);
                    var rows = item.AccessControls.OfType<SfWindowsAccessControlViewModel>().ToList();
                    Assert.Equal(2, rows.Count);
                    var window = new object();
                    // As the permissions window handles the answers: the first save closes it, and its
                    // Closing clears the selection; a removal takes its row out of the selection.
                    Messenger.TryRegisterOnUIThread<UpdateAccessControlCompleteMessage>(window, _ => rows.ForEach(r => { r.IsSelected = false; item.SelectedUsers.Remove(r); }));
                    // A deletion's completion removes that row from the selection.
                    Messenger.TryRegisterOnUIThread<AccessControlDeletedMessage>(window, m => item.SelectedUsers.Remove(m.AccessControl));
                    try
                    {
                        // Upload ticked for both selects both; Save's loop sends the selected rows.
                        rows.ForEach(r => { r.CanUpload = true; r.IsSelected = true; item.SelectedUsers.Add(r); });
                        // Where is evaluated lazily as the loop advances. A completion handled
                        // before the second row is reached would clear its IsSelected flag and
                        // skip it.
                        foreach (var row in rows.Where(r => r.IsSelected))
                        {
                            row.UpdateFolderOptionsCommand.Execute(folder);
                        }

                        // The wait runs on a pool thread, so the UI thread stays free to deliver
                        // the completions. It ends when both stored rights allow upload.
                        Assert.True(await Task.Run(() => ItemCommandsDrive.WaitFor(() => Store.AccessControlsOf(folder.url).Count(a => a.CanUpload == true) == 2)));

                        // Both selected again, Remove selected's loop.
                        rows.ForEach(r => { r.IsSelected = true; item.SelectedUsers.Add(r); });
                        // The loop runs over SelectedUsers itself. A deletion completion handled
                        // before the loop ends would change the collection being enumerated.
                        foreach (var row in item.SelectedUsers)
                        {
                            row.DeleteAccessControlCommand.Execute();
                        }

                        // The round passes only once no access control is left on the folder.
                        Assert.True(await Task.Run(() => ItemCommandsDrive.WaitFor(() => !Store.AccessControlsOf(folder.url).Any())));
                    }
                    finally
                    {
                        Messenger.Unregister(window);
                    }
                });
            }
        }

        [Fact]
        public async Task PeopleAreAddedToAFolderWithClonedRights()
        {
            var (folder, bob) = TeamFolder();
            var permissions = await PermissionsOfAsync(folder);
            var bobsRow = permissions.AccessControls.Single();
            // The upload right is set on the row's access-control object, not saved, so that
            // copying it below carries upload to the new person.
            bobsRow.AccessControl.CanUpload = true;

            var add = app.Get<IViewModelService>().AddToFolder;
            await add.LoadAsync(folder, ShareActionType.Link);
            add.Items.Add(folder);
            add.CommonAccessControl.CopyAccessControl(bobsRow);
            // With NotifyUser set, adding the person must also create a notice that carries the
            // message.
            add.CommonAccessControl.NotifyUser = true;
            add.Message = "Welcome to the team";
            add.AddContact(Person("new.user@example.com"));
            Assert.True(add.AddToFolderCommand.CanExecute());

            var (done, errors) = await Until<AddToFolderCompleteMessage>(() => add.AddToFolderCommand.Execute(null));

            Assert.NotNull(done);
            var added = Store.AccessControlsOf(folder.url).Single(a => a.Principal.Email == "new.user@example.com");
            // The new person's stored access control has upload, copied from the row.
            Assert.True(added.CanUpload);
            var notice = Store.Notices().Single(n => n.Recipient.Email == "new.user@example.com");
            Assert.Equal(folder.Id, notice.Item.Id);
            Assert.Equal("Welcome to the team", notice.Message);
            await permissions.LoadAccessControlsAsync();
            // After reloading, the folder's permissions list both the original person and the one
            // just added.
            Assert.Equal(2, permissions.AccessControls.Count);
        }

        [Fact]
        public async Task APersonAddedToAFolderIsFoundByTheContactSearch()
        {
            var folder = app.Add<Folder>("Partners");
            var add = app.Get<IViewModelService>().AddToFolder;
            await add.LoadAsync(folder, ShareActionType.Link);
            add.Items.Add(folder);
            var carol = Person("carol.quill@example.com");
            carol.Contact.FirstName = "Carol";
            carol.Contact.LastName = "Quill";
            add.AddContact(carol);
            var (done, _) = await Until<AddToFolderCompleteMessage>(() => add.AddToFolderCommand.Execute(null));
            Assert.NotNull(done);

            // The request form's contact search finds the person by last name, after the add to
            // the folder.
            var found = await (await RequestEmailFormAsync(folder)).FilterContactsAsync("Quill");

            Assert.Equal(new[] { "carol.quill@example.com" }, found.Select(c => c.Contact.Email));
            var book = (WindowsAddressBookViewModel)app.Get<AddressBookViewModel>();
            // The address book is reset before loading, so it reads contacts again instead of
            // showing an earlier load.
            book.Reset();
            await book.LoadAsync();
            Assert.Contains(book.CurrentCollection, c => c.Contact.Email == "carol.quill@example.com");
        }

        [Fact]
        public async Task AddressBookListsPersonalContactsThenTheCompanys()
        {
            var (folder, bob) = TeamFolder();
            var book = (WindowsAddressBookViewModel)app.Get<AddressBookViewModel>();
            book.Reset();

            await book.LoadAsync();
            // The personal address book is selected first, and it lists the person who has access
            // to the team folder.
            Assert.Equal(AddressListType.Personal, book.SelectedAddressBook.AddressBookType);
            Assert.Contains(book.CurrentCollection, c => c.Contact.Id == bob.Id);
            // The selected personal book does not appear in the list of other books to switch to.
            Assert.DoesNotContain(book.AddressBooks, b => b.AddressBookType == AddressListType.Personal);

            await book.SwitchAddressBookAsync(AddressListType.Shared);
            // The shared book holds only the signed-in user.
            Assert.Equal(new[] { Store.CurrentUser.Id }, book.CurrentCollection.Select(c => c.Contact.Id));
        }

        private VersionsViewModel Versions(IFileSystemItemBase file) =>
            new VersionsViewModel(file, app.Get<IAppService>(), app.Get<IPermissionService>(), app.Get<ICapabilityService>(), Messenger, app.Get<IUIDispatcherService>(),
                app.Get<IIdentityService>(), app.Get<ISettingsProvider>(), app.Get<IOakwoodResourceService>(), app.Get<ILocalItemService>());

        private (FileSystemFile Current, File Old, Folder Parent) TwoVersions()
        {
            var parent = app.Add<Folder>("Docs");
            parent.Info.CanDeleteChildItems = true;
            // The old version shares the current one's StreamID and is two days older, so it sorts
            // after the current one.
            var old = (File)Store.Add(new File { Name = "a.txt", FileName = "a.txt", StreamID = "st-" + parent.Id, CreationDate = DateTime.UtcNow.AddDays(-2) });
            // The current version is added under the parent with view and download rights.
            var current = (FileSystemFile)Store.Add(new FileSystemFile { StreamID = old.StreamID, CreationDate = DateTime.UtcNow, Info = new ItemInfo { CanView = true, CanDownload = true } }, parent);
            ((File)current).Name = "a.txt";
            return (current, old, parent);
        }

        [Fact]
        public async Task VersionsAreListedNewestFirstAndAnOldOneIsDeleted()
        {
            var (current, old, _) = TwoVersions();
            var versions = Versions(current);

            await versions.LoadAsync();
            // The versions are listed newest first, and the first one is marked as current.
            Assert.Equal(new[] { current.Id, old.Id }, versions.V3ItemVersions.Select(v => v.Version.Id));
            Assert.True(versions.V3ItemVersions[0].IsCurrent);
            // With nothing selected, delete cannot run; selecting the old version enables it.
            Assert.False(versions.DeleteVersionCommand.CanExecute());

            versions.V3SelectedVersions.Add(versions.V3ItemVersions[1]);
            Assert.True(versions.DeleteVersionCommand.CanExecute());
            await versions.DeleteVersionConfirmationCommand.ExecuteAsync();

            Assert.Null(Store.FindItem(old.Id));
            Assert.Equal(new[] { current.Id }, versions.V3ItemVersions.Select(v => v.Version.Id));
            // Once the old version is deleted, only the current one is listed and the file no
            // longer reports multiple versions.
            Assert.False(current.HasMultipleVersions);
        }

        [Fact]
        public async Task AVersionsNoteSavedFromItsRowIsStoredOnTheVersionAndReported()
        {
            var (current, old, _) = TwoVersions();
            var versions = Versions(current);
            await versions.LoadAsync();
            var edited = new TaskCompletionSource<IOperationMessage>();
            // The true argument also delivers messages of types that implement IOperationMessage.
            // The TaskCompletionSource serves as the registration token.
            Messenger.Register<IOperationMessage>(edited, true, m => edited.TrySetResult(m));
            try
            {
                // The second row is the old version, whose note is edited here.
                var note = (INoteProvider)versions.V3ItemVersions[1];
                await note.LoadAsync();
                note.Description = "first draft";
                Assert.True(note.EditDescriptionCommand.CanExecute());
                note.EditDescriptionCommand.Execute();

                Assert.Same(edited.Task, await Task.WhenAny(edited.Task, Task.Delay(5000)));
                // The operation message reports EditNote, and the server's old version carries the
                // note.
                Assert.Equal(MeldaRix.Client.Core.MeldaRixOperation.EditNote, edited.Task.Result.Operation);
                Assert.Equal("first draft", Store.FindItem(old.Id).Description);
            }
            finally
            {
                Messenger.Unregister(edited);
            }
        }

        [Fact]
        public async Task VersionsStayWhenTheFolderRefusesDeletes()
        {
            var (current, old, parent) = TwoVersions();
            // Once the parent refuses deletes of its children, deleting the selected old version
            // must leave it in place.
            parent.Info.CanDeleteChildItems = false;
            var versions = Versions(current);
            await versions.LoadAsync();

            versions.V3SelectedVersions.Add(versions.V3ItemVersions[1]);
            await versions.DeleteVersionConfirmationCommand.ExecuteAsync();

            Assert.NotNull(Store.FindItem(old.Id));
            Assert.Equal(2, versions.V3ItemVersions.Count);
        }

        [Fact]
        public async Task AVersionThatFailsToDownloadLeavesNoCopyToOpenNextTime()
        {
            var (current, old, _) = TwoVersions();
            // With a hash set, a downloaded copy would go to Versions\<hash>\a.txt under local
            // storage, which is the path checked at the end.
            old.Hash = "h-" + old.Id;
            var versions = Versions(current);
            await versions.LoadAsync();
            versions.V3SelectedVersions.Add(versions.V3ItemVersions[1]);
            // The version is gone from the server by the time it is opened, so its download fails.
            Store.Remove(old);

            // Opening the removed version fails. The ErrorMessage is both the awaited message and
            // an error, so done is not null.
            var (error, _) = await Until<ErrorMessage>(() => versions.OpenVersionCommand.ExecuteAsync());

            Assert.NotNull(error);
            // No partial copy is left at the version's cache path, so a later open does not find
            // one.
            Assert.False(System.IO.File.Exists(System.IO.Path.Combine(app.Get<ISettingsProvider>().LocalStorageRootDirectoryPath, "Versions", old.Hash, "a.txt")));
        }

        [Fact]
        public async Task AnOakwoodVersionOfTheFirstPageIsDeletedAfterTheNextPageLoads()
        {
            var parent = app.Add<Folder>("Docs");
            // Version i is i days old, so the 25 versions run from newest at index 0 to oldest.
            var files = Enumerable.Range(0, 25).Select(i => Store.Add(new File { Name = "a.txt", FileName = "a.txt", StreamID = "st-" + parent.Id, CreationDate = DateTime.UtcNow.AddDays(-i) }, parent)).ToList();
            // The Oakwood file is opened by the Rid of the newest version.
            var versions = Versions(new FileSystemOakwoodFile { Rid = files[0].Id, Name = new MeldaRix.Client.Windows.Models.Types.FileName("a.txt"), ParentPath = new MeldaRix.Client.Windows.Models.Types.InternalPath("Docs") });
            await versions.LoadAsync();
            // As the list asks when scrolled to its end: the next 20 after the 20 shown.
            await versions.LoadVersionsAsync(40, 20);
            // After the second page loads, all 25 versions are listed.
            Assert.Equal(25, versions.OakwoodItemVersions.Count);

            versions.OakwoodSelectedVersions.Add(versions.OakwoodItemVersions[1]);
            await versions.DeleteVersionConfirmationCommand.ExecuteAsync();

            Assert.Null(Store.FindItem(files[1].Id));
            // Deleting the second version from the first page removes it from the store and leaves
            // 24 in the list.
            Assert.Equal(24, versions.OakwoodItemVersions.Count);
        }
    }
}
