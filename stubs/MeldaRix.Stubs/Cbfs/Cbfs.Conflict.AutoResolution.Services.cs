// Stand-in for the product's sync engine and drive (MeldaRix.Client.Windows.Cbfs.Conflict): resolving upload conflicts without asking the user.
using System;
using System.IO;
using System.Threading.Tasks;
using MeldaRix.Api.Client;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Cbfs.Mount;
using MeldaRix.Client.Windows.Cbfs.RemoteAction;
using MeldaRix.Client.Windows.Cbfs.RemoteAction.Actions;
using MeldaRix.Client.Windows.Models.Enums;
using MeldaRix.Client.Windows.Models.Types;

namespace MeldaRix.Client.Windows.Cbfs.Conflict
{
    /// <summary>
    /// Applies the resolution the user configured (kept in the settings store) to a conflicted
    /// upload, and drops a conflict with oneself: one where the server's file already holds the
    /// same content as the local file. A resolution that fails leaves the conflict for the user.
    /// </summary>
    public class AutoConflictResolutionService : IAutoConflictResolutionService
    {
        public const string ResolutionTypeSettingKey = "AutoConflictResolutionType";

        private readonly IConflictResolutionService conflictResolutionService;
        private readonly IConflictDetectionService conflictDetectionService;
        private readonly IRemoteActionQueue remoteActionQueue;
        private readonly IMountPointService mountPointService;
        private readonly IMeldaRixClient client;
        private readonly ISettingsProvider settingsProvider;

        public AutoConflictResolutionService(
            IConflictResolutionService conflictResolutionService,
            IConflictDetectionService conflictDetectionService,
            IRemoteActionQueue remoteActionQueue,
            IMountPointService mountPointService,
            IMeldaRixClient client,
            ISettingsProvider settingsProvider)
        {
            this.conflictResolutionService = conflictResolutionService;
            this.conflictDetectionService = conflictDetectionService;
            this.remoteActionQueue = remoteActionQueue;
            this.mountPointService = mountPointService;
            this.client = client;
            this.settingsProvider = settingsProvider;
        }

        public FileConflictResolutionType ConfiguredResolutionType
        {
            get
            {
                if (settingsProvider.TryGetValue(ResolutionTypeSettingKey, out object stored) && stored != null)
                {
                    if (stored is FileConflictResolutionType type)
                    {
                        return type;
                    }

                    if (Enum.TryParse(stored.ToString(), out FileConflictResolutionType parsed) && Enum.IsDefined(typeof(FileConflictResolutionType), parsed))
                    {
                        return parsed;
                    }
                }

                return FileConflictResolutionType.Prompt;
            }

            set
            {
                settingsProvider[ResolutionTypeSettingKey] = value.ToString();
                settingsProvider.Save();
            }
        }

        public bool TryResolve(UploadFile uploadFile)
        {
            if (uploadFile == null)
            {
                return false;
            }

            Func<Task> resolution;
            switch (ConfiguredResolutionType)
            {
                case FileConflictResolutionType.SaveACopy:
                    resolution = () => conflictResolutionService.SaveACopy(uploadFile);
                    break;
                case FileConflictResolutionType.Overwrite:
                    resolution = () => conflictResolutionService.Overwrite(uploadFile);
                    break;
                case FileConflictResolutionType.Discard:
                    resolution = () => conflictResolutionService.Discard(uploadFile);
                    break;
                default:
                    return false;
            }

            try
            {
                Task.Run(resolution).GetAwaiter().GetResult();
                return true;
            }
            catch (Exception e) when (e is IOException || e is InvalidOperationException || e is UnauthorizedAccessException || e is Api.Client.Exceptions.ODataException)
            {
                return false;
            }
        }

        public bool TryResolveConflictWithSelf(UploadFile uploadFile)
        {
            if (uploadFile == null || !DriveStore.TryGetInternalPath(mountPointService, uploadFile.Path, out InternalPath path)
                || !DriveStore.TryGetLocalPath(mountPointService, path, out string localPath) || !System.IO.File.Exists(localPath))
            {
                return false;
            }

            bool same;
            try
            {
                same = Task.Run(() => HasSameContent(path, localPath)).GetAwaiter().GetResult();
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is Api.Client.Exceptions.ODataException)
            {
                return false;
            }

            if (!same)
            {
                return false;
            }

            (conflictDetectionService as ConflictDetectionService)?.RemoveConflict(uploadFile.Id);
            (remoteActionQueue as RemoteActionQueue)?.Complete(uploadFile);
            return true;
        }

        private async Task<bool> HasSameContent(InternalPath path, string localPath)
        {
            if (!(await DriveStore.FindByPathAsync(client, path).ConfigureAwait(false) is Api.Client.Models.File remote))
            {
                return false;
            }

            using (var local = new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (Stream content = await client.ExecuteAsync(client.Items.Download(remote.url ?? client.Items.GetEntityUriFromId(remote.Id))).ConfigureAwait(false))
            {
                var serverCopy = new MemoryStream();
                await content.CopyToAsync(serverCopy).ConfigureAwait(false);
                if (serverCopy.Length != local.Length)
                {
                    return false;
                }

                serverCopy.Position = 0;
                int a;
                while ((a = local.ReadByte()) != -1)
                {
                    if (a != serverCopy.ReadByte())
                    {
                        return false;
                    }
                }

                return true;
            }
        }
    }
}
