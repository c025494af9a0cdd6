// Stand-in for the product's sync engine and drive (MeldaRix.Client.Windows.Cbfs.DesktopNativeBff), which is not in this repo.
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace MeldaRix.Client.Windows.Cbfs.DesktopNativeBff
{
    /// <summary>Calls the desktop back end.</summary>
    public interface IDesktopNativeBffClient
    {
        Task<TResult> ExecuteQuery<TResult>(HttpMethod method, string url, bool needAnonToken = false, Dictionary<string, string> parameters = default!, CancellationToken ct = default);

        Task LogoutAsync(CancellationToken ct = default);

        void SetToken(MeldaRix.Api.Client.Security.Authentication.OAuth2.OAuthToken newToken);

        Task<MeldaRix.Api.Client.Security.Authentication.OAuth2.OAuthToken> GetTokenAsync();
    }

    /// <summary>Asks the back end whether a client version has reached its end of life.</summary>
    public interface IEndOfLifeClient
    {
        Task<bool> GetEOLFlag(string toolName, string toolVersion);
    }

    /// <summary>Reads the user's projects.</summary>
    public interface IProjectsClient
    {
        Task<IEnumerable<MeldaRix.Client.Windows.Models.Projects.Project>> GetProjects();
    }

    /// <summary>Calls the storage service through the desktop back end (the client's StorageClient implements it).</summary>
    public interface IStorageClient
    {
    }
}
