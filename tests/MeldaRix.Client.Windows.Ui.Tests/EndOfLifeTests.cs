using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Exceptions;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Services.Connection;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Ui.Messages;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRixDesktopBffSDK.Client;
using Xunit;

namespace MeldaRix.Client.Windows.Ui.Tests
{
    /// <summary>
    /// End of life through the services the client's container builds: the check the app runs at
    /// start-up asks the desktop BFF, and an API call refused for the tool's version marks it too.
    /// The mark stays for the container's life, so each test has a container of its own.
    /// </summary>
    [Collection("Container")]
    public class EndOfLifeTests : IDisposable
    {
        private const string Tool = "SFWindows";
        private readonly string version = typeof(Services.EndOfLife.EndOfLifeClientService).Assembly.GetName().Version.ToString();
        private readonly SharingHelper app;

        public EndOfLifeTests()
        {
            Ioc.ServiceLocator = null;
            app = new SharingHelper();
        }

        public void Dispose()
        {
            Bff.ReinstateToolVersion(Tool, version);
            Ioc.ServiceLocator = null;
            DriveAndServiceHelper.Container();
        }

        private static DesktopBffStore Bff => DesktopBffStore.For(OAuthHelper.GetDesktopNativeBffBaseUrl(SFEnvironment.CurrentEnvironment.Type));

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task TheStartUpCheckHoldsARetiredVersionToItsEndOfLifeAndLeavesASupportedOneAlone(bool retired)
        {
            // Before sign-in the BFF client asks the identity provider for an anonymous token.
            var endOfLife = app.Get<IEndOfLifeClientService>();
            var notices = new List<VersionEndOfLifeMessage>();
            app.Get<IMessenger>().Register<VersionEndOfLifeMessage>(this, notices.Add, keepTargetAlive: true);
            // The tray icon reads the flag when the status changes.
            var trayReads = new List<bool>();
            endOfLife.StatusChanged += (s, e) => trayReads.Add(endOfLife.IsClientEndOfLife);
            if (retired)
            {
                Bff.RetireToolVersion(Tool, version);
            }

            var (isEndOfLife, message) = await endOfLife.CheckEndOfLife();

            Assert.Equal(retired, isEndOfLife);
            Assert.Equal(retired, endOfLife.IsClientEndOfLife);
            Assert.Equal(retired, app.Get<IConnectionService>().SimulateOfflineMode);
            Assert.Equal(retired ? new[] { true } : new bool[0], trayReads);
            Assert.Equal(retired, message.Contains(Tool + " version " + version));
            Assert.Equal(retired ? new[] { message } : new string[0], notices.Select(n => n.MessageText));
        }

        [Fact]
        public async Task TheDashboardOpenedAfterTheStartUpCheckRetiredTheVersionShowsTheEndOfLifeNotice()
        {
            Bff.RetireToolVersion(Tool, version);
            await app.Get<IEndOfLifeClientService>().CheckEndOfLife();

            // The dashboard's parts that take the app are built with the plain one, as SfWindowsApp can't load here.
            var drive = new DriveHelper();
            var dashboard = drive.Build<ViewModels.DashboardViewModel>(drive.Build<ViewModels.SyncStatusViewModel>(), drive.Build<ViewModels.RecentFilesViewModel>(),
                drive.Build<ViewModels.ErrorsViewModel>(drive.Build<ViewModels.ErrorViewModelFactory>(new DriveHelper.NoWindows())), drive.Build<Services.SyncMigration.SyncMigrationService>());
            dashboard.Init();

            Assert.True(dashboard.IsEndOfLife);
        }

        [Fact]
        public async Task AnApiCallRefusedForTheToolsVersionMarksTheClientEndOfLife()
        {
            var client = app.Get<IMeldaRixClient>();
            var refusal = string.Format(AppResources.ErrToolVersionBlocked, Tool, version, Globals.EndOfLifeUpgradeUrl);
            var refused = new MeldaRix.Api.Client.Requests.Query<Item>(client, q => throw new ODataException(HttpStatusCode.Forbidden, ExceptionReason.Forbidden, refusal));

            await Assert.ThrowsAsync<ODataException>(() => client.ExecuteAsync(refused));

            Assert.True(app.Get<IEndOfLifeClientService>().IsClientEndOfLife);
            Assert.True(app.Get<IConnectionService>().SimulateOfflineMode);
        }
    }
}
