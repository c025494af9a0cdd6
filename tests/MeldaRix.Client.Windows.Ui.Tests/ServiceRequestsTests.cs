using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Windows.Cbfs.Exceptions;
using MeldaRix.Client.Windows.Models.Types.ServiceCommands;
using MeldaRix.Client.Windows.Ui.Messages;
using MeldaRix.Client.Windows.Ui.Services;
using MeldaRix.Client.Windows.Ui.Settings;
using MeldaRix.Stubs.Servers;
using Microsoft.Win32;
using ObdaVik;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Xunit;

namespace MeldaRix.Client.Windows.Ui.Tests
{
    /// <summary>
    /// The app update, the log copy and the log upload, from the client's classes as its container builds them, over the
    /// service's default pipe to the service started in this process (with an appcast served on 127.0.0.1).
    /// </summary>
    public class ServiceRequestsTests : IDisposable
    {
        private readonly string registryKey = @"SOFTWARE\MeldaRixServiceRequestsTests" + Guid.NewGuid().ToString("N");
        private readonly string marker = Path.Combine(Path.GetTempPath(), "meldarix-installed-" + Guid.NewGuid().ToString("N"));
        private readonly HttpListener http = new HttpListener();
        private readonly IMessenger messenger = DriveAndServiceHelper.Container().GetInstance<IMessenger>();
        private readonly ConcurrentQueue<object> events = new ConcurrentQueue<object>(); // paths served and messages sent, in order
        private readonly string baseUrl;
        private Service service;

        public ServiceRequestsTests()
        {
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            baseUrl = $"http://127.0.0.1:{((IPEndPoint)port.LocalEndpoint).Port}/";
            port.Stop();
            http.Prefixes.Add(baseUrl);
            http.Start();
            Task.Run(Serve);
            SetRegistry("AppCastUrl", baseUrl + "appcast.xml");
            SetRegistry("DisableDsaCheck", 1);
            messenger.Register<UpdateDownloadProgressMessage>(this, events.Enqueue);
            messenger.Register<CloseUpdateAvailableWindowMessage>(this, events.Enqueue);
        }

        public void Dispose()
        {
            service?.End();
            messenger.Unregister(this);
            http.Close();
            Registry.LocalMachine.DeleteSubKeyTree(registryKey, false);
            File.Delete(marker);
        }

        [Fact]
        public void InstallUpdateHasTheServiceDownloadTheInstallerAndStartIt()
        {
            // The service's registry allows versions up to 99.5 (the app's own build here is 0.0.0.0); the appcast offers 99.0 and 100.0.
            SetRegistry("MaxCanaryVersion", "99.5");
            StartService();

            DriveAndServiceHelper.Container().GetInstance<IUpdateService>().InstallUpdate();

            Assert.True(SpinWait.SpinUntil(() => File.Exists(marker) && File.ReadAllText(marker).Length > 0, 30000));
            Assert.StartsWith("/norestart /log ", File.ReadAllText(marker));
            Assert.Contains("/ClientSetup-99.0.exe", events);
            Assert.Contains(events, e => e is UpdateDownloadProgressMessage);

            // The app then hands its shutdown to the UI thread, which Mono's Dispatcher cannot take from
            // another thread (BeginInvoke(Delegate, object[]) is not implemented there): not asserted here.
        }

        [Fact]
        public void InstallUpdateReportsTheServicesNoUpdateAvailableAndClosesTheUpdateWindow()
        {
            // The app's own version (the canary it sends) allows none of the appcast's versions.
            StartService();
            var reported = new LogEvents();
            var log = Log.Logger;
            Log.Logger = new LoggerConfiguration().MinimumLevel.Verbose().WriteTo.Logger(log).WriteTo.Sink(reported).CreateLogger();
            try
            {
                DriveAndServiceHelper.Container().GetInstance<IUpdateService>().InstallUpdate();

                // The service read the appcast and refused, then the update window was told to close (the
                // request of an earlier install may end meanwhile, so the wait is for this refusal).
                Assert.True(SpinWait.SpinUntil(() => reported.Any(e => e.Exception is AppUpdateInstallException && e.Exception.Message.Contains("NoUpdateAvailable"))
                    && events.SkipWhile(e => !"/appcast.xml".Equals(e)).Any(e => e is CloseUpdateAvailableWindowMessage), 30000));
            }
            finally
            {
                Log.Logger = log;
            }

            Assert.DoesNotContain("/ClientSetup-99.0.exe", events);
        }

