using System;
using System.Net.Http;
using System.Threading.Tasks;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Windows.Cbfs.DesktopNativeBff;
using MeldaRix.Client.Windows.Cbfs.Extensions;

namespace MeldaRix.Client.Windows.Ui.DesktopNativeBff
{
    /// <inheritdoc />
    public class EndOfLifeClient : IEndOfLifeClient
    {
        private readonly ILogger loggingService;
        private readonly IDesktopNativeBffClient bffClient;
        private const string LogTag = "[EndOfLifeClient]";

        /// <summary>
        /// Constructor
        /// </summary>
        public EndOfLifeClient(ILogger loggingService, IDesktopNativeBffClient bffClient)
        {
            this.loggingService = loggingService;
            this.bffClient = bffClient;
        }

        /// <inheritdoc />
        public async Task<bool> GetEOLFlag(string toolName, string toolVersion)
        {
            // Name and version are put into the query string as they are, without escaping.
            var url = $"api/v1/eol?toolName={toolName}&toolVersion={toolVersion}";
            try
            {
                // Any failure, including the retry limit, a bad token or cancellation, is caught
                // below and reported as not end-of-life. Before sign-in there is no user token, so
                // the query then goes with the anonymous token.
                var signedIn = (await this.bffClient.GetTokenAsync()).IsOidcToken();
                return await this.bffClient.ExecuteQuery<bool>(HttpMethod.Get, url, !signedIn);
            }
            catch (Exception e)
            {
                loggingService.Error(e, $"{LogTag}: Get EOL flag failed");
                // On failure the tool is treated as still supported.
                return false;//default value
            }
        }
    }
}
