using System;
using System.IO;
using System.IO.Abstractions;
using Serilog.Events;
using ObdaVik.Services;

namespace ObdaVik.Logger
{
    public class LoggerSettings : ILoggerSettings
    {
        /// <summary>
        /// Constant prefix. The constructor does not read it from configuration.
        /// </summary>
        public const string DefaultLogFileNamePrefix = "CFWinService";

        internal const int DefaultMaxLogFiles = 8;
        /// <summary>
        /// 10 × 1024 × 1024 = 10,485,760 bytes.
        /// </summary>
        internal const long DefaultMaxLogFileSizeBytes = 10*1024*1024;

        private const string LogFolderName = "ServiceLogs";
        private const string UpdateLogFolderName = "UpdateLogs";

        private readonly IConfigurationService configurationService;
        private readonly IFileSystem fileSystem;


        public LogEventLevel LogLevel { get; }
        public string LogFileNamePrefix { get; }
        public string LogFolder { get; }
        public string UpdateLogFolder { get; }
        public long MaxLogFileSizeBytes { get; }
        public int MaxLogFileCount { get; }

        /// <summary>
        /// LogFolder must be assigned before GetUpdateLogPath runs, because that method combines it
        /// with the subfolder name. Both path getters create their folder as a side effect of
        /// construction.
        /// </summary>
        public LoggerSettings(IConfigurationService configurationService, IFileSystem fileSystem)
        {
            this.configurationService = configurationService;
            this.fileSystem = fileSystem;

            LogLevel = GetLogLevel();
            LogFileNamePrefix = DefaultLogFileNamePrefix;
            LogFolder = GetLogPath();
            UpdateLogFolder = GetUpdateLogPath();


            MaxLogFileCount = GetMaxLogFileCount();
            MaxLogFileSizeBytes = GetMaxLogFileSizeBytes();
        }

        private LogEventLevel GetLogLevel()
        {
            if (!configurationService.TryGetAppSetting("LogLevel", out string valueString))
            {
                valueString = string.Empty;
            }

            // A missing or non-numeric setting becomes 4. Examples: "5" gives Debug; "9" or "abc"
            // falls back to Information.
            if (!int.TryParse(valueString, out var value))
            {
                value = 4;
            }

            switch (value)
            {
                case 1:
                    return LogEventLevel.Fatal;
                case 2:
                    return LogEventLevel.Error;
                case 3:
                    return LogEventLevel.Warning;
                case 4:
                    return LogEventLevel.Information;
                case 5:
                    return LogEventLevel.Debug;
                case 6:
                    return LogEventLevel.Verbose;
                default:
                    return LogEventLevel.Information;
            }
        }

        private int GetMaxLogFileCount()
        {
            if (!configurationService.TryGetAppSetting("MaxLogFiles", out var valueString))
            {
                valueString = string.Empty;
            }

            // Any parsable integer is returned as is with no range check, so "0" or "-1" pass
            // through. Only a missing or unparsable value yields 8.
            return !int.TryParse(valueString, out var value) ? DefaultMaxLogFiles : value;
        }

        private long GetMaxLogFileSizeBytes()
        {
            if (!configurationService.TryGetAppSetting("MaxLogFileSizeBytes", out var valueString))
            {
                valueString = string.Empty;
            }

            // Same fallback rule as the file count: a value that parses as a long is used
            // unchecked; otherwise the 10 MiB default applies.
            return !long.TryParse(valueString, out var value) ? DefaultMaxLogFileSizeBytes : value;
        }

        private string GetLogPath()
        {
            // DoNotVerify returns the path without checking that it exists, which is why the
            // folder is created explicitly below.
            var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "MeldaRix", "MeldaRix for Windows", LogFolderName);
            if (!fileSystem.Directory.Exists(directory))
            {
                fileSystem.Directory.CreateDirectory(directory);
            }

            return directory;
        }

        private string GetUpdateLogPath()
        {
            // UpdateLogs sits inside LogFolder. Because LoggerService enumerates only top-level
            // files, update logs are not picked up twice.
            var directory = Path.Combine(LogFolder, UpdateLogFolderName);
            if (!fileSystem.Directory.Exists(directory))
            {
                fileSystem.Directory.CreateDirectory(directory);
            }

            return directory;
        }
    }
}
