using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Cbfs.Helpers;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Windows.Cbfs.Mount;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Models.Types;
using MeldaRix.Client.Windows.Ui.ContextMenu;
using MeldaRix.Client.Windows.Ui.ContextMenu.Factory;
using MeldaRix.Client.Windows.Ui.Enums;
using MeldaRix.Client.Windows.Ui.Helpers;
using MeldaRix.Client.Windows.Ui.Services.Conflicts;
using MeldaRix.Client.Windows.Ui.Messages;
using File = MeldaRix.Api.Client.Models.File;

namespace MeldaRix.Client.Windows.Ui.Tests
{
    /// <summary>
    /// The container's Explorer command handler over the container's API store: a folder of its own
    /// under the top folder, holding one file, and the error windows the commands ask for.
    /// </summary>
    internal sealed class ItemCommandsDrive : IDisposable
    {
        public readonly SimpleIoc Ioc = DriveAndServiceHelper.Container();
        public readonly MeldaRixStore Store;
        public readonly Folder Folder;
        public readonly File File;
        public readonly List<string> Errors = new List<string>();
        public readonly Explorer ProcessHelper = new Explorer();
        /// <summary>The files the Explorer's Upload is given when it asks the user, once a test sets them.</summary>
        public IFilesSelectHelper Files;
        private readonly string root;

        public ItemCommandsDrive()
        {
            Store = ((InternalMeldaRixClient)Ioc.GetInstance<IMeldaRixClient>()).Store;
            root = Ioc.GetInstance<IMountPointService>().GetMountPoints().First().LocalDirectory;
            var info = new ItemInfo { CanView = true, CanDownload = true, CanUpload = true, CanAddFolder = true, CanDeleteCurrentItem = true };
            var top = (Folder)Store.FindItem(Store.UriFor("Items", "top"));
            Folder = (Folder)Store.Add(new Folder { Name = "Job-" + Guid.NewGuid().ToString("N"), Children = new List<Item>(), Info = info }, top);
            Folder.FileName = Folder.Name;
            File = (File)Store.Add(new File { Name = "a.txt", FileName = "a.txt", FileSizeBytes = 1, Info = info }, Folder);
            Messenger.Default.Register<ShowErrorMessageWindowMessage>(this, m => Errors.Add(m.Message));
        }

        public MountPointPath PathOf(params string[] names) => new MountPointPath(Path.Combine(root, Path.Combine(names)));

        /// <summary>The drive's item at the path, as the Explorer's commands get it.</summary>
        public IFileSystemItemBase ItemAt(MountPointPath path) => Ioc.GetInstance<IItemService>().GetAsync(path).GetAwaiter().GetResult();

        /// <summary>The actions the Explorer menu allows on the drive's item at the path, asked as the IPC worker asks.</summary>
        public ContextMenuAction AllowedActions(MountPointPath path) => Actions().GetAllowedActions(new[] { path }).GetAwaiter().GetResult();

        /// <summary>Runs a command as the IPC worker hands it to the container's handler, what it awaits coming back to the UI thread.</summary>
        public string Run(string command, params MountPointPath[] paths) => Run(command, null, paths);

        /// <summary>
        /// As above; the UI thread keeps running until <paramref name="until"/> holds, for an action that the
        /// handler starts without waiting for it and that comes back to the UI thread (the upload's file picker).
        /// </summary>
        public string Run(string command, Func<bool> until, params MountPointPath[] paths)
        {
            var service = Actions();
            var handler = Build<ContextMenuActionHandler>(new Lazy<IContextMenuActionService>(() => service));
            return DriveAndServiceHelper.OnUiThread(async () =>
            {
                string result = await handler.ExecuteCommandFromExplorer(command, new List<MountPointPath>(paths));
                if (until != null)
                {
                    await Task.Run(() => WaitFor(until));
                }

                return result;
            });
        }

        /// <summary>
        /// The container's action service. Its action factory also takes the conflict window manager,
        /// whose window field needs WPF, so the factories and the service are built from the
        /// container's parts without it, with the files picker of this drive.
        /// </summary>
        private ContextMenuActionService Actions() => Build<ContextMenuActionService>(Build<ContextMenuActionFactory>(ProcessHelper, Build<TransferActionFactory>(Files)));

        /// <summary>Builds T as the container does, with the given parts in place of the container's.</summary>
        public T Build<T>(params object[] parts)
        {
            ConstructorInfo constructor = typeof(T).GetConstructors().Single();
            return (T)constructor.Invoke(constructor.GetParameters().Select(p =>
                parts.FirstOrDefault(p.ParameterType.IsInstanceOfType)
                ?? (p.ParameterType == typeof(IConflictResolutionWindowManager) ? null : Ioc.GetService(p.ParameterType))).ToArray());
        }

        /// <summary>Signs the store's user in for the commands that compare the lock owner with it.</summary>
        public void SignIn() => Ioc.GetInstance<IIdentityService>().AppUser = Store.CurrentUser;

        public static bool WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(50);
            }

            return condition();
        }

        public void Dispose()
        {
            Messenger.Default.Unregister(this);
            Ioc.GetInstance<IIdentityService>().AppUser = null;
        }

        /// <summary>Explorer as the action opens it: the paths it was asked to select.</summary>
        internal sealed class Explorer : IProcessHelper
        {
            public readonly List<string> Selected = new List<string>();

            public void SelectFileInExplorer(string path) => Selected.Add(path);

            public void RestartExplorer()
            {
            }

            public bool IsProcessRunning(string processName, bool currentUserOnly) => false;

            public void KillProcess(string processName, bool currentUserOnly)
            {
            }
        }
    }
}
