// Stand-in for the product's project models (MeldaRix.Client.Windows.Models.Projects), which are not in this repo.
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MeldaRix.Client.Windows.Models.Projects
{
    /// <summary>
    /// A project of the user, as the desktop backend lists it.
    /// </summary>
    public class Project
    {
        public string Id { get; set; }

        public string Name { get; set; }
    }

    /// <summary>
    /// Reads the user's projects from the desktop backend.
    /// </summary>
    public interface IProjectsClient
    {
        Task<IEnumerable<Project>> GetProjects();
    }
}
