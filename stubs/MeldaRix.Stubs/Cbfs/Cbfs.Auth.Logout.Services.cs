// Stand-in for the product's sync engine and drive (MeldaRix.Client.Windows.Cbfs.Auth.Logout): the clean-up steps run on logout.
using System.Threading.Tasks;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Cbfs.Content;
using MeldaRix.Client.Windows.Cbfs.Enums;
using MeldaRix.Client.Windows.Cbfs.Local;

namespace MeldaRix.Client.Windows.Cbfs.Auth.Logout
{
    /// <summary>
    /// Gives the clean-up step for a logout reason. It runs while the session is still valid, before
    /// the session is deleted. Every logout resets the per-user services (<see cref="IAppStateService.ClearServices"/>:
    /// queued transfers, the aggregators, open windows, the connector sign-ins, the recovery folder); a reason that
    /// clears the cache (<see cref="LogoutReasonExtensions.ClearsCache"/>) also deletes the local
    /// copies of file contents and the drive's item records, while the other reasons keep them for
    /// the next sign-in.
    /// </summary>
    public class LogoutActionFactory : ILogoutActionFactory
    {
        private readonly IFileContentService fileContentService;
        private readonly ILocalItemService localItemService;
        private readonly IAppStateService appStateService;

        public LogoutActionFactory(IFileContentService fileContentService, ILocalItemService localItemService, IAppStateService appStateService)
        {
            this.fileContentService = fileContentService;
            this.localItemService = localItemService;
            this.appStateService = appStateService;
        }

        public ILogoutAction GetLogoutAction(LogoutReason logoutReason)
        {
            return logoutReason.ClearsCache()
                ? (ILogoutAction)new ClearCacheLogoutAction(fileContentService, localItemService, appStateService)
                : new PreserveCacheLogoutAction(appStateService);
        }
    }

    /// <summary>Resets the per-user services; the content cache and the item records stay.</summary>
    public class PreserveCacheLogoutAction : ILogoutAction
    {
        private readonly IAppStateService appStateService;

        public PreserveCacheLogoutAction(IAppStateService appStateService)
        {
            this.appStateService = appStateService;
        }

        public Task ExecuteAsync()
        {
            appStateService.ClearServices();
            return Task.CompletedTask;
        }
    }

    /// <summary>Resets the per-user services and deletes the content cache and the drive's item records.</summary>
    public class ClearCacheLogoutAction : ILogoutAction
    {
        private readonly IFileContentService fileContentService;
        private readonly ILocalItemService localItemService;
        private readonly IAppStateService appStateService;

        public ClearCacheLogoutAction(IFileContentService fileContentService, ILocalItemService localItemService, IAppStateService appStateService)
        {
            this.fileContentService = fileContentService;
            this.localItemService = localItemService;
            this.appStateService = appStateService;
        }

        public async Task ExecuteAsync()
        {
            appStateService.ClearServices();
            fileContentService.Clear(FileSystemUnloadMode.ClearDiskCache);
            await localItemService.ClearCache().ConfigureAwait(false);
        }
    }
}
