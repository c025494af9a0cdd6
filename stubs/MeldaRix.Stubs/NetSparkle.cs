// Stand-in for the product's updater library (MeldaRix.Client.Windows.NetSparkle), which is not in this repo.
// Reads a Sparkle RSS appcast, picks the newest allowed item, downloads its installer and checks its DSA signature.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Xml.Linq;

namespace MeldaRix.Client.Windows.NetSparkle
{
    public class NetSparkleConfiguration
    {
        public NetSparkleConfiguration(string appCastUrl)
        {
            AppCastUrl = appCastUrl;
        }

        /// <summary>
        /// The version counted as installed is read from <paramref name="referenceAssembly"/> (a file path),
        /// or taken from <paramref name="installedVersion"/>; with both null it is the entry assembly's.
        /// </summary>
        public NetSparkleConfiguration(string appCastUrl, string referenceAssembly, string installedVersion)
            : this(appCastUrl)
        {
            ReferenceAssembly = referenceAssembly;
            InstalledVersion = installedVersion;
        }

        public string AppCastUrl { get; }
        public string ReferenceAssembly { get; }
        public string InstalledVersion { get; }
        public string InstallerMsiCommandLineArgs { get; set; }
        public string InstallerExeCommandLineArgs { get; set; }
        public Version CanaryMaxVersion { get; set; }
        public bool RestartAppAfterUpdate { get; set; }
        public bool RequireDsaSignatureCheck { get; set; }
        public string DsaPublicKeyPath { get; set; }
        public string InstallerDirectory { get; set; }
        public bool EnableSilentMode { get; set; }
        public IWebProxy WebProxy { get; set; }
        public string DotNetVersion { get; set; }
    }

    public class NetSparkleAppCastItem
    {
        /// <summary>The version installed when the appcast was read.</summary>
        public string AppVersionInstalled { get; set; }
        public string Version { get; set; }
        public string ReleaseNotesLink { get; set; }
        public string DownloadLink { get; set; }
        public string DsaSignature { get; set; }
    }

    public class UpdateAvailableEventArgs : EventArgs
    {
        public UpdateAvailableEventArgs(NetSparkleAppCastItem updateItem)
        {
            UpdateItem = updateItem;
        }

        public NetSparkleAppCastItem UpdateItem { get; }
    }

    public class DownloadCompletedEventArgs : EventArgs
    {
        public DownloadCompletedEventArgs(bool success, string installerTempPath, Exception exception = null)
        {
            Success = success;
            InstallerTempPath = installerTempPath;
            Exception = exception;
        }

        public bool Success { get; }
        public string InstallerTempPath { get; }
        public Exception Exception { get; }
    }

    public class NetSparkleLoggingEventArgs : EventArgs
    {
        public NetSparkleLogging.LogLevel Level { get; set; }
        public string Message { get; set; }
        public Exception Exception { get; set; }
    }

    public static class NetSparkleLogging
    {
        public enum LogLevel
        {
            Fatal,
            Error,
            Warn,
            Info,
            Debug,
            Trace
        }

        public static event EventHandler<NetSparkleLoggingEventArgs> LogEvent;

        internal static void Log(LogLevel level, string message, Exception exception = null)
        {
            LogEvent?.Invoke(null, new NetSparkleLoggingEventArgs { Level = level, Message = message, Exception = exception });
        }
    }

    public class NetSparkle : IDisposable
    {
        private static readonly XNamespace SparkleNs = "http://www.andymatuschak.org/xml-namespaces/sparkle";
        private readonly NetSparkleConfiguration config;
        private readonly WebClient webClient;
        private readonly object loopLock = new object();
        private Timer loopTimer;

        public NetSparkle(NetSparkleConfiguration config)
        {
            this.config = config;
            webClient = new WebClient { Proxy = config.WebProxy };
            webClient.Headers[HttpRequestHeader.UserAgent] = $"MeldaRixService ({config.DotNetVersion})";
            webClient.DownloadProgressChanged += (sender, args) => DownloadProgressChangedEvent?.Invoke(this, args);
        }

        public event EventHandler<DownloadProgressChangedEventArgs> DownloadProgressChangedEvent;
        public event EventHandler<DownloadCompletedEventArgs> DownloadCompletedEvent;
        public event EventHandler<UpdateAvailableEventArgs> UpdateAvailableEvent;

        public bool AlreadyDisposed { get; private set; }

        /// <summary>Only versions up to this one are offered from now on.</summary>
        public void SetCanaryMaxVersion(Version canaryMaxVersion)
        {
            config.CanaryMaxVersion = canaryMaxVersion;
        }

        /// <summary>
        /// Checks the appcast every <paramref name="frequency"/> (first at once if <paramref name="doInitialCheck"/>)
        /// and raises <see cref="UpdateAvailableEvent"/> when a newer allowed version is found.
        /// </summary>
        public void StartLoop(bool doInitialCheck, TimeSpan frequency)
        {
            lock (loopLock)
            {
                loopTimer?.Dispose();
                loopTimer = new Timer(_ => CheckOnce(), null, doInitialCheck ? TimeSpan.Zero : frequency, frequency);
            }
        }

        public void StopLoop()
        {
            lock (loopLock)
            {
                loopTimer?.Dispose();
                loopTimer = null;
            }
        }

