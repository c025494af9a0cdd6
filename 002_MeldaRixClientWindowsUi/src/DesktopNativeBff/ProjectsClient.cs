/*
 * Fetches the project list from the desktop BFF client with one GET query, and turns any exception
 * into a logged error and a null result.
 */
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Windows.Cbfs.DesktopNativeBff;
using MeldaRix.Client.Windows.Models.Projects;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using IProjectsClient = MeldaRix.Client.Windows.Cbfs.DesktopNativeBff.IProjectsClient;

namespace MeldaRix.Client.Windows.Ui.DesktopNativeBff
{
    internal class ProjectsClient : IProjectsClient
    {
        private readonly ILogger loggingService;
        private readonly IDesktopNativeBffClient bffClient;

        private const string LogTag = "[ProjectsClient]";

        public ProjectsClient(ILogger loggingService, IDesktopNativeBffClient bffClient)
        {
            this.loggingService = loggingService;
            this.bffClient = bffClient;
        }

        /// <summary>
        /// Callers must check for null, because a failed request returns null instead of throwing,
        /// while a successful one returns whatever the BFF client deserialized.
        /// </summary>
        public async Task<IEnumerable<Project>> GetProjects()
        {
            // The relative endpoint is passed unchanged to the BFF client.
            var endpoint = $"io/projects/projects/";

            try
            {
                var projects = await bffClient.ExecuteQuery<IEnumerable<Project>>(HttpMethod.Get,
                                                                     endpoint);
                return projects;
            }
            catch (Exception e)
            {
                // The exception is logged in full, and the caller only sees null.
                loggingService.Error(e, $" [ProjectsClient]: Get projects failed");
                return null;
            }
        }
    }
}
