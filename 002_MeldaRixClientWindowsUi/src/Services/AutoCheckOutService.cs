/*
 * Checks files out automatically when they are opened on a mount point and checks them back in
 * when they are closed, driven by the FileOpen and FileClosed events of the running-files source.
 * A file that has no server Id when opened is parked in a pending set. When an
 * UploadFileCompleteMessage arrives for that path, the check-out is tried again. Nothing happens
 * until Start has attached the handlers; Stop removes them along with the messenger registration.
 */
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Messages;
using MeldaRix.Client.Windows.Cbfs.GPO;
using MeldaRix.Client.Windows.Cbfs.Mount;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Models.Types;
using MeldaRix.Client.Windows.Ui.ContextMenu.Factory;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace MeldaRix.Client.Windows.Ui.Services
{
    public class AutoCheckOutService : IAutoCheckOutService
    {
        private readonly IRunningFiles runningFiles;
        private readonly IInternalActionService internalActionService;
        private readonly IContextMenuActionFactory actionFactory;
        private readonly AutoCheckOutMode checkOutMode;
        private readonly IMessenger messenger;
        private readonly IMountPointService mountPointService;

        /// <summary>
        /// Used as a set of mount paths waiting for an upload to finish; the byte value is always 0
        /// and never read.
        /// </summary>
        private readonly ConcurrentDictionary<MountPointPath, byte> pendingCheckoutFilesPath = new ConcurrentDictionary<MountPointPath, byte>();

        public AutoCheckOutService(IRunningFiles runningFiles, 
            IInternalActionService internalActionService, 
            IContextMenuActionFactory actionFactory,
            AutoCheckOutMode checkOutMode,
            IMountPointService mountPointService,
            IMessenger messenger)
        {
            this.runningFiles = runningFiles;
            this.internalActionService = internalActionService;
            this.actionFactory = actionFactory;
            this.checkOutMode = checkOutMode;
            this.mountPointService = mountPointService;
            this.messenger = messenger;
        }

        /// <summary>
        /// Calling Stop first means a repeated Start does not attach the event handlers or the
        /// messenger registration a second time.
        /// </summary>
        public void Start()
        {
            Stop();
            runningFiles.FileOpen += OnFileOpened;
            runningFiles.FileClosed += OnFileClosed;
            messenger.Register<UploadFileCompleteMessage>(this, HandleOnUploadFileCompleteMessage);
        }

        public void Stop()
        {
            runningFiles.FileOpen -= OnFileOpened;
            runningFiles.FileClosed -= OnFileClosed;
            messenger.Unregister(this);
        }

        /// <summary>
        /// Both handlers start the async work and return at once, so the event source never waits
        /// for the server item lookup or the action.
        /// </summary>
        private void OnFileClosed(object sender, MountPointPath e)
            => CheckIn(e).Forget();

        private void OnFileOpened(object sender, MountPointPath e)
            => CheckOut(e).Forget();

        /// <summary>
        /// If the item lookup fails, nothing is checked in and the path stays in the pending set,
        /// if it was there.
        /// </summary>
        private async Task CheckIn(MountPointPath filePath)
        {
            (var couldGetItem, var file) = await internalActionService.TryGetItem<Models.App.FileSystemFile>(filePath);
            if (!couldGetItem)
            {
                return;
            }

            if (string.IsNullOrEmpty(file.Id)) // This means the file is local or being uploaded, we remove from list if required
            {
                pendingCheckoutFilesPath.TryRemove(filePath, out _);
                return;
            }

            var action = actionFactory.GetCheckIn(file);
            action.Execute().Forget();
        }

        private async Task CheckOut(MountPointPath filePath)
        {
            (var couldGetItem, var file) = await internalActionService.TryGetItem<Models.App.FileSystemFile>(filePath);
            if (!couldGetItem)
            {
                return;
            }

            if (string.IsNullOrEmpty(file.Id)) // This means the file is local or being uploaded, we need to add it to the pending list, so we checkout once the upload is complete
            {
                pendingCheckoutFilesPath.TryAdd(filePath, 0);
                return;
            }

            // Silent mode gets the silent action; every other mode value gets the prompting one.
            var action = checkOutMode == AutoCheckOutMode.Silent ? actionFactory.GetSilentCheckOut(file) : actionFactory.GetCheckOutWithPrompt(file);
            action.Execute().Forget();
        }

        /// <summary>
        /// Only pending paths are handled. TryRemove succeeds once per entry, so a duplicate
        /// completion message triggers no second check-out, and if the file still has no Id,
        /// CheckOut puts it back in the set.
        /// </summary>
        private void HandleOnUploadFileCompleteMessage(UploadFileCompleteMessage message)
        {
            if (mountPointService.TryGetMountPointPath(message.FilePath, out var filePath) &&
                pendingCheckoutFilesPath.TryRemove(filePath, out _))
            {
                CheckOut(filePath).Forget();
            }
        }
    }
}
