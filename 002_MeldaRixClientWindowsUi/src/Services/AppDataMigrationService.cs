using System;
using System.IO.Abstractions;
using MeldaRix.Api.Client.Logging;

namespace MeldaRix.Client.Windows.Ui.Services
{
    /// <summary>
    /// Moves the app's data folders from the old company and product names to the new ones, in
    /// the local and the roaming application data. It runs before the container is built, so it
    /// logs to the logger it is given (usually a LoggerStub) until LogQueuedMessages hands it the
    /// real one.
    /// </summary>
    public class AppDataMigrationService
    {
        private const string LogTag = "[AppDataMigrationService]";

        private readonly IFileSystem fileSystem;
        private ILogger logger;

        public AppDataMigrationService(IFileSystem fileSystem, ILogger logger)
        {
            this.fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// The names are, in order: the old company folder, the new company folder, the old
        /// product folder and the new product folder. A folder is moved only when the old one
        /// exists and the new one does not; a failed move throws after it is logged, so the app
        /// can stop before it starts on half-moved data.
        /// </summary>
        public void MigrateFoldersIfNecessary(string[] folderNames)
        {
            if (folderNames == null || folderNames.Length != 4)
            {
                throw new ArgumentException("Expected the old and new company folder and the old and new product folder.", nameof(folderNames));
            }

            foreach (var root in new[] { Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) })
            {
                if (string.IsNullOrEmpty(root))
                {
                    continue;
                }

                var oldPath = fileSystem.Path.Combine(root, folderNames[0], folderNames[2]);
                var newPath = fileSystem.Path.Combine(root, folderNames[1], folderNames[3]);
                MigrateFolder(oldPath, newPath);
            }
        }

        /// <summary>
        /// Writes what was logged so far to the real logger and logs there from now on.
        /// </summary>
        public void LogQueuedMessages(ILogger realLogger)
        {
            if (realLogger == null)
            {
                throw new ArgumentNullException(nameof(realLogger));
            }

            if (logger is LoggerStub stub)
            {
                stub.ReplayTo(realLogger);
            }

            logger = realLogger;
        }

        private void MigrateFolder(string oldPath, string newPath)
        {
            if (!fileSystem.Directory.Exists(oldPath))
            {
                logger.Debug($"{LogTag} Nothing to migrate from {oldPath}");
                return;
            }

            if (fileSystem.Directory.Exists(newPath))
            {
                logger.Info($"{LogTag} {newPath} already exists, {oldPath} is left as it is");
                return;
            }

            try
            {
                var parent = fileSystem.Path.GetDirectoryName(newPath);
                if (!string.IsNullOrEmpty(parent))
                {
                    fileSystem.Directory.CreateDirectory(parent);
                }

                fileSystem.Directory.Move(oldPath, newPath);
                logger.Info($"{LogTag} Moved {oldPath} to {newPath}");
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"{LogTag} Unable to move {oldPath} to {newPath}");
                throw;
            }
        }
    }
}
