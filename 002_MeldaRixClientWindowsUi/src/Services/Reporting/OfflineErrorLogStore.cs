/*
 * Persists messages of type T as separate JSON files under a Logs subfolder of local storage and
 * hands them back later, oldest first, deleting each file once it has been read. Queue writes one
 * file per message, named by the current tick count, and first removes the oldest file when the
 * folder is at its cap. Read and delete failures are only traced and skipped, so an unreadable
 * file stays on disk for the next read. If the folder can't be set up, the store still constructs,
 * but every Queue call just logs a warning.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO.Abstractions;
using System.Linq;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Services;

namespace MeldaRix.Client.Windows.Ui.Services.Reporting
{

    public class OfflineErrorLogStore<T> : IOfflineErrorLogStore<T>
    {
        private const int MaxOfflineExceptions = 20;
        private static readonly string LogTag = "[OfflineErrorLogStore]";

        private readonly IDirectoryInfo directory;
        readonly IFileSystem fileSystem;
        /// <summary>
        /// Guards GetOfflineMessages against a second call while one is running; such a call
        /// returns an empty sequence.
        /// </summary>
        private volatile bool isProcessing = false;
        private readonly ILogger logger;

        public OfflineErrorLogStore(ILogger logger, IFileSystem fileSystem, ISettingsProvider settings, string subFolder)
        {
            this.logger = logger;
            this.fileSystem = fileSystem;

            var logFolderPath = System.IO.Path.Combine(settings.LocalStorageRootDirectoryPath, "Logs", subFolder);
            try
            {
                if (!fileSystem.Directory.Exists(logFolderPath))
                {
                    // If creating or opening the folder throws, directory stays null, which Queue
                    // and GetOfflineMessages check for.
                    directory = fileSystem.Directory.CreateDirectory(logFolderPath);
                }
                else
                {
                    directory = fileSystem.DirectoryInfo.FromDirectoryName(logFolderPath);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"{LogTag} Exception caught while initializing OfflineErrorLogStore.");
            }
        }

        public void Queue(T message)
        {
            if (directory is null || !directory.Exists)
            {
                logger.Warn($"{LogTag} Directory for storing error messages does not exist.");
                return;
            }

            // Serialization sits outside the try, so a serialization failure reaches the caller
            // while write failures are only traced.
            string serializedContent = JsonConvert.SerializeObject(message);
            try
            {
                using (var file = fileSystem.File.CreateText(GetFile()))
                {
                    file.Write(serializedContent);
                }
            }
            catch (Exception ex)
            {
                logger.Trace(ex, $"{LogTag} Exception caught while writing message to the json log file.");
            }
        }

        public IEnumerable<T> GetOfflineMessages()
        {
            if (isProcessing || directory is null)
            {
                return Enumerable.Empty<T>();
            }

            isProcessing = true;
            var list = new List<T>();
            var processedFiles = new List<IFileInfo>();

            // Sorting by CreationTime returns messages oldest first.
            var jsonFiles = directory.EnumerateFiles("*.json").OrderBy(f => f.CreationTime).ToList();

            foreach (var jsonFile in jsonFiles)
            {
                try
                {
                    using (var file = fileSystem.File.OpenText(jsonFile.FullName))
                    {
                        var message = JsonConvert.DeserializeObject<T>(file.ReadToEnd());
                        // Only files that deserialized are marked for deletion; the others stay
                        // for a later attempt.
                        processedFiles.Add(jsonFile);
                        list.Add(message);
                    }
                }
                catch (Exception ex)
                {
                    logger.Trace(ex, $"{LogTag} Exception caught while reading json log files.");
                }
            }

            // Deletion starts only after every file has been read.
            foreach (var processedFile in processedFiles)
            {
                try
                {
                    processedFile.Delete();
                }
                catch (Exception ex)
                {
                    logger.Trace(ex, $"{LogTag} Exception caught while deleting json log file.");
                }
            }

            isProcessing = false;
            return list;
        }

        private string GetFile()
        {
            var filesInDirectory = directory.EnumerateFiles("*.json").ToList();
            // With the cap of 20, a folder holding 20 files loses its oldest before the new one is
            // written, so the count stays at 20; only one file is removed per call.
            if (filesInDirectory.Count >= MaxOfflineExceptions)
            {
                filesInDirectory.OrderBy(x => x.CreationTime).First().Delete();
            }
            // The name is the local-clock tick count plus .json, which matches the *.json filter
            // used for reading.
            return System.IO.Path.Combine(directory.FullName, $"{DateTime.Now.Ticks}.json");
        }
    }
}
