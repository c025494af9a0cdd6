// Stand-in for the product's sync engine and drive (MeldaRix.Client.Windows.Cbfs.Services.NameMigration), which is not in this repo.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Abstractions;
using System.Linq;
using MeldaRix.Api.Client.Logging;

namespace MeldaRix.Client.Windows.Cbfs.Services.NameMigration
{
    /// <summary>
    /// Moves the app's data folders (under the local and the roaming application data) from a former
    /// product name to the current one: the folder names run from oldest to current, and when the
    /// current folder is missing, the newest former folder that exists is moved to it.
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
            if (folderNames == null || folderNames.Length < 2)
            {
                return;
            }

            foreach (var root in new[] { Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolder.ApplicationData })
            {
                MigrateUnder(Environment.GetFolderPath(root), folderNames);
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

        private void MigrateUnder(string root, string[] folderNames)
        {
            if (string.IsNullOrEmpty(root))
            {
                return;
            }

            string current = fileSystem.Path.Combine(root, folderNames[folderNames.Length - 1]);
            if (fileSystem.Directory.Exists(current))
            {
                return;
            }

            string? former = folderNames.Take(folderNames.Length - 1).Reverse()
                .Select(name => fileSystem.Path.Combine(root, name))
                .FirstOrDefault(path => fileSystem.Directory.Exists(path));
            if (former == null)
            {
                return;
            }

            logger.Info($"[AppDataMigrationService] Moving {former} to {current}");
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