        [Fact]
        public async Task LogFilesCopyPutsTheServiceLogsIntoTheClientsTempLogFiles()
        {
            StartService();
            var ioc = DriveAndServiceHelper.Container();
            var tempLogFiles = Path.Combine(ioc.GetInstance<ILogSettingsProvider>().Path, "TempLogFiles");
            var copies = Directory.Exists(tempLogFiles) ? Directory.GetFiles(tempLogFiles, "CFWinService*") : new string[0];
            Array.ForEach(copies, File.Delete);

            await ioc.GetInstance<IFilesServiceLogFilesRequestService>().RequestLogFilesCopy();

            copies = Directory.GetFiles(tempLogFiles, "CFWinService*");
            Assert.NotEmpty(copies);
            Array.ForEach(copies, File.Delete);
        }

        [Fact]
        public async Task SentLogsAreKeptOnTheLogsServersShareUnderTheReceiptsName()
        {
            StartService();
            string share = "logs-" + Guid.NewGuid().ToString("N");

            string receipt = await new SharingHelper().Get<IReportingService>().SendLogsAsync(share, false, "Logs sent by the user", "1.0");

            Assert.StartsWith(receipt + "_", LogsServer.FilesOf(share).Keys.Single());
        }

        private void StartService()
        {
            // The client's container reaches the service on the default pipe, so the service serves that one.
            service = new Service(ServicePipe.Name, registryKey);
            service.Run();
        }

        private void SetRegistry(string name, object value)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(registryKey))
            {
                key.SetValue(name, value);
            }
        }

        private async Task Serve()
        {
            var appCast = Encoding.UTF8.GetBytes(
                "<rss version=\"2.0\" xmlns:sparkle=\"http://www.andymatuschak.org/xml-namespaces/sparkle\"><channel>" +
                string.Concat(new[] { "99.0", "100.0" }.Select(v => $"<item><enclosure url=\"{baseUrl}ClientSetup-{v}.exe\" sparkle:version=\"{v}\" length=\"1\" sparkle:dsaSignature=\"AA==\" type=\"application/octet-stream\"/></item>")) +
                "</channel></rss>");
            var installer = Encoding.ASCII.GetBytes($"echo \"$@\" > '{marker}'\n" + new string('#', 200000));
            while (http.IsListening)
            {
                try
                {
                    var context = await http.GetContextAsync();
                    var path = context.Request.Url.AbsolutePath;
                    events.Enqueue(path);
                    var body = path == "/appcast.xml" ? appCast : path == "/ClientSetup-99.0.exe" ? installer : new byte[0];
                    context.Response.StatusCode = body.Length > 0 ? 200 : 404;
                    context.Response.ContentLength64 = body.Length;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
                catch (Exception)
                {
                    return;
                }
            }
        }

        private sealed class LogEvents : ConcurrentQueue<LogEvent>, ILogEventSink
        {
            public void Emit(LogEvent logEvent) => Enqueue(logEvent);
        }

        /// <summary>The service as the service manager runs it: OnStart and OnStop.</summary>
        private sealed class Service : ObdaVikService
        {
            public Service(string pipeName, string registryKeyPath)
                : base(pipeName, registryKeyPath)
            {
            }

            public void Run() => OnStart(new string[0]);

            public void End() => OnStop();
        }
    }
}
