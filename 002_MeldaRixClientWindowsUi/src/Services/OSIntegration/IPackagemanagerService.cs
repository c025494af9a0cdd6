/*
 * Installs the app package and reports whether it is already installed.
 */
using System.Threading.Tasks;

namespace MeldaRix.Client.Windows.Ui.Services.OSIntegration
{
    public interface IPackageManagerService
    {
        Task<bool> InstallPackage();
        
        bool IsPackageInstalled();
    }
}
