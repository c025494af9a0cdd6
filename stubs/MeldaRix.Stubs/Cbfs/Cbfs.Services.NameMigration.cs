// Stand-in for the product's sync engine and drive (MeldaRix.Client.Windows.Cbfs.Services.NameMigration), which is not in this repo.
using System;
using System.Collections.Concurrent;
using System.IO.Abstractions;
using MeldaRix.Api.Client.Logging;

namespace MeldaRix.Client.Windows.Cbfs.Services.NameMigration
{
    /// <summary>
    /// Moves the app's data folder from the former company and product names to the current ones, under the
    /// local and the roaming application data. The names are: the former and the current company folder, the
    /// former and the current product folder; the folder moves only when the former one exists and the current
    /// one does not.
    /// </summary>
    public class AppDataMigrationService
    {
        private readonly IFileSystem fileSystem;
        private readonly ILogger logger;

        public AppDataMigrationService(IFileSystem fileSystem, ILogger logger)
        {
            this.fileSystem = fileSystem;
            this.logger = logger;
        }

        public void MigrateFoldersIfNecessary(string[] folderNames)
        {
            foreach (var root in new[] { Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolder.ApplicationData })
            {
                string rootPath = Environment.GetFolderPath(root);
                if (!string.IsNullOrEmpty(rootPath))
                {
                    Migrate(fileSystem.Path.Combine(rootPath, folderNames[0], folderNames[2]), fileSystem.Path.Combine(rootPath, folderNames[1], folderNames[3]));
                }
            }
        }

        /// <summary>Writes the messages kept by a <see cref="LoggerStub"/> (used before the app's logger existed) to the logger.</summary>
        public void LogQueuedMessages(ILogger realLogger)
        {
            if (logger is LoggerStub stub && realLogger != null)
            {
                stub.ReplayTo(realLogger);
            }
        }

        private void Migrate(string former, string current)
        {
            if (!fileSystem.Directory.Exists(former) || fileSystem.Directory.Exists(current))
            {
                return;
            }

            logger.Info($"[AppDataMigrationService] Moving {former} to {current}");
            fileSystem.Directory.CreateDirectory(fileSystem.Path.GetDirectoryName(current));
            fileSystem.Directory.Move(former, current);
        }
    }

    /// <summary>
    /// A logger for the time before the app's logger exists: it keeps the messages, which
    /// <see cref="ReplayTo"/> writes to the real logger later.
    /// </summary>
    public class LoggerStub : ILogger
    {
        private readonly ConcurrentQueue<Action<ILogger>> entries = new ConcurrentQueue<Action<ILogger>>();

        public LogLevel LogLevel { get; set; } = LogLevel.Trace | LogLevel.Debug | LogLevel.Info | LogLevel.Warn | LogLevel.Error | LogLevel.Fatal;

        public bool LogCallerMember => false;

        public void Trace(string message) => entries.Enqueue(l => l.Trace(message));

        public void Trace(Exception exception, string message) => entries.Enqueue(l => l.Trace(exception, message));

        public void Debug(string message) => entries.Enqueue(l => l.Debug(message));

        public void Debug(Exception exception, string message) => entries.Enqueue(l => l.Debug(exception, message));

        public void Info(string message) => entries.Enqueue(l => l.Info(message));

        public void Info(Exception exception, string message) => entries.Enqueue(l => l.Info(exception, message));

        public void Warn(string message) => entries.Enqueue(l => l.Warn(message));

        public void Warn(Exception exception, string message) => entries.Enqueue(l => l.Warn(exception, message));

        public void Error(string message) => entries.Enqueue(l => l.Error(message));

        public void Error(Exception exception, string message) => entries.Enqueue(l => l.Error(exception, message));

        public void Fatal(string message) => entries.Enqueue(l => l.Fatal(message));

        public void Fatal(Exception exception, string message) => entries.Enqueue(l => l.Fatal(exception, message));

        /// <summary>Writes the kept messages to the logger, oldest first, and forgets them.</summary>
        public void ReplayTo(ILogger logger)
        {
            while (entries.TryDequeue(out var entry))
            {
                entry(logger);
            }
        }
    }
}
