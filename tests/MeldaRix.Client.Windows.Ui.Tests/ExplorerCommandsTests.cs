/*
 * Exercises Explorer commands on an ExplorerCommandsDrive, both directly through its action
 * service and through the IPC worker's JSON entry point. That entry point is reached by
 * reflection: the worker type is looked up by name and its non-public HandleJson is invoked.
 * Effects that land after a command's task completes are polled with WaitFor. Replies are read
 * from their response.SfResult_txt field.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Windows.Cbfs.Badge;
using MeldaRix.Client.Windows.Cbfs.Conflict;
using MeldaRix.Client.Windows.Models.Enums;
using MeldaRix.Client.Windows.Models.Types;
using MeldaRix.Client.Windows.Ui.ContextMenu;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MeldaRix.Client.Windows.Ui.Tests
{
    public class ExplorerCommandsTests
    {
        /// <summary>
        /// Checks up to 100 times with 50 ms sleeps, about 5 seconds. The final check is returned,
        /// so a success that arrives on the last wait still counts, and a timeout yields false for
        /// the assertion.
        /// </summary>
        private static bool WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(50);
            }

            return condition();
        }

        /// <summary>Answers one request as the IPC worker does (ClientWorker.HandleJson), with the real handler.</summary>
        private static string Ipc(ExplorerCommandsDrive drive, string json)
        {
            var logger = new MeldaRix.Api.Client.Logging.DefaultLoggingProvider();
            // The badge and analytics services are null, so these requests reach only the drive's
            // action service.
            var handler = new ContextMenuActionHandler(logger, new Lazy<IContextMenuActionService>(() => drive.Actions), new Lazy<IBadgeService>(() => null), new Lazy<MeldaRix.Client.Core.Services.Analytics.IAnalyticsService>(() => null));
            Type workerType = typeof(ContextMenuActionHandler).Assembly.GetType("MeldaRix.Client.Windows.Ui.IPC.ClientWorker");
            // The argument array must match the worker constructor's parameters in count and
            // order, because Activator picks the constructor from these values.
            object worker = Activator.CreateInstance(workerType, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null,
                new object[] { 1, null, logger, null, handler, null, new Lazy<IAutoConflictResolutionService>(() => null), new Lazy<IContextMenuActionService>(() => drive.Actions) }, null);
            // HandleJson takes the logger, the raw request text and the handler, and returns the
            // reply as JSON text.
            return (string)workerType.GetMethod("HandleJson", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(worker, new object[] { logger, json, handler });
        }

        /// <summary>
        /// Throws if the reply has no response object.
        /// </summary>
        private static string ResultOf(string reply) => (string)JObject.Parse(reply)["response"]["SfResult_txt"];

        [Fact]
        public void IpcRequestsThatCannotRunAreAnsweredWithTheirError()
        {
            var drive = new ExplorerCommandsDrive();
            // Encoded as a JSON string literal, with quotes and doubled backslashes, so it can be
            // spliced into request text; for example C:\T becomes "C:\\T".
            string reports = JValue.CreateString(drive.PathOf("Reports").Value).ToString(Newtonsoft.Json.Formatting.None);

            // A well-formed request with an unknown command name gets UnknownCommand. A missing
            // path, a missing command, or text that does not parse gets InvalidProtocol instead.
            Assert.Equal("SfError_UnknownCommand", ResultOf(Ipc(drive, "{\"command\":\"Rename\",\"localPath\":" + reports + "}")));
            Assert.Equal("SfError_InvalidProtocol", ResultOf(Ipc(drive, "{\"command\":\"Sync\"}")));
            Assert.Equal("SfError_InvalidProtocol", ResultOf(Ipc(drive, "{\"localPath\":" + reports + "}")));
            Assert.Equal("SfError_InvalidProtocol", ResultOf(Ipc(drive, "{not json")));
            // An empty localPaths array is its own error, distinct from a missing field.
            Assert.Equal("SfError_MissingPath", ResultOf(Ipc(drive, "{\"command\":\"GetAllowedActions\",\"localPaths\":[]}")));
            // The ResolvePath reply also carries a top-level path, which is empty when nothing
            // resolved.
            JObject unresolved = JObject.Parse(Ipc(drive, "{\"command\":\"ResolvePath\"}"));
            Assert.Equal("SfError_UnableToResolvePath", (string)unresolved["response"]["SfResult_txt"]);
            Assert.Equal(string.Empty, (string)unresolved["path"]);
        }

        [Fact]
        public void RefreshContentLoadsTheFoldersServerChildrenIntoTheDrive()
        {
            var drive = new ExplorerCommandsDrive();
            // Q1 exists only on the server side; nothing is created in the drive folder.
            drive.Client.Store.Add(new Folder { Name = "Q1", FileName = "Q1", Children = new List<Item>() }, drive.Reports);

            drive.Actions.RefreshContent(new List<MountPointPath> { drive.PathOf("Reports") }).GetAwaiter().GetResult();

            // After the refresh, the server's child is present as a directory under Root\Reports.
            Assert.True(Directory.Exists(Path.Combine(drive.Root, "Reports", "Q1")));
        }

        [Fact]
        public void SyncKeepsTheFolderOfflineAndUnsyncReturnsItToTheCloud()
        {
            var drive = new ExplorerCommandsDrive();
            var paths = new List<MountPointPath> { drive.PathOf("Reports") };
            // The internal path is relative to the drive root, unlike the full MountPointPath used
            // for the command.
            var reports = new InternalPath("Reports");

            drive.Actions.Sync(paths).GetAwaiter().GetResult();
            // Polled, because the sync root may be recorded after the returned task has completed.
            Assert.True(WaitFor(() => drive.SyncService.SyncRoots.Any(r => r.Path == reports && r.SyncReason == SyncReason.Sync)));

            drive.Actions.Unsync(paths).GetAwaiter().GetResult();
            Assert.True(WaitFor(() => !drive.SyncService.SyncRoots.Any(r => r.Path == reports && r.SyncReason == SyncReason.Sync)));
            // Unsync also reports the Reports folder as changed, through the drive's Notifier.
            Assert.True(WaitFor(() => drive.Notified.Any(p => p == reports)));
        }

        [Fact]
        public void APathOutsideTheDriveOrAResolveWithoutOnePathIsRefused()
        {
            var drive = new ExplorerCommandsDrive();
            // The path is inside the temp folder but outside Root, so no mount point holds it.
            var outside = new List<MountPointPath> { new MountPointPath(Path.Combine(Path.GetTempPath(), "elsewhere", "a.txt")) };

            Assert.Throws<ArgumentException>(() => drive.Actions.Sync(outside).GetAwaiter().GetResult());
            // Resolve is refused when given an empty path list.
            Assert.Throws<ArgumentException>(() => drive.Actions.Resolve(new List<MountPointPath>()).GetAwaiter().GetResult());
        }
    }
}
