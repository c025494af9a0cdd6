/*
 * Copies the service log and update log files into a TempLogFiles folder beneath a given local
 * application data path. Source folders come from ILoggerSettings, and every file operation goes
 * through IFileSystem. CopyLogFilesAsync validates the path, returns early when neither folder has
 * files, creates the destination if needed, then copies the two folders' files in turn. A failure
 * on one file is logged and the remaining files are still copied.
 */
using System;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Threading.Tasks;
using Serilog;

namespace ObdaVik.Logger
{
    public class LoggerService : ILoggerService
    {
        private readonly ILoggerSettings loggerSettings;
        private readonly IFileSystem fileSystem;
        private readonly ILogger logger;
        private static readonly string LogTag = "[LoggerService]";

        public LoggerService(ILoggerSettings loggerSettings, IFileSystem fileSystem, ILogger logger)
        {
            this.loggerSettings = loggerSettings;
            this.fileSystem = fileSystem;
            this.logger = logger;
        }

        public async Task CopyLogFilesAsync(string localAppDataPath)
        {
            logger.Information($"{LogTag} Copying log files to {localAppDataPath}");

            // The check comes after the log line, so a blank path is logged before the exception
            // is thrown. Whitespace-only paths are rejected too.
            if (string.IsNullOrWhiteSpace(localAppDataPath))
            {
                throw new ArgumentNullException(nameof(localAppDataPath));
            }

            var logDirectory = fileSystem.DirectoryInfo.FromDirectoryName(loggerSettings.LogFolder);
            var updateLogDirectory = fileSystem.DirectoryInfo.FromDirectoryName(loggerSettings.UpdateLogFolder);

            // EnumerateFiles lists only top-level files and is lazy. Each sequence is enumerated
            // once by Any below and again when copying.
            var logFiles = logDirectory?.EnumerateFiles();
            var updateLogFiles = updateLogDirectory?.EnumerateFiles();

            // !x?.Any() is a nullable bool: null when the directory object is null, true when the
            // folder is empty. Comparing != false therefore means "missing or empty", and the
            // early return needs both sides to be so. Example: two service logs and no update logs
            // make the first test false, so copying proceeds.
            if ((!logFiles?.Any()) != false && (!updateLogFiles?.Any()) != false)
            {
                // Both log files and update log files are empty
                logger.Warning($"{LogTag} No service logs were found for copying.");
                return;
            }

            // The embedded backslash adds two folder levels, giving <path>\MeldaRix\MeldaRix for
            // Windows\Logs\TempLogFiles.
            var copyLogsPath = Path.Combine(localAppDataPath, "MeldaRix\\MeldaRix for Windows", "Logs", "TempLogFiles");

            if (!fileSystem.Directory.Exists(copyLogsPath))
            {
                fileSystem.Directory.CreateDirectory(copyLogsPath);
            }

            await CopyFilesToDirectory(logFiles, copyLogsPath);
            await CopyFilesToDirectory(updateLogFiles, copyLogsPath);
        }

        /// <summary>
        /// Copies each file in <paramref name="files"/> to <paramref name="directoryPath"/>.
        /// </summary>
        private async Task CopyFilesToDirectory(System.Collections.Generic.IEnumerable<IFileInfo> files, string directoryPath)
        {
            foreach (var file in files)
            {
                try
                {
                    var destinationFilePath = Path.Combine(directoryPath, file.Name);
                    logger.Information($"{LogTag} Copying {file.FullName} to {destinationFilePath}");

                    // FileShare.ReadWrite lets a log be read while the logger still holds it open
                    // for writing.
                    using (var sourceStream = fileSystem.File.Open(file.FullName, FileMode.Open, FileAccess.Read,
                        FileShare.ReadWrite))
                    using (var destinationStream = fileSystem.FileStream.Create(destinationFilePath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        await sourceStream.CopyToAsync(destinationStream);
                    }
                }
                catch (Exception exception)
                {
                    logger.Error(exception, $"{LogTag} Exception while copying {file} file. Continuing with other files...");
                }
            }
        }
    }
}
