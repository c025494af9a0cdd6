using System;
using System.IO;
using System.Reflection;
using System.Text;
using MeldaRix.Client.Windows.Ui.ContextMenu;
using MeldaRix.Client.Windows.Ui.ContextMenu.Factory;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MeldaRix.Client.Windows.Ui.Tests
{
    /// <summary>
    /// The file explorer's requests (C4) through the native IPC stand-in (stubs/native/ipc.c): the
    /// Listener that ContextMenuService starts serves them, and the test connects and asks as the
    /// shell extension does, through the client's WindowsIpc.
    /// </summary>
    public class ExplorerIpcTests
    {
        /// <summary>Calls a function of the client's (internal) WindowsIpc; out values come back in args.</summary>
        private static uint Ipc(string function, params object[] args)
        {
            Type ipc = typeof(ContextMenuService).Assembly.GetType("MeldaRix.Client.Windows.Ui.Interop.WindowsIpc");
            MethodInfo method = Array.Find(ipc.GetMethods(BindingFlags.Static | BindingFlags.NonPublic), m => m.Name == function && m.GetParameters().Length == args.Length);
            return Convert.ToUInt32(method.Invoke(null, args));
        }

        private static string Receive(int handle)
        {
            var args = new object[] { handle, null };
            Assert.Equal(0u, Ipc("WinIpcReceiveString", args));
            return (string)args[1];
        }

        private static void Send(int handle, string text) => Assert.Equal(0u, Ipc("WinIpcSend", handle, Encoding.UTF8.GetBytes(text + "\0")));

        private static int Connect()
        {
            var created = new object[] { 0 };
            Assert.Equal(0u, Ipc("WinIpcCreate", created));
            int handle = (int)created[0];
            uint result = Ipc("WinIpcConnect", handle, Encoding.UTF8.GetBytes("SFWindowsIPC\0"));
            if (result != 0)
            {
                Ipc("WinIpcDestroy", handle);
                return 0;
            }

            return handle;
        }

        [Fact]
        public void AnExplorerRequestIsAnsweredByTheListenerThatTheContextMenuServiceStarts()
        {
            // The socket lives in a folder of the test's own, so no running client or other test run shares it.
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "mrx-ipc-" + Guid.NewGuid().ToString("N").Substring(0, 8))).FullName;
            Environment.SetEnvironmentVariable("MELDARIX_IPC_DIR", folder);
            using var drive = new ItemCommandsDrive();
            // The container's parts, as ItemCommandsDrive.Run builds the handler (without the conflict window).
            var actions = drive.Build<ContextMenuActionService>(drive.Build<ContextMenuActionFactory>(drive.ProcessHelper));
            var lazyActions = new Lazy<IContextMenuActionService>(() => actions);
            var service = drive.Build<ContextMenuService>(drive.Build<ContextMenuActionHandler>(lazyActions), lazyActions);
            // As AppStateService starts it: the console's end events (kernel32's SetConsoleCtrlHandler), then its Listener.
            service.Start();
            try
            {
                int handle = Connect();
                Assert.NotEqual(0, handle);
                // The handshake, then one request as the shell extension sends it: NUL-terminated JSON.
                Assert.Equal("HOST.EXAMPLE", Receive(handle));
                Send(handle, "PEER.EXAMPLE");
                string file = drive.PathOf(drive.Folder.Name, "a.txt").Value;
                Send(handle, new JObject { ["command"] = "AddFavorite", ["localPath"] = file }.ToString(Newtonsoft.Json.Formatting.None));

                JObject answer = JObject.Parse(Receive(handle));
                Assert.Equal("SfSuccess", (string)answer["response"]["SfResult_txt"]);
                Assert.NotNull(drive.File.Favorite);
                Ipc("WinIpcDestroy", handle);
                // Favorites are the user's: another test's a.txt must not meet this one there.
                drive.Run("RemoveFavorite", drive.PathOf(drive.Folder.Name, "a.txt"));
            }
            finally
            {
                // As App_Exit stops the service: its Listener is disposed and the name no longer answers.
                service.Stop();
            }

            // Stop ends the listener on its own thread: until then a probe may still connect, and is closed again.
            Assert.True(ItemCommandsDrive.WaitFor(() =>
            {
                int probe = Connect();
                if (probe != 0)
                {
                    Ipc("WinIpcDestroy", probe);
                }

                return probe == 0;
            }));
            Environment.SetEnvironmentVariable("MELDARIX_IPC_DIR", null);
            Directory.Delete(folder, true);
        }
    }
}
