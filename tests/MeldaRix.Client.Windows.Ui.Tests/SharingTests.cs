using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Messages;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Enums;
using MeldaRix.Client.Services;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Cbfs.Transfer.Services;
using MeldaRix.Client.Windows.Ui.Services.Share;
using MeldaRix.Client.Windows.Ui.Enums;
using MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified;
using MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified.SubControl;
using Xunit;

namespace MeldaRix.Client.Windows.Ui.Tests
{
    public class SharingTests
    {
        private readonly SharingHelper app = new SharingHelper();

        private IItemShareService Shares => app.Get<IItemShareService>();

        [Fact]
        public async Task ShareLinkIsCreatedForAFile()
        {
            var file = app.Add<File>("report.docx");
            var options = await Shares.GetCurrentOptions(ShareActionType.Link);
            var (share, result) = await Shares.CreateShare(app.Root, new List<Item> { file }, options, SendType.SendFile);

            Assert.True(result.IsSuccess, result.ToString());
            Assert.Same(share, app.Client.Store.GetShare(share.url));
            Assert.Equal(new[] { file.StreamID }, share.Items.Select(i => i.Id));
        }

        [Fact]
        public async Task SeveralItemsAreSharedAsOneBundleLink()
        {
            var items = new List<Item> { app.Add<File>("a.txt"), app.Add<Folder>("b") };
            Assert.True(Shares.ShouldShareAsBundle(items));
            Assert.False(Shares.ShouldShareAsBundle(new List<Item> { items[0] }));
            Assert.Throws<InvalidOperationException>(() => Shares.ShouldShareAsBundle(new List<Item>()));

            var (share, result) = await Shares.CreateShare(app.Root, items, await Shares.GetCurrentOptions(ShareActionType.Link), SendType.SendFile);
            Assert.True(result.IsSuccess, result.ToString());
            Assert.Equal(2, app.Client.Store.GetShare(share.url).Items.Count());
        }

        [Fact]
        public async Task ShareServiceReportsTheApisRefusal()
        {
            var missing = new Share { Id = "gone", url = app.Client.Store.UriFor("Shares", "gone") };
            var expired = await Shares.ExpireShare(missing);
            Assert.Equal(ShareErrorType.DeleteFailed, expired.ErrorType);

            var options = await Shares.GetCurrentOptions(ShareActionType.Link);
            var (share, updated) = await Shares.UpdateShare(missing, app.Root, new List<Item> { app.Add<File>("c.txt") }, options, SendType.SendFile);
            Assert.Null(share);
            Assert.Equal(ShareErrorType.Unknown, updated.ErrorType);
        }

        private SendByShareEmailCommand EmailCommand(List<ErrorMessage> errors)
        {
            var messenger = new Messenger();
            messenger.Register<ErrorMessage>(this, errors.Add);
            return new SendByShareEmailCommand(app.Get<IAppService>(), messenger, app.Get<ITransferQueue>());
        }

        private SendEmailInformation Email(ShareOptions options, string to)
        {
            var contact = new ContactViewModel(to, app.Get<IAppService>(), new Messenger(), app.Get<IUIDispatcherService>(), app.Get<IIdentityService>()) { Contact = new Contact { Email = to } };
            return new SendEmailInformation { EmailSubject = "Figures", EmailMessage = "Here", ShareOptions = options, Contacts = new ObservableCollection<ContactViewModel> { contact } };
        }

        [Fact]
        public async Task ShareByEmailSendsTheItems()
        {
            var file = app.Add<File>("figures.xlsx");
            var errors = new List<ErrorMessage>();
            var command = EmailCommand(errors);
            SendCompletedEventArgs finished = null;
            command.SendFinished += (s, e) => finished = e;

            await command.SendShareAsync(new List<Item> { file }, Email(await Shares.GetCurrentOptions(ShareActionType.Email), "ann@example.com"), app.Root);

            Assert.Empty(errors);
            Assert.False(finished.SendFailed);
            var sent = app.Client.Store.SharesOf(file, false).Single();
            Assert.Equal("Figures", sent.Title);
        }

        [Fact]
        public async Task ShareByEmailWithoutAFolderReportsAnError()
        {
            var errors = new List<ErrorMessage>();
            var lone = new File { Id = "lone", StreamID = "lone", Name = "lone.txt" };
            await EmailCommand(errors).SendShareAsync(new List<Item> { lone }, Email(await Shares.GetCurrentOptions(ShareActionType.Email), "ann@example.com"), null);
            Assert.Single(errors);
        }

        [Fact]
        public async Task RequestLinkIsCreatedForAFolder()
        {
            var folder = app.Add<Folder>("Uploads");
            var options = await Shares.GetCurrentOptionsForRequest(ShareActionType.Link);
            var (share, result) = await Shares.CreateRequest(folder, options, SendType.RequestItems);

            Assert.True(result.IsSuccess, result.ToString());
            var stored = app.Client.Store.GetShare(share.url);
            Assert.Equal(ShareType.Request, stored.ShareType.Enum);
            Assert.Equal(folder.Id, stored.Parent.Id);
        }

        [Fact]
        public async Task RequestUpdateOfAMissingRequestFails()
        {
            var missing = new Share { Id = "gone", url = app.Client.Store.UriFor("Shares", "gone") };
            var (share, result) = await Shares.UpdateRequest(missing, app.Add<Folder>("In"), await Shares.GetCurrentOptionsForRequest(ShareActionType.Link), SendType.RequestItems);
            Assert.Null(share);
            Assert.False(result.IsSuccess);
        }
    }
}
