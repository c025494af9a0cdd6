/*
 * Checks whether an installed WebView2 runtime is new enough for the bundled SDK, and manages the
 * folder where WebView2 keeps its data and cache. The folder lives under the settings provider's
 * local storage root and is resolved once, lazily, on first use of DataPath. ClearData deletes it,
 * logging rather than throwing on failure.
 */
using Microsoft.Web.WebView2.Core;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Services;
using System;
using System.IO.Abstractions;

namespace MeldaRix.Client.Windows.Ui.WebView2
{
    public class WebView2Service : IWebView2Service
    {
        private static readonly string LogTag = "[WebView2Service]";
        private const string DataFolderName = "WebView2";
        private readonly ISettingsProvider settingsProvider;
        private readonly IFileSystem fileSystem;
        private readonly ILogger logger;
        private readonly Lazy<string> dataPathLazy;

        public string DataPath => dataPathLazy.Value;

        public WebView2Service(ISettingsProvider settingsProvider,
            IFileSystem fileSystem,
            ILogger logger)
        {
            this.settingsProvider = settingsProvider;
            this.fileSystem = fileSystem;
            this.logger = logger;
            // The path is computed and logged only on the first read of DataPath, then reused.
            dataPathLazy = new Lazy<string>(GetDataPath);
        }

        public bool IsInstalled()
        {
            try
            {
                logger.Info($"{LogTag} Setting WebView2 loader dll path to {AppContext.BaseDirectory}");
                // Set before the version query so the loader DLL is taken from the application's
                // base directory.
                CoreWebView2Environment.SetLoaderDllFolderPath(AppContext.BaseDirectory);
                var runtimeVersion = new Version(CoreWebView2Environment.GetAvailableBrowserVersionString());
                var sdkVersion = typeof(CoreWebView2Environment).Assembly.GetName().Version;
                var sufficientRuntimeVersion = runtimeVersion.Build >= sdkVersion.Build; // apparently runtimeVersion(dotnet core) 1.0.754.44 is ahead of 1.0.754998 (runtime version from powershell)
                logger.Info($"{LogTag} WebView2 runtime: {runtimeVersion} - SDK: {sdkVersion} - Sufficient? {sufficientRuntimeVersion}");
                return sufficientRuntimeVersion;
            }
            catch (WebView2RuntimeNotFoundException)
            {
                // intentionally catching here WebView2RuntimeNotFoundException that is subclass of WebView2RuntimeException
                logger.Info($"{LogTag} WebView2 runtime is not installed.");
                return false;
            }
            catch (Exception e)
            {
                logger.Error(e, $"{LogTag} Unexpected error checking if WebView2 runtime is installed.");
                // A version string that Version cannot parse also lands here and counts as not
                // installed.
                return false;
            }
        }

        public void ClearData()
        {
            var directory = fileSystem.DirectoryInfo.FromDirectoryName(DataPath);

            // A missing folder is not an error; there is nothing to clear.
            if (!directory.Exists)
                return;

            try
            {
                // Deletes recursively; any failure is logged and swallowed, leaving whatever was
                // not removed in place.
                directory.Delete(true);
            }
            catch (Exception e)
            {
                logger.Error(e, $"{LogTag} error in deleting folder");
            }
        }

        private string GetDataPath()
        {
            var path = fileSystem.Path.Combine(settingsProvider.LocalStorageRootDirectoryPath, DataFolderName);
            logger.Info($"{LogTag} Using {path} for WebView2 data/cache");
            return path;
        }
    }
}
