/*
 * Thin adapter over the WinRT PackageManager that exposes two deployment calls through
 * IPackageManager. It converts WinRT results, packages and progress into the plain PackageResult,
 * PackageWrapper and ProgressNotification types, so callers never touch WinRT deployment types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MeldaRix.Client.Windows.Ui.Services.OSIntegration.Abstraction
{
    public class PackageManagerWrapper : IPackageManager
    {
        /// <summary>
        /// One PackageManager is created per wrapper instance and reused for every call.
        /// </summary>
        private readonly global::Windows.Management.Deployment.PackageManager packageManager = new();
        
        public async Task<PackageResult> AddPackageByUriAsync(Uri externalLocationUri, Uri packageUri, Action<ProgressNotification> progressCallback)
        {
            // The external location URI is the folder that holds the package's files outside the
            // package itself.
            var packageUriOptions = new global::Windows.Management.Deployment.AddPackageOptions() { ExternalLocationUri = externalLocationUri };
            // Each WinRT progress report becomes a notification holding the state's enum name and
            // its percentage. A null callback is ignored. Progress<T> posts reports to the
            // synchronization context captured when it is constructed.
            var progressHandler = new Progress<global::Windows.Management.Deployment.DeploymentProgress>(p =>
            {
                var notification = new ProgressNotification(p.state.ToString(), p.percentage);
                progressCallback?.Invoke(notification);
            });
            
            // AsTask bridges the WinRT async operation to a Task and routes progress through
            // progressHandler.
            var result = await packageManager.AddPackageByUriAsync(packageUri, packageUriOptions).AsTask(progressHandler);
            return new PackageResult
            {
                IsRegistered = result.IsRegistered,
                ErrorText = result.ErrorText,
                ExtendedErrorCode = result.ExtendedErrorCode
            };
        }

        public IEnumerable<PackageWrapper> FindPackagesForUser(string userSecurityId, string packageName, string packagePublisher)
        {
            // The Select is deferred, so the FullName projection reruns each time the result is
            // enumerated. Only FullName is copied from each package.
            return packageManager.FindPackagesForUser(userSecurityId, packageName, packagePublisher).Select(package => new PackageWrapper
            {
                FullName = package.Id.FullName
            });
        }
    }
}
