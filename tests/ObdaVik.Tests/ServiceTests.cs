/*
 * Runs the service in-process on a pipe and registry key unique to each test, and sends it
 * commands through the client's communicator. An HTTP listener on a free loopback port serves
 * whatever the served map holds, including appcasts and installers, and returns 404 for anything
 * else. Two events let a test hold an installer download open. Start creates the service lazily,
 * so most tests begin with Send. Dispose releases the gate first, so that no download is still
 * blocked while the service stops.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Models.Types.ServiceCommands;
using Microsoft.Win32;
using ObdaVik.Logger;
using ObdaVik.Services;
using Serilog;
using Serilog.Events;
using Xunit;

namespace ObdaVik.Tests
{
    /// <summary>
    /// Starts the service as its start composes it, on a pipe of its own, and sends it commands as the client does.
    /// </summary>
    public class ServiceTests : IDisposable
    {
        private const string RegistryRoot = @"SOFTWARE\MeldaRix\ObdaVikTests";
        /// <summary>
        /// Every file a test writes, and the local app data folder the service sees, live under
        /// this per-test folder, which Dispose deletes.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "obdavik-tests", Guid.NewGuid().ToString("N"));
        private readonly string pipeName = "MeldaRixServiceTest" + Guid.NewGuid().ToString("N");
        private readonly string registryKey = RegistryRoot + @"\" + Guid.NewGuid().ToString("N");
        private readonly HttpListener http = new HttpListener();
        private readonly string baseUrl;
        private readonly Dictionary<string, byte[]> served = new Dictionary<string, byte[]>();
        /// <summary>
        /// Starts set, so installer downloads pass through; a test resets it to hold them open.
        /// </summary>
        private readonly ManualResetEventSlim installerGate = new ManualResetEventSlim(true);
        private readonly ManualResetEventSlim installerRequested = new ManualResetEventSlim(false);
        private ObdaVikService service;

        public ServiceTests()
        {
            Directory.CreateDirectory(root);
            // On Mono the local application data folder comes from XDG_DATA_HOME, so caller log
            // folders resolve under root.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(root, "LocalAppData"));
            Environment.SetEnvironmentVariable("MSI_STANDIN_DIR", Path.Combine(root, "msi"));
            var path = Environment.GetEnvironmentVariable("PATH");
            // The base directory is prepended only once, so executables shipped beside the tests
            // are found first and PATH does not grow on each test.
            if (!path.StartsWith(AppDomain.CurrentDomain.BaseDirectory))
            {
                Environment.SetEnvironmentVariable("PATH", AppDomain.CurrentDomain.BaseDirectory + Path.PathSeparator + path);
            }

            // Binding to port 0 lets the OS pick a free port; the listener is stopped at once so
            // that HttpListener can take that port.
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            baseUrl = $"http://127.0.0.1:{((IPEndPoint)port.LocalEndpoint).Port}/";
            port.Stop();
            http.Prefixes.Add(baseUrl);
            http.Start();
            Task.Run(Serve);
        }

        public void Dispose()
        {
            installerGate.Set();
            service?.StopService();
            http.Close();
            Registry.LocalMachine.DeleteSubKeyTree(registryKey, false);
            Directory.Delete(root, true);
        }

        [Fact]
        public async Task S1_Start_ServesPipeAndAnswersUnknownCommandTypeWithError()
        {
            // Value 42 is outside the defined command types, so the service answers with an error
            // rather than a result.
            var response = await Send(new CommandRequest { CommandType = (CommandType)42 });

            Assert.Equal(CommandResult.Error, response.Result);
            Assert.Contains("Invalid command type passed: 42", response.ErrorMessage);
            Assert.IsType<ArgumentException>(response.Exception);
        }

        [Fact]
        public async Task S1_Restart_WhileAClientOfTheStoppedServiceIsConnected_ServesTheNextRequest()
        {
            Start();
            using (var waiting = new System.IO.Pipes.NamedPipeClientStream(".", pipeName))
            {
                // A client still being served when the service stops (it has sent nothing yet), while the
                // server waits for its next one.
                waiting.Connect(5000);
                // The pause lets the server accept this client before the stop, so the stop
                // happens while a connection is open.
                Thread.Sleep(500);
                service.StopService();
                // Cleared so that Send starts a new service on the same pipe name.
                service = null;

                var send = Send(new CopyLogFilesRequest());

                // Racing against a 10-second delay turns a hang into a failure.
                Assert.Same(send, await Task.WhenAny(send, Task.Delay(10000)));
                Assert.Equal(CommandResult.Success, (await send).Result);
            }
        }

        [Fact]
        public async Task S2_CopyLogFiles_CopiesServiceLogsIntoCallersTempLogFiles()
        {
            var response = await Send(new CopyLogFilesRequest());

            Assert.Equal(CommandResult.Success, response.Result);
            var copied = Path.Combine(root, "LocalAppData", "MeldaRix\\MeldaRix for Windows", "Logs", "TempLogFiles");
            Assert.Contains(Directory.GetFiles(copied), file => Path.GetFileName(file).StartsWith(LoggerSettings.DefaultLogFileNamePrefix));
        }

        [Fact]
        public async Task CopyLogFiles_WithBlankLocalAppDataOfCaller_AnswersError()
        {
            Start();
            // Set after Start, so the service starts with the root folder and only the following
            // copy request sees the blank value.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", " ");

            var response = await Send(new CopyLogFilesRequest());

            Assert.Equal(CommandResult.Error, response.Result);
            Assert.IsType<ArgumentNullException>(response.Exception);
        }

        [Fact]
        public async Task S3_InstallUpgrade_DownloadsNewestAllowedInstallerAndStartsItInCallersSession()
        {
            SetRegistry("DisableDsaCheck", 1);
            var marker = Path.Combine(root, "installed.txt");
            // With a canary of 99.5, versions 98.0 and 99.0 are allowed, and 100.0 is not, so 99.0
            // is the newest allowed; only its installer is served, and the others would get 404.
            ServeAppCast(("99.0.0", "Setup-99.0.exe"), ("98.0.0", "Setup-98.0.exe"), ("100.0.0", "Setup-100.0.exe"));
            // The installer is a shell script that writes its arguments to the marker, padded with
            // 200000 bytes so the download has a body long enough to report progress on.
            served["/Setup-99.0.exe"] = Encoding.ASCII.GetBytes($"echo \"$@\" > '{marker}'\n" + new string('#', 200000));
            var lines = new List<string>();

            var response = await Send(new InstallUpgradeRequest { CanaryVersion = new Version(99, 5) }, lines);

            Assert.Equal(CommandResult.Success, response.Result);
            Assert.Contains(lines, line => line.StartsWith("Progress: "));
            Assert.Equal("InstallComplete: Success", lines.Last());
            Assert.True(SpinWait.SpinUntil(() => File.Exists(marker) && File.ReadAllText(marker).Length > 0, 5000));
            // The log path passed to the installer lies under the caller's local app data, which
            // here is under root.
            Assert.StartsWith("/norestart /log " + Path.Combine(root, "LocalAppData"), File.ReadAllText(marker));
        }

        [Fact]
        public async Task InstallUpgrade_WithDsaCheckInForceAndNoKey_IsRefused()
        {
            // DisableDsaCheck is not set, so the signature check stays in force, and the key
            // resource it looks for is missing.
            ServeAppCast(("99.0.0", "Setup-99.0.exe"));
            served["/Setup-99.0.exe"] = Encoding.ASCII.GetBytes("exit 0\n");

            var response = await Send(new InstallUpgradeRequest());

            Assert.Equal(CommandResult.Error, response.Result);
            Assert.Contains("DSA public key MeldaRixService.Resources.NetSparkle_DSA.pub not found", response.ErrorMessage);
        }

        [Fact]
        public async Task InstallUpgrade_WithWrongRequestObject_AnswersError()
        {
            // The base request type carries the InstallUpgrade type but not the upgrade request's
            // fields.
            var response = await Send(new CommandRequest { CommandType = CommandType.InstallUpgrade });

            Assert.Equal(CommandResult.Error, response.Result);
            Assert.Contains("Invalid command object passed for InstallUpgrade", response.ErrorMessage);
        }

        [Fact]
        public async Task InstallUpgrade_WithNoItemUpToCanaryVersion_AnswersNoUpdateAvailable()
        {
            ServeAppCast(("99.0.0", "Setup-99.0.exe"));

            // The only item, 99.0, is above the 98.0 canary.
            var response = await Send(new InstallUpgradeRequest { CanaryVersion = new Version(98, 0) });

            Assert.Equal(CommandResult.Error, response.Result);
            Assert.Contains("NoUpdateAvailable", response.ErrorMessage);
        }

        [Fact]
        public async Task InstallUpgrade_WhileUpdateInProgress_AnswersUpdateInProgress()
        {
            SetRegistry("DisableDsaCheck", 1);
            ServeAppCast(("99.0.0", "Setup-99.0.exe"));
            served["/Setup-99.0.exe"] = Encoding.ASCII.GetBytes("exit 0\n");
            // Holding the gate keeps the first install inside its download, so the service still
            // counts an update as in progress.
            installerGate.Reset();
            var first = Send(new InstallUpgradeRequest());
            Assert.True(installerRequested.Wait(10000));

            // This request's appcast fetch is not blocked, because each request gets its own
            // responder task and only .exe paths wait on the gate.
            var second = await Send(new InstallUpgradeRequest());
            installerGate.Set();

            Assert.Contains("UpdateInProgress", second.ErrorMessage);
            Assert.Equal(CommandResult.Success, (await first).Result);
        }

        [Fact]
        public async Task InstallUpgrade_WithFailedDownload_AnswersError()
        {
            SetRegistry("DisableDsaCheck", 1);
            // Missing-99.0.exe has no entry in served, so the download gets 404.
            ServeAppCast(("99.0.0", "Missing-99.0.exe"));

            var response = await Send(new InstallUpgradeRequest());

            Assert.Equal(CommandResult.Error, response.Result);
            Assert.IsType<WebException>(response.Exception);
        }

        [Fact]
        public async Task InstallUpgrade_AfterAnUnreachableFeedOrAnInstallerThatCannotBeFetched_StartsTheNextUpdate()
        {
            SetRegistry("DisableDsaCheck", 1);
            // No appcast is served yet, so the feed fetch gets 404 and fails.
            var unreachable = await Send(new InstallUpgradeRequest());
            ServeAppCast(("99.0.0", "Setup-99.0.exe"));
            // Removing baseUrl from the appcast leaves the enclosure URL relative, for example
            // "Setup-99.0.exe", which cannot be turned into a download URI.
            served["/appcast.xml"] = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(served["/appcast.xml"]).Replace(baseUrl, ""));
            var relativeLink = Send(new InstallUpgradeRequest());
            Assert.Same(relativeLink, await Task.WhenAny(relativeLink, Task.Delay(30000)));
            // The appcast is rebuilt with absolute links for the last attempt, which succeeds only
            // if neither failure left an update marked in progress.
            ServeAppCast(("99.0.0", "Setup-99.0.exe"));
            served["/Setup-99.0.exe"] = Encoding.ASCII.GetBytes("exit 0\n");

            var response = await Send(new InstallUpgradeRequest());

            Assert.IsType<WebException>(unreachable.Exception);
            Assert.IsType<UriFormatException>((await relativeLink).Exception);
            Assert.Equal(CommandResult.Success, response.Result);
        }

        [Fact]
        public async Task S4_UninstallSync_UninstallsEachProductOfTheUpgradeCodeAndReportsExitCodes()
        {
            // The file is named by the upgrade code and lists one product code per line; the
            // service uninstalls each one and removes it from the list.
            var products = Path.Combine(root, "msi", Commands.UninstallSyncCommand.SyncUpgradeCode);
            Directory.CreateDirectory(Path.GetDirectoryName(products));
            File.WriteAllLines(products, new[] { "{11111111-1111-1111-1111-111111111111}", "{22222222-2222-2222-2222-222222222222}" });

            var response = await Send(new UninstallSyncRequest());

            Assert.Equal(CommandResult.Success, response.Result);
            // Each product is reported as code=exit code, joined with ", ", in the order listed.
            Assert.Equal("{11111111-1111-1111-1111-111111111111}=0, {22222222-2222-2222-2222-222222222222}=0", response.Message);
            Assert.Empty(File.ReadAllLines(products));
        }

        [Fact]
        public void S5_CleanUp_KeepsNewestInstallerPackageAndLogs()
        {
            var names = new[] { "a.exe", "b.msi", "c.exe", "1.log", "2.log", "3.log", "4.log", "5.log", "6.log", "7.log" };
            for (var i = 0; i < names.Length; i++)
            {
                File.WriteAllText(Path.Combine(root, names[i]), names[i]);
                // Each file's write time is i hours from now, so a file later in the array is
                // newer.
                File.SetLastWriteTimeUtc(Path.Combine(root, names[i]), DateTime.UtcNow.AddHours(i));
            }

            var cleanUp = new CleanUpService(new LoggerConfiguration().CreateLogger());
            var folder = new FileSystem().DirectoryInfo.FromDirectoryName(root);
            cleanUp.CleanInstallerPackages(folder);
            cleanUp.CleanInstallerLogs(folder);

            // Of the installers, only the newest, c.exe, is kept, so a.exe and b.msi go; of the
            // seven logs, the five newest, 3 to 7, stay.
            Assert.Equal(new[] { "3.log", "4.log", "5.log", "6.log", "7.log", "c.exe" }, Directory.GetFiles(root).Select(Path.GetFileName).OrderBy(n => n));
        }

        [Fact]
        public void S6_LogSettingsFromAppConfig_DriveTheServicesRollingLog()
        {
            SetRegistry("AppCastUrl", baseUrl + "appcast.xml");
            Start();
            var settings = new LoggerSettings(new ConfigurationService(), new FileSystem());
            // The service is stopped before the log file is read, so its log is written out.
            service.StopService();
            service = null;

            Assert.Equal(LogEventLevel.Debug, settings.LogLevel);
            Assert.Equal(3, settings.MaxLogFileCount);
            Assert.Equal(65536, settings.MaxLogFileSizeBytes);
            // Exactly one log file is expected, because the start's output did not roll past one
            // file.
            var log = Directory.GetFiles(settings.LogFolder, LoggerSettings.DefaultLogFileNamePrefix + "*.log").Single();
            Assert.Contains("[UpdateService] Using override AppCast URL from registry: " + baseUrl, File.ReadAllText(log));
        }

        private void Start()
        {
            // A test that started the service keeps it for every Send; a new one is made only
            // after a test set the field to null.
            if (service == null)
            {
                // The AppCastUrl value points the service's update feed at this test's listener.
                SetRegistry("AppCastUrl", baseUrl + "appcast.xml");
                service = new ObdaVikService(pipeName, registryKey);
                service.StartService();
            }
        }

        private async Task<CommandResponse> Send(CommandRequest request, List<string> lines = null)
        {
            Start();
            // A new communicator for each request; progress lines reach the list only when one is
            // passed.
            var communicator = new FilesServiceCommunicator(pipeName);
            communicator.ProgressReceived += (sender, line) => lines?.Add(line);
            // SendCommand is a blocking call, so it runs on the thread pool and the test can race
            // it against a timeout.
            return await Task.Run(() => communicator.SendCommand(request));
        }

        private void SetRegistry(string name, object value)
        {
            // CreateSubKey opens the key if it exists, so repeated calls add values to the same
            // per-test key.
            using (var key = Registry.LocalMachine.CreateSubKey(registryKey))
            {
                key.SetValue(name, value);
            }
        }

        private void ServeAppCast(params (string Version, string File)[] items)
        {
            // Each item's enclosure points at baseUrl plus its file name; calling this again
            // replaces the appcast.
            served["/appcast.xml"] = Encoding.UTF8.GetBytes(
                "<rss version=\"2.0\" xmlns:sparkle=\"http://www.andymatuschak.org/xml-namespaces/sparkle\"><channel>" +
                string.Concat(items.Select(item => $"<item><enclosure url=\"{baseUrl}{item.File}\" sparkle:version=\"{item.Version}\" length=\"1\" sparkle:dsaSignature=\"AA==\" type=\"application/octet-stream\"/></item>")) +
                "</channel></rss>");
        }

        private async Task Serve()
        {
            while (http.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    // GetContextAsync throws once Dispose closes the listener, which ends the
                    // loop.
                    context = await http.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }

                // Each request is answered on its own task, so an installer download held by the
                // gate does not block the requests that follow.
                _ = Task.Run(() => Respond(context));
            }
        }

        private void Respond(HttpListenerContext context)
        {
            var path = context.Request.Url.AbsolutePath;
            if (path.EndsWith(".exe"))
            {
                installerRequested.Set();
                // The event tells the test that a download has begun; the wait is capped at 10
                // seconds so a gate left reset cannot hang a responder.
                installerGate.Wait(10000);
            }

            var body = served.TryGetValue(path, out var found) ? found : new byte[0];
            // Paths absent from served get an empty body with status 404, which the service's
            // downloads report as a failure.
            context.Response.StatusCode = found != null ? 200 : 404;
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }
}
