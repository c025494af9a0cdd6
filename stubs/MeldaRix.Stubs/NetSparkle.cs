// Stand-in for the product's updater library (MeldaRix.Client.Windows.NetSparkle), which is not in this repo.
// Reads a Sparkle RSS appcast, picks the newest allowed item, downloads its installer and checks its DSA signature.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Xml.Linq;

namespace MeldaRix.Client.Windows.NetSparkle
{
    public class NetSparkleConfiguration
    {
        public NetSparkleConfiguration(string appCastUrl)
        {
            AppCastUrl = appCastUrl;
        }

        public string AppCastUrl { get; }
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
        public Version Version { get; set; }
        public string DownloadLink { get; set; }
        public string DsaSignature { get; set; }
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

        public NetSparkle(NetSparkleConfiguration config)
        {
            this.config = config;
            webClient = new WebClient { Proxy = config.WebProxy };
            webClient.Headers[HttpRequestHeader.UserAgent] = $"MeldaRixService ({config.DotNetVersion})";
            webClient.DownloadProgressChanged += (sender, args) => DownloadProgressChangedEvent?.Invoke(this, args);
        }

        public event EventHandler<DownloadProgressChangedEventArgs> DownloadProgressChangedEvent;
        public event EventHandler<DownloadCompletedEventArgs> DownloadCompletedEvent;

        public bool IsUpdateRequired(out NetSparkleAppCastItem latestVersion)
        {
            var installedVersion = Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0);
            NetSparkleLogging.Log(NetSparkleLogging.LogLevel.Info, $"Reading appcast {config.AppCastUrl}, installed version {installedVersion}");
            var appCast = XDocument.Parse(webClient.DownloadString(config.AppCastUrl));
            latestVersion = appCast.Descendants("item")
                .Select(item => item.Element("enclosure"))
                .Where(enclosure => enclosure?.Attribute(SparkleNs + "version") != null)
                .Select(enclosure => new NetSparkleAppCastItem
                {
                    Version = new Version((string)enclosure.Attribute(SparkleNs + "version")),
                    DownloadLink = (string)enclosure.Attribute("url"),
                    DsaSignature = (string)enclosure.Attribute(SparkleNs + "dsaSignature")
                })
                .Where(item => item.Version > installedVersion && (config.CanaryMaxVersion == null || item.Version <= config.CanaryMaxVersion))
                .OrderByDescending(item => item.Version)
                .FirstOrDefault();
            NetSparkleLogging.Log(NetSparkleLogging.LogLevel.Info, $"Newest allowed version: {latestVersion?.Version.ToString() ?? "none"}");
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
            webClient.Dispose();
        }
    }
}
