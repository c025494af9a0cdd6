// Stand-in for the product's sync engine and drive (MeldaRix.Client.Windows.Cbfs.Auth.Logout): the clean-up steps run on logout.
using System.Threading.Tasks;
using MeldaRix.Client.Windows.Cbfs.ConnectorAuth;
using MeldaRix.Client.Windows.Cbfs.Content;
using MeldaRix.Client.Windows.Cbfs.Enums;
using MeldaRix.Client.Windows.Cbfs.Local;

namespace MeldaRix.Client.Windows.Cbfs.Auth.Logout
{
    /// <summary>
    /// Gives the clean-up step for a logout reason. It runs while the session is still valid, before
    /// the session is deleted. Every logout forgets the connector sign-ins of the user; a reason that
    /// clears the cache (<see cref="LogoutReasonExtensions.ClearsCache"/>) also deletes the local
    /// copies of file contents and the drive's item records, while the other reasons keep them for
    /// the next sign-in.
    /// </summary>
    public class LogoutActionFactory : ILogoutActionFactory
    {
        private readonly IFileContentService fileContentService;
        private readonly ILocalItemService localItemService;
        private readonly IConnectorAuthCache connectorAuthCache;

        public LogoutActionFactory(IFileContentService fileContentService, ILocalItemService localItemService, IConnectorAuthCache connectorAuthCache)
        {
            this.fileContentService = fileContentService;
            this.localItemService = localItemService;
            this.connectorAuthCache = connectorAuthCache;
        }

        public ILogoutAction GetLogoutAction(LogoutReason logoutReason)
        {
            return logoutReason.ClearsCache()
                ? (ILogoutAction)new ClearCacheLogoutAction(fileContentService, localItemService, connectorAuthCache)
                : new PreserveCacheLogoutAction(connectorAuthCache);
        }
    }

    /// <summary>Forgets the connector sign-ins; the content cache and the item records stay.</summary>
    public class PreserveCacheLogoutAction : ILogoutAction
    {
        private readonly IConnectorAuthCache connectorAuthCache;

        public PreserveCacheLogoutAction(IConnectorAuthCache connectorAuthCache)
        {
            this.connectorAuthCache = connectorAuthCache;
        }

        public Task ExecuteAsync()
        {
            connectorAuthCache.ClearAll();
            return Task.CompletedTask;
        }
    }

    /// <summary>Forgets the connector sign-ins and deletes the content cache and the drive's item records.</summary>
    public class ClearCacheLogoutAction : ILogoutAction
    {
        private readonly IFileContentService fileContentService;
        private readonly ILocalItemService localItemService;
        private readonly IConnectorAuthCache connectorAuthCache;

        public ClearCacheLogoutAction(IFileContentService fileContentService, ILocalItemService localItemService, IConnectorAuthCache connectorAuthCache)
        {
            this.fileContentService = fileContentService;
            this.localItemService = localItemService;
            this.connectorAuthCache = connectorAuthCache;
        }

        public async Task ExecuteAsync()
        {
            connectorAuthCache.ClearAll();
            fileContentService.Clear(FileSystemUnloadMode.ClearDiskCache);
            await localItemService.ClearCache().ConfigureAwait(false);
        }
    }
}