        /// <summary>Starts the downloaded installer with the configured command line arguments.</summary>
        public void InstallNewVersion(string installerPath)
        {
            var startInfo = string.Equals(Path.GetExtension(installerPath), ".msi", StringComparison.OrdinalIgnoreCase)
                ? new ProcessStartInfo("msiexec.exe", $"/i \"{installerPath}\" {config.InstallerMsiCommandLineArgs}")
                : new ProcessStartInfo(installerPath, config.InstallerExeCommandLineArgs ?? string.Empty);
            startInfo.UseShellExecute = false;
            NetSparkleLogging.Log(NetSparkleLogging.LogLevel.Info, $"Starting installer: {startInfo.FileName} {startInfo.Arguments}");
            Process.Start(startInfo);
        }

        private void CheckOnce()
        {
            try
            {
                if (IsUpdateRequired(out var latestVersion))
                {
                    UpdateAvailableEvent?.Invoke(this, new UpdateAvailableEventArgs(latestVersion));
                }
            }
            catch (Exception exception)
            {
                NetSparkleLogging.Log(NetSparkleLogging.LogLevel.Error, "Update check failed", exception);
            }
        }

        private Version GetInstalledVersion()
        {
            if (!string.IsNullOrEmpty(config.InstalledVersion))
            {
                return new Version(config.InstalledVersion);
            }

            if (!string.IsNullOrEmpty(config.ReferenceAssembly))
            {
                return AssemblyName.GetAssemblyName(config.ReferenceAssembly).Version;
            }

            return Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0);
        }

        public bool IsUpdateRequired(out NetSparkleAppCastItem latestVersion)
        {
            var installedVersion = GetInstalledVersion();
            NetSparkleLogging.Log(NetSparkleLogging.LogLevel.Info, $"Reading appcast {config.AppCastUrl}, installed version {installedVersion}");
            var appCast = XDocument.Parse(webClient.DownloadString(config.AppCastUrl));
            latestVersion = appCast.Descendants("item")
                .Select(item => item.Element("enclosure"))
                .Where(enclosure => enclosure?.Attribute(SparkleNs + "version") != null)
                .Select(enclosure => new NetSparkleAppCastItem
                {
                    AppVersionInstalled = installedVersion.ToString(),
                    Version = (string)enclosure.Attribute(SparkleNs + "version"),
                    ReleaseNotesLink = (string)enclosure.Parent.Element(SparkleNs + "releaseNotesLink"),
                    DownloadLink = (string)enclosure.Attribute("url"),
                    DsaSignature = (string)enclosure.Attribute(SparkleNs + "dsaSignature")
                })
                .Where(item => new Version(item.Version) > installedVersion && (config.CanaryMaxVersion == null || new Version(item.Version) <= config.CanaryMaxVersion))
                .OrderByDescending(item => new Version(item.Version))
                .FirstOrDefault();
            NetSparkleLogging.Log(NetSparkleLogging.LogLevel.Info, $"Newest allowed version: {latestVersion?.Version ?? "none"}");
            return latestVersion != null;
        }

        public void DownloadInstaller(NetSparkleAppCastItem latestVersion)
        {
            var fileName = Path.GetFileName(new Uri(latestVersion.DownloadLink).LocalPath);
            var installerPath = Path.Combine(config.InstallerDirectory, fileName);
            NetSparkleLogging.Log(NetSparkleLogging.LogLevel.Info, $"Downloading {latestVersion.DownloadLink} to {installerPath}");
            webClient.DownloadFileCompleted += (sender, args) =>
            {
                Exception error;
                try
                {
                    error = args.Error ?? CheckDsaSignature(installerPath, latestVersion.DsaSignature);
                }
                catch (Exception exception)
                {
                    error = exception;
                }

                if (error != null)
                {
                    NetSparkleLogging.Log(NetSparkleLogging.LogLevel.Error, "Installer download refused or failed", error);
                    File.Delete(installerPath);
                }

                DownloadCompletedEvent?.Invoke(this, new DownloadCompletedEventArgs(error == null, installerPath, error));
            };
            webClient.DownloadFileAsync(new Uri(latestVersion.DownloadLink), installerPath);
        }

        private Exception CheckDsaSignature(string installerPath, string signature)
        {
            if (!config.RequireDsaSignatureCheck)
            {
                NetSparkleLogging.Log(NetSparkleLogging.LogLevel.Warn, "DSA signature check is off");
                return null;
            }

            var publicKey = ReadDsaPublicKey();
            if (publicKey == null)
            {
                return new CryptographicException($"DSA public key {config.DsaPublicKeyPath} not found; update refused");
            }

            using (var dsa = new DSACryptoServiceProvider())
            {
                dsa.FromXmlString(publicKey);
                if (string.IsNullOrEmpty(signature) || !dsa.VerifyData(File.ReadAllBytes(installerPath), Convert.FromBase64String(signature)))
                {
                    return new CryptographicException("DSA signature of the installer does not match; update refused");
                }
            }

            return null;
        }

        private string ReadDsaPublicKey()
        {
            using (var stream = Assembly.GetEntryAssembly()?.GetManifestResourceStream(config.DsaPublicKeyPath))
            {
                if (stream != null)
                {
                    return new StreamReader(stream).ReadToEnd();
                }
            }

            return File.Exists(config.DsaPublicKeyPath) ? File.ReadAllText(config.DsaPublicKeyPath) : null;
        }

        public void Dispose()
        {
            StopLoop();
            webClient.Dispose();
            AlreadyDisposed = true;
        }
    }
}
