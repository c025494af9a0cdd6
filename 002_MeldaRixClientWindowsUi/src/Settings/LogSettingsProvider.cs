/*
 * Supplies logging configuration (level, size and file-count limits, folder and file name prefix)
 * from app settings, falling back to Globals defaults. The level and numeric limits are each read
 * lazily on first access, while the log folder is resolved, and created if missing, eagerly in the
 * constructor so Path is set once construction returns. Non-positive numeric settings revert to
 * their defaults.
 */
using System;
using System.IO;
using System.IO.Abstractions;

using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Services;

namespace MeldaRix.Client.Windows.Ui.Settings
{
    public class LogSettingsProvider : ILogSettingsProvider
    {
        public const string LogLevelKey = "LogLevel";
        public const string MaxFileLogSizeMBKey = "MaxFileLogSizeMB";
        public const string MaxNumZipFilesKey = "MaxNumZipFiles";
        public const string MaxLogFilesKey = "MaxLogFiles";
        public const string LogFolderKey = "LogFolder";

        private readonly IAppConfigSettingsProvider appConfigSettingsProvider;
        /// <summary>
        /// Each Lazy defers its app-config read until the matching property is first read, then
        /// returns the same value for the instance's lifetime.
        /// </summary>
        private readonly Lazy<LogLevel> logLevel;
        private readonly Lazy<int> maxFileLogSizeMB;
        private readonly Lazy<int> maxNumZipFiles;
        private readonly Lazy<int> maxLogFiles;

        public LogSettingsProvider(IAppConfigSettingsProvider appConfigSettingsProvider,
                                   ISettingsProvider settings,
                                   IFileSystem fileSystem)
        {
            this.appConfigSettingsProvider = appConfigSettingsProvider;
            this.maxFileLogSizeMB = new Lazy<int>(this.GetMaxFileLogSizeMB);
            this.maxNumZipFiles = new Lazy<int>(this.GetMaxNumZipFiles);
            this.maxLogFiles = new Lazy<int>(this.GetMaxLogFiles);
            this.logLevel = new Lazy<LogLevel>(this.GetLogLevel);

            // Runs during construction, so directory creation happens when the provider is built
            // rather than when logging starts; it reads appConfigSettingsProvider, which must
            // already be assigned above.
            SetLogFolder(settings, fileSystem);
        }

        public LogLevel LogLevel => this.logLevel.Value;

        public int MaxFileLogSizeMB => this.maxFileLogSizeMB.Value;
        public int MaxNumZipFiles => this.maxNumZipFiles.Value;
        public int MaxLogFiles => this.maxLogFiles.Value;

        public string Path { get; private set; }

        public string LogFileNamePrefix => "MeldaRix";

        private void SetLogFolder(ISettingsProvider settings, IFileSystem fileSystem)
        {
            string logDir = this.appConfigSettingsProvider.GetValueOrDefault(LogFolderKey, string.Empty);
            // An empty or missing LogFolder setting yields <LocalStorageRootDirectoryPath>\Logs;
            // otherwise environment variables are expanded, so a setting of %TEMP%\Logs resolves
            // under the user's temp folder.
            logDir = string.IsNullOrEmpty(logDir)
                ? System.IO.Path.Combine(settings.LocalStorageRootDirectoryPath, "Logs")
                : Environment.ExpandEnvironmentVariables(logDir);

            if (!fileSystem.Directory.Exists(logDir))
            {
                // If the directory creation fails, then fall back to the local storage root directory.
                try
                {
                    fileSystem.Directory.CreateDirectory(logDir);
                }
                catch
                {
                    // Any exception from creation is swallowed, and the root path is used without
                    // checking that it exists.
                    logDir = settings.LocalStorageRootDirectoryPath;
                }
            }
            this.Path = logDir;
        }

        private int GetMaxFileLogSizeMB()
        {
            return GetIntValue(MaxFileLogSizeMBKey, Globals.MaxFileLogSizeMB);
        }

        private int GetMaxNumZipFiles()
        {
            return GetIntValue(MaxNumZipFilesKey, Globals.MaxZippedLogFiles);
        }

        private int GetMaxLogFiles()
        {
            return GetIntValue(MaxLogFilesKey, Globals.MaxLogFiles);
        }

        private int GetIntValue(string key, int defaultValue)
        {
            var value = this.appConfigSettingsProvider.GetValueOrDefault(key, defaultValue);

            // A configured 0 or -3 falls back, e.g. MaxLogFiles=0 returns Globals.MaxLogFiles
            // instead of disabling the limit.
            return (value <= 0) ? defaultValue : value;
        }

        private LogLevel GetLogLevel()
        {
            var level = this.appConfigSettingsProvider.GetValueOrDefault(LogLevelKey, Globals.DefaultLogLevel);
            // Each level includes every more severe flag. Value 4 has no case and, like any
            // unrecognised number, takes the default Fatal|Error|Warn|Info set; 5 adds Debug and 6
            // adds Debug and Trace.
            switch (level)
            {
                case 0:
                    return LogLevel.None;
                case 1:
                    return LogLevel.Fatal;
                case 2:
                    return LogLevel.Fatal | LogLevel.Error;
                case 3:
                    return LogLevel.Fatal | LogLevel.Error | LogLevel.Warn;
                case 5:
                    return LogLevel.Fatal | LogLevel.Error | LogLevel.Warn | LogLevel.Info | LogLevel.Debug;
                case 6:
                    return LogLevel.Fatal | LogLevel.Error | LogLevel.Warn | LogLevel.Info | LogLevel.Debug | LogLevel.Trace;
                default:
                    return LogLevel.Fatal | LogLevel.Error | LogLevel.Warn | LogLevel.Info;
            }
        }
    }
}
