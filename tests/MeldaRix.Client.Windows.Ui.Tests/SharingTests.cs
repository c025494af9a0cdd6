using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Enums;
using MeldaRix.Client.Windows.Ui.Services.Share;
using Xunit;

namespace MeldaRix.Client.Windows.Ui.Tests
{
    public class SharingTests
    {
        [Fact]
        public async Task ShareLinkIsCreatedForAFile()
        {
            var app = new SharingHelper();
            var file = app.Add<File>("report.docx");
            var service = app.Get<IItemShareService>();
            var options = await service.GetCurrentOptions(ShareActionType.Link);
            var (share, result) = await service.CreateShare(app.Root, new List<Item> { file }, options, SendType.SendFile);
            Assert.True(result.IsSuccess, result.ToString());
            Assert.Contains(share.Items, i => i.Id == file.StreamID);
        }
    }
}
