// Stand-in for the product's shared client services (MeldaRix.Client.Services), which are not in this repo:
// the application state and the remote wipe of the client's local data.
using System;
using System.IO.Abstractions;
using System.Threading.Tasks;

namespace MeldaRix.Client.Services
{
    /// <summary>
    /// Starts and stops the services that run while a user is signed in.
    /// </summary>
    public interface IAppStateService
    {
        void StartServices();

        /// <summary>
        /// Resets the signed-in user's services on sign-out, so the next sign-in starts them again.
        /// </summary>
        void ClearServices();

        Task StopServices();
    }

    /// <summary>
    /// Wipes the client's local data when the account asked for it.
    /// </summary>
    public interface IRemoteWipeService
    {
        event EventHandler<RemoteWipeService.RemoteWipeStartedEventArgs> RemoteWipeStarted;

        event EventHandler RemoteWipeFinished;

        Task CheckAndPerformRemoteWipeIfNeeded();

        /// <summary>
        /// Wipes when a wipe is pending; true when it wiped.
        /// </summary>
        Task<bool> PerformRemoteWipe();
    }

    /// <summary>
    /// A wipe is pending while the setting <see cref="PendingSettingKey"/> is true. Wiping deletes
    /// the client's local storage folder and clears the setting.
    /// </summary>
    public class RemoteWipeService : IRemoteWipeService
    {
        public const string PendingSettingKey = "RemoteWipePending";

        private readonly ISettingsProvider settings;
        private readonly IFileSystem fileSystem;

        public RemoteWipeService(ISettingsProvider settings, IFileSystem fileSystem)
        {
            this.settings = settings ?? throw new ArgumentNullException(nameof(settings));
            this.fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
        }

        public event EventHandler<RemoteWipeStartedEventArgs> RemoteWipeStarted;

        public event EventHandler RemoteWipeFinished;

        public bool IsWipePending => settings.TryGetValue(PendingSettingKey, out bool pending) && pending;

        public async Task CheckAndPerformRemoteWipeIfNeeded()
        {
            await PerformRemoteWipe().ConfigureAwait(false);
        }

        public async Task<bool> PerformRemoteWipe()
        {
            if (!IsWipePending)
            {
                return false;
            }

            // Listeners say whether they restart the app (after a logout) before the data goes.
            var started = RemoteWipeStarted;
            if (started != null)
            {
                var args = new RemoteWipeStartedEventArgs();
                started(this, args);
                await args.IsRestarting.Task.ConfigureAwait(false);
            }

            var folder = settings.LocalStorageRootDirectoryPath;
            if (!string.IsNullOrEmpty(folder) && fileSystem.Directory.Exists(folder))
            {
                fileSystem.Directory.Delete(folder, recursive: true);
            }

            settings.Remove(PendingSettingKey);
            settings.Save();
            RemoteWipeFinished?.Invoke(this, EventArgs.Empty);
            return true;
        }

        public class RemoteWipeStartedEventArgs : EventArgs
        {
            /// <summary>
            /// Set by the listener: true when a logout and restart follow.
            /// </summary>
            public TaskCompletionSource<bool> IsRestarting { get; } = new TaskCompletionSource<bool>();
        }
    }
}
