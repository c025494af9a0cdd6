/*
 * Wraps package registration. It adds a package from a URI with an external location while
 * reporting progress, and finds the packages a user has installed.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MeldaRix.Client.Windows.Ui.Services.OSIntegration.Abstraction
{
    public interface IPackageManager
    {
        Task<PackageResult> AddPackageByUriAsync(Uri externalLocationUri, Uri packageUri, Action<ProgressNotification> progressCallback);

        IEnumerable<PackageWrapper> FindPackagesForUser(string userSecurityId, string packageName, string packagePublisher);
    }
}
