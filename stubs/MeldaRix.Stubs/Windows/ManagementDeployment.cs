// Stand-in for the WinRT package manager (Windows.Management.Deployment), which no package serves for net48.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace Windows.Management.Deployment
{
    public enum DeploymentProgressState
    {
        Queued = 0,
        Processing = 1
    }

    public struct DeploymentProgress
    {
        public DeploymentProgressState state;
        public uint percentage;

        public DeploymentProgress(DeploymentProgressState state, uint percentage)
        {
            this.state = state;
            this.percentage = percentage;
        }
    }

    public sealed class AddPackageOptions
    {
        public Uri ExternalLocationUri { get; set; }
    }

    public sealed class DeploymentResult
    {
        internal DeploymentResult(bool isRegistered, string errorText, Exception extendedErrorCode)
        {
            this.IsRegistered = isRegistered;
            this.ErrorText = errorText;
            this.ExtendedErrorCode = extendedErrorCode;
        }

        public bool IsRegistered { get; }

        public string ErrorText { get; }

        public Exception ExtendedErrorCode { get; }
    }

    public sealed class PackageId
    {
        internal PackageId(string name, string publisher, string version)
        {
            this.Name = name;
            this.Publisher = publisher;
            this.Version = version;
        }

        public string Name { get; }

        public string Publisher { get; }

        public string Version { get; }

        /// <summary>
        /// On Windows the full name also carries the architecture, resource id and publisher id;
        /// this stub builds it from the name and version alone.
        /// </summary>
        public string FullName => $"{this.Name}_{this.Version}";
    }

    public sealed class Package
    {
        internal Package(PackageId id, Uri externalLocation)
        {
            this.Id = id;
            this.ExternalLocation = externalLocation;
        }

        public PackageId Id { get; }

        public Uri ExternalLocation { get; }
    }

    /// <summary>
    /// A running deployment; <see cref="AsTask"/> awaits it and reports its progress.
    /// </summary>
    public sealed class DeploymentOperation
    {
        private readonly Func<IProgress<DeploymentProgress>, DeploymentResult> work;

        internal DeploymentOperation(Func<IProgress<DeploymentProgress>, DeploymentResult> work)
        {
            this.work = work;
        }

        public Task<DeploymentResult> AsTask(IProgress<DeploymentProgress> progress)
        {
            // The work starts only when AsTask is called, and runs again on each call. A WinRT
            // deployment operation starts when it is created.
            return Task.Run(() => this.work(progress));
        }

        public Task<DeploymentResult> AsTask()
        {
            return this.AsTask(null);
        }
    }

    /// <summary>
    /// Registers packages for the current user. A package file is read for the identity in its
    /// AppxManifest.xml; registrations last for the life of the process.
    /// </summary>
    public class PackageManager
    {
        private static readonly List<Package> Registered = new List<Package>();

        public DeploymentOperation AddPackageByUriAsync(Uri packageUri, AddPackageOptions options)
        {
            return new DeploymentOperation(progress =>
            {
                progress?.Report(new DeploymentProgress(DeploymentProgressState.Queued, 0));
                if (packageUri == null || !packageUri.IsAbsoluteUri || !packageUri.IsFile || !File.Exists(packageUri.LocalPath))
                {
                    var missing = new FileNotFoundException("The package file was not found.", packageUri?.ToString());
                    return new DeploymentResult(false, missing.Message, missing);
                }

                progress?.Report(new DeploymentProgress(DeploymentProgressState.Processing, 50));
                PackageId id;
                try
                {
                    id = ReadIdentity(packageUri.LocalPath);
                }
                catch (Exception ex) when (ex is InvalidDataException || ex is IOException || ex is System.Xml.XmlException)
                {
                    return new DeploymentResult(false, "The package could not be read: " + ex.Message, ex);
                }

                // The stub only records the manifest identity in a static list that lasts for the
                // process. Windows installs and registers the package itself.
                lock (Registered)
                {
                    Registered.RemoveAll(p => p.Id.Name == id.Name && p.Id.Publisher == id.Publisher);
                    Registered.Add(new Package(id, options?.ExternalLocationUri));
                }

                progress?.Report(new DeploymentProgress(DeploymentProgressState.Processing, 100));
                return new DeploymentResult(true, string.Empty, null);
            });
        }

        public IEnumerable<Package> FindPackagesForUser(string userSecurityId, string packageName, string packagePublisher)
        {
            // userSecurityId is ignored in this stub. On Windows it selects the user whose
            // packages are searched, with an empty string meaning the current user.
            lock (Registered)
            {
                return Registered
                    .Where(p => string.Equals(p.Id.Name, packageName, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(p.Id.Publisher, packagePublisher, StringComparison.OrdinalIgnoreCase))
                    .ToList();
            }
        }

        private static PackageId ReadIdentity(string packagePath)
        {
            using (var archive = ZipFile.OpenRead(packagePath))
            {
                var entry = archive.Entries.FirstOrDefault(e => string.Equals(e.FullName, "AppxManifest.xml", StringComparison.OrdinalIgnoreCase))
                    ?? throw new InvalidDataException("The package has no AppxManifest.xml.");
                using (var stream = entry.Open())
                {
                    var identity = XDocument.Load(stream).Descendants().FirstOrDefault(e => e.Name.LocalName == "Identity")
                        ?? throw new InvalidDataException("The manifest has no Identity element.");
                    return new PackageId((string)identity.Attribute("Name"), (string)identity.Attribute("Publisher"), (string)identity.Attribute("Version") ?? "0.0.0.0");
                }
            }
        }
    }
}
