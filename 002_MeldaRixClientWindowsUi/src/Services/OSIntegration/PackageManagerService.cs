/*
 * Installs and detects a sparse MSIX package that ships beside the app's binaries. Both public
 * operations first check IsValidOS and return false on older Windows versions. IsPackageInstalled
 * looks up the current user's packages by the fixed name and publisher. InstallPackage registers
 * the .msix from the app base directory, using that directory as the external location. On success
 * it tells Explorer that associations changed. Errors inside install and lookup are logged and
 * turned into false or an empty name rather than thrown.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Windows.Cbfs.Explorer;
using MeldaRix.Client.Windows.Cbfs.Helpers;
using MeldaRix.Client.Windows.Ui.Services.OSIntegration.Abstraction;

namespace MeldaRix.Client.Windows.Ui.Services.OSIntegration
{
    public class PackageManagerService : IPackageManagerService
    {
        private static readonly string LogTag = $"[{nameof(PackageManagerService)}]";
        private const string PackageFileName = "MeldaRix.msix";
        private const string PackageName = "MeldaRix.Windows.ContextMenu";

        //IMPORTANT: this needs to be equal to the hardcoded value in the appxmanifest
        private const string Publisher = "CN=PROGRESS SOFTWARE CORPORATION, O=PROGRESS SOFTWARE CORPORATION, "
            + "L=Burlington, S=Massachusetts, C=US, OID.1.3.6.1.4.1.311.60.2.1.2=Delaware, OID.1.3.6.1.4.1.311.60.2.1.3=US, "
            + "SERIALNUMBER=5743582, OID.2.5.4.15=Private Organization";

        private readonly ILogger logger;
        private readonly IExplorerNotifier explorerNotifier;
        private readonly IPackageManager packageManager;
        private readonly IEnvironmentHelper environmentHelper;

        /// <summary>
        /// The app folder serves as the external location, and the package file is expected
        /// directly inside it as MeldaRix.msix.
        /// </summary>
        public string ExternalLocation => AppContext.BaseDirectory;
        public string PackageFullPath => Path.Combine(ExternalLocation, PackageFileName);

        public PackageManagerService(IPackageManager packageManager, IExplorerNotifier explorerNotifier,
            IEnvironmentHelper environmentHelper, ILogger logger)
        {
            this.packageManager = packageManager;
            this.explorerNotifier = explorerNotifier;
            this.environmentHelper = environmentHelper;
            this.logger = logger;
        }

        public bool IsPackageInstalled()
        {
            if (!IsValidOS())
            {
                logger.Warn($"{LogTag} OS version {this.environmentHelper.GetWindowsVersion()} does not support sparse packages");
                return false;
            }

            // The result is true only when a non-blank full name was found. A lookup that threw
            // also yields an empty name, and so false.
            return !string.IsNullOrWhiteSpace(GetInstalledPackageFullName(PackageName, Publisher));
        }
        
        public Task<bool> InstallPackage()
        {
            if (!IsValidOS())
            {
                logger.Warn($"{LogTag} OS version {this.environmentHelper.GetWindowsVersion()} does not support installing sparse packages");
                // Task.FromResult keeps the Task signature without entering the async install
                // path.
                return Task.FromResult(false);
            }
            return InstallPackageInternal(ExternalLocation, PackageFullPath);
        }

        private async Task<bool> InstallPackageInternal(string externalLocation, string sparsePackagePath)
        {
            // This stays false unless the deployment reports IsRegistered, so any exception or
            // failed result yields false.
            var registered = false;

            try
            {
                logger.Info($"{LogTag} Installing package: external location {externalLocation} and MSIX file {sparsePackagePath}");

                // Absolute paths such as the base directory become file URIs. A path that cannot
                // be parsed throws here and is caught below.
                var externalLocationUri = new Uri(externalLocation);
                var sparsePackageUri = new Uri(sparsePackagePath);

                var result = await this.packageManager.AddPackageByUriAsync(externalLocationUri, sparsePackageUri,
                    progressCallback: args =>
                    {
                        logger.Info($"{LogTag} Deployment progress: {args.State} {args.Percentage}%");
                    });

                if (result.IsRegistered)
                {
                    registered = true;
                    logger.Info($"{LogTag} Package installation succeeded!");

                    // Explorer is notified only after a successful registration.
                    this.explorerNotifier.NotifyAssociationChange();
                }
                else
                {
                    // The deployment's extended error is passed to the logger as the exception,
                    // alongside the error text.
                    logger.Error(result.ExtendedErrorCode, $"{LogTag} Package installation failed: '{result.ErrorText}'");
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"{LogTag} Exception while installing package");
            }

            return registered;
        }

        /// <summary>
        /// Retrieves the full name of the installed package with the specified package name and publisher.
        /// </summary>
        /// <param name="packageName">The name of the package to search for.</param>
        /// <param name="publisher">The publisher of the package to search for.</param>
        /// <returns>The full name of the installed package if found; otherwise, an empty string.</returns>
        private string GetInstalledPackageFullName(string packageName, string publisher)
        {
            try
            {
                // An empty user security id asks the package manager for the current user's
                // packages.
                var packages = this.packageManager.FindPackagesForUser(string.Empty, packageName, publisher);
                // Any and First enumerate the sequence separately. When several packages match,
                // the first one is used.
                if (packages.Any())
                {
                    var package = packages.First();
                    logger.Info($"{LogTag} Found package '{package.FullName}'");
                    return package.FullName;
                }
                else
                {
                    logger.Info($"{LogTag} package {packageName} by {publisher} not found");
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"{LogTag} Caught exception getting package full name");
            }

            return string.Empty;
        }
        
        private bool IsValidOS()
        {
            //Only support Win 11
            var version = this.environmentHelper.GetWindowsVersion();
            if (version.Major < 10)
            {
                return false;
            }
            
            // For example, 10.0.19045 is rejected and 10.0.22621 is accepted. Any version with a
            // major above 10, or 10 with a minor above 0, passes.
            if (version is { Major: 10, Minor: 0, Build: < 22000 })
            {
                return false;
            }
            
            return true;
        }
    }
}
