/*
 * Keeps a log folder within size and count limits and packages it for upload. A file-system
 * watcher on the folder reacts to each new file: a new .log file can archive older logs into a
 * timestamped zip, a new .zip prunes the oldest archives by count, and every event then checks the
 * total folder size. GetCompressedLogs copies the folder, and optionally the user's database
 * files, into the TempLogFiles staging folder, zips it to compressed_logs.zip and returns a read
 * stream. One semaphore serializes the watcher handler, GetCompressedLogs and
 * DeleteCompressedFile, so only one of them uses the shared staging folder at a time.
 */
namespace MeldaRix.Client.Windows.Ui.Services
{
    using System;
    using System.IO;
    using System.IO.Abstractions;
    using System.Threading;
    using System.Threading.Tasks;
    using MeldaRix.Api.Client.Logging;
    using MeldaRix.Client.Windows.Cbfs.Database;
    using MeldaRix.Client.Windows.Cbfs.GPO;
    using MeldaRix.Client.Windows.Ui.Helpers;
    using MeldaRix.Client.Windows.Ui.Settings;

    public class CompressionService : ICompressionService
    {
        /// <summary>
        /// Taken by GetCompressedLogs, DeleteCompressedFile and the watcher handler; with a count
        /// of one these operations run strictly one after another.
        /// </summary>
        private readonly SemaphoreSlim compressSemaphore = new SemaphoreSlim(1, 1);
        private readonly IDirectoryInfo logFolder;
        private readonly Lazy<ISFWindowsDatabaseManager> databaseManager;
        private readonly IFileSystem fileSystem;
        private readonly ILogSettingsProvider logSettings;
        private readonly string compressedAllLogsFilePath;
        private readonly string compressedDbFilePath;
        private readonly long maxLogsFolderSizeInBytes;
        private readonly ILogger logger;
        private readonly IFilesServiceLogFilesRequestService fileServiceLogFilesRequestService;
        private readonly IZipFileWrapper zipFileWrapper;
        private IFileSystemWatcher logFolderWatcher;

        public CompressionService(IFileSystem fileSystem, ILogSettingsProvider logSettings, ILogger logger, IGpoService gpoService, Lazy<ISFWindowsDatabaseManager> databaseManager, IFilesServiceLogFilesRequestService fileServiceLogFilesRequestService, IZipFileWrapper zipFileWrapper)
        {
            this.logSettings = logSettings;
            this.logger = logger;
            this.fileSystem = fileSystem;
            this.fileServiceLogFilesRequestService = fileServiceLogFilesRequestService;
            this.zipFileWrapper = zipFileWrapper;
            this.logFolder = fileSystem.DirectoryInfo.FromDirectoryName(logSettings.Path);
            this.databaseManager = databaseManager;
            this.compressedAllLogsFilePath = fileSystem.Path.Combine(this.logFolder.FullName, "compressed_logs.zip");
            this.compressedDbFilePath = fileSystem.Path.Combine(this.logFolder.FullName, "compressed_db.zip");
            // The allowed folder size is the policy size minus one log file's maximum size; for
            // example 100 MB and 10 MB give 90 × 1024 × 1024 = 94,371,840 bytes. If the per-file
            // size exceeds the policy size the result is negative, and then every check in
            // LimitLogsFolderSize triggers pruning.
            this.maxLogsFolderSizeInBytes = (gpoService.LogsFolderSizeInMB - logSettings.MaxFileLogSizeMB) * 1024L * 1024L;

            // The watcher is live from here on, so Created events can arrive as soon as the
            // constructor returns.
            this.CreateFileSystemWatcher();
        }

        /// <summary>
        /// The new archive is written into the watched folder, so its Created event is handled only
        /// after this method releases the semaphore, and DeleteZipFiles then counts it along with
        /// the other zips.
        /// </summary>
        public virtual async Task<Stream> GetCompressedLogs(bool includeDatabase)
        {
            await this.compressSemaphore.WaitAsync();
            try
            {
                if (this.fileSystem.File.Exists(this.compressedAllLogsFilePath))
                {
                    // The previous archive is removed first so the folder copy below doesn't put
                    // it inside the new archive.
                    this.fileSystem.File.Delete(this.compressedAllLogsFilePath);
                }

                if (!this.logFolder.Exists)
                {
                    throw new Exception("No Logs directory found while attempting to send logs");
                }

                var tempLogsFolder = this.GetTempFolderInfo();
                var tempLogsFolderPath = tempLogsFolder.FullName;
                // Staging goes to logFolder\TempLogFiles, emptied of files from an earlier run so
                // the non-overwriting copies below don't collide.
                this.CreateTempFolder(tempLogsFolderPath);

                try
                {
                    // Runs before the folder copy so whatever it adds to the log folder is picked
                    // up; a failure is logged and the upload continues without it.
                    await this.fileServiceLogFilesRequestService.RequestLogFilesCopy();
                }
                catch (Exception ex)
                {
                    // Don't allow exception, simply copy windows logfiles since these are the important ones and the
                    // service logs will not be submitted if this exception occurs for some reason.
                    this.logger.Error(ex, $"Exception while copying Files Service logs to {this.logFolder}, skipping windows service logs submit");
                }

                // Only top-level files are copied; subfolders, including TempLogFiles itself, are
                // left out.
                this.CopyFiles(this.logFolder.GetFiles(), tempLogsFolderPath);
                try
                {
                    // Reading databaseManager.Value and the database path can throw
                    // InvalidOperationException or IOException, handled by the outer catches
                    // below; both skip the database but still produce the log archive.
                    var databaseFolder = fileSystem.DirectoryInfo.FromDirectoryName(this.databaseManager.Value.GetCurrentUserDatabasePath());
                    if (includeDatabase && databaseFolder.Exists)
                    {
                        try
                        {
                            if (this.fileSystem.File.Exists(this.compressedDbFilePath))
                            {
                                this.fileSystem.File.Delete(this.compressedDbFilePath);
                            }

                            // The database files are staged in a DbFiles subfolder of
                            // TempLogFiles, so they end up inside the same compressed_logs.zip
                            // rather than a separate archive.
                            var tempDbFolderPath = this.GetTempDbFolderInfo(Path.Combine(this.logFolder.FullName, "TempLogFiles")).FullName;
                            this.CreateTempFolder(tempDbFolderPath);

                            this.CopyFiles(databaseFolder.GetFiles(), tempDbFolderPath);
                        }
                        catch (Exception ex)
                        {
                            // Any failure while staging database files is logged, and the archive
                            // is still built from what was copied.
                            this.logger.Error(ex, "Exception while compressing database files, skipping db files submit");
                        }
                    }
                }
                catch (InvalidOperationException ex)
                {
                    //SFDatabase not initialized at the time of log shipping.
                    this.logger.Error(ex, ex.Message);
                }
                catch (IOException ex)
                {
                    // This exception can occur if a sync is ongoing and the database directory has been deleted
                    this.logger.Error(ex, "Exception while accessing database directory");
                }

                // CreateZipFile logs its own failures instead of throwing, so when the archive is
                // missing, the Open below is what throws and the outer catch wraps it.
                this.CreateZipFile(tempLogsFolder, this.compressedAllLogsFilePath);

                return this.fileSystem.File.Open(this.compressedAllLogsFilePath, System.IO.FileMode.Open, FileAccess.Read);
            }
            catch (Exception ex)
            {
                // Every failure, including the missing log folder, reaches the caller as a generic
                // Exception with the original as InnerException.
                throw new Exception("Error in getting compressed logs while attempting to send logs", ex);
            }
            finally
            {
                this.compressSemaphore.Release();
            }
        }

        /// <summary>
        /// Runs under the same semaphore, so it can't remove the file while an archive is being
        /// built; any error is logged rather than thrown.
        /// </summary>
        public async Task DeleteCompressedFile()
        {
            await this.compressSemaphore.WaitAsync();
            try
            {
                if (this.compressedAllLogsFilePath != null)
                {
                    this.fileSystem.File.Delete(this.compressedAllLogsFilePath);
                }
            }
            catch (Exception ex)
            {
                this.logger.Error(ex, ex.Message);
            }
            finally
            {
                this.compressSemaphore.Release();
            }
        }

        /// <summary>
        /// Called from the watcher when a .log file appears. Once the folder holds more .log files
        /// than MaxLogFiles, every .log except the newest is moved into TempLogFiles and zipped
        /// into a timestamped archive; with MaxLogFiles 5 and 7 logs, the 6 oldest are archived,
        /// not just the 2 extra.
        /// </summary>
        private void CompressLogs()
        {
            try
            {
                var fileList = this.logFolder.GetFiles("*.log");
                var numFiles = fileList.Length;
                if (numFiles <= this.logSettings.MaxLogFiles)
                {
                    return;
                }

                // Ascending creation time puts the newest log last, so shrinking the array by one
                // leaves that file in the log folder.
                Array.Sort(fileList, (file1, file2) => file1.CreationTime.CompareTo(file2.CreationTime));

                Array.Resize(ref fileList, numFiles - 1);
                var tempLogsFolder = this.GetTempFolderInfo();
                var tempLogsFolderPath = tempLogsFolder.FullName;
                this.CreateTempFolder(tempLogsFolderPath);
                this.MoveFiles(fileList, tempLogsFolderPath);
                // The new zip lands in the watched folder, which raises another Created event that
                // later runs DeleteZipFiles.
                this.CreateZipFile(tempLogsFolder, this.GetZipFileName());
            }
            catch (Exception ex)
            {
                this.logger.Error(ex, ex.Message);
            }
        }

        /// <summary>
        /// Only Created events in the log folder are handled; renames, changes and deletions
        /// trigger no maintenance.
        /// </summary>
        private void CreateFileSystemWatcher()
        {
            this.logFolderWatcher = this.fileSystem.FileSystemWatcher.CreateNew();
            this.logFolderWatcher.Path = this.logFolder.FullName;
            this.logFolderWatcher.Created += this.OnFileCreated;
            this.logFolderWatcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// As an event handler this returns void, so every exception is caught here because none
        /// could reach a caller. The semaphore makes bursts of events queue and run one by one. The
        /// extension test is ordinal and case-sensitive, so a ".LOG" file only gets the size check.
        /// </summary>
        private async void OnFileCreated(object sender, System.IO.FileSystemEventArgs e)
        {
            await this.compressSemaphore.WaitAsync();
            try
            {
                var extension = this.fileSystem.Path.GetExtension(e.FullPath);
                if (extension.Equals(".log"))
                {
                    this.CompressLogs();
                }
                else if (extension.Equals(".zip"))
                {
                    this.DeleteZipFiles();
                }

                this.LimitLogsFolderSize();
            }
            catch (Exception ex)
            {
                this.logger.Error(ex, ex.Message);
            }
            finally
            {
                this.compressSemaphore.Release();
            }
        }

        private IDirectoryInfo GetTempFolderInfo()
        {
            var tempLogsFolderPath = Path.Combine(this.logFolder.FullName, "TempLogFiles");
            return this.fileSystem.DirectoryInfo.FromDirectoryName(tempLogsFolderPath);
        }

        private IDirectoryInfo GetTempDbFolderInfo(string tempDirName)
        {
            var tempDbFolderPath = Path.Combine(tempDirName, "DbFiles");
            return this.fileSystem.DirectoryInfo.FromDirectoryName(tempDbFolderPath);
        }

        /// <summary>
        /// FileInfo.MoveTo fails when the target name already exists, which CreateTempFolder
        /// prevents by emptying the destination first.
        /// </summary>
        private void MoveFiles(IFileInfo[] files, string destinationDirectoryPath)
        {
            foreach (var file in files)
            {
                var filePath = Path.Combine(destinationDirectoryPath, file.Name);
                file.MoveTo(filePath);
            }
        }

        /// <summary>
        /// Keeps at most MaxNumZipFiles archives by deleting the oldest by creation time; with a
        /// limit of 3 and 5 zips, the first 2 after sorting are deleted.
        /// </summary>
        private void DeleteZipFiles()
        {
            try
            {
                var zipFiles = this.logFolder.GetFiles("*.zip");
                var numFile = zipFiles.Length;
                if (numFile <= this.logSettings.MaxNumZipFiles)
                {
                    return;
                }

                // Delete the oldest zip file
                Array.Sort(zipFiles, (file1, file2) => file1.CreationTime.CompareTo(file2.CreationTime));
                FileInfoBase[] deleteFiles = new FileInfoBase[numFile - this.logSettings.MaxNumZipFiles];
                Array.Copy(zipFiles, deleteFiles, deleteFiles.Length);
                foreach (var file in deleteFiles)
                {
                    // file.FullName is already absolute, and Path.Combine returns a rooted second
                    // argument unchanged, so this deletes exactly that file.
                    this.fileSystem.File.Delete(Path.Combine(this.logFolder.FullName, file.FullName));
                }
            }
            catch (Exception ex)
            {
                this.logger.Error(ex, ex.Message);
            }
        }

        /// <summary>
        /// Zips the whole staging directory, subfolders included, then removes it; Delete(true)
        /// also clears a DbFiles subfolder. On failure the directory is renamed with a
        /// _HHmmss_yyyyMMdd suffix, which keeps its files out of the next staging run; an error
        /// from that move is not caught here.
        /// </summary>
        private void CreateZipFile(IDirectoryInfo sourceDirName, string zipFileName)
        {
            try
            {
                this.zipFileWrapper.CreateFromDirectory(sourceDirName.FullName, zipFileName);

                // Delete all non Zip files in the temp dir
                foreach (var file in sourceDirName.GetFiles())
                {
                    file.Delete();
                }

                sourceDirName.Delete(true);
            }
            catch (Exception ex)
            {
                this.logger.Error(ex, "Creation of zip failed with " + ex.Message + ". Moving them to temp folder");
                var timeNow = DateTime.Now;
                var tempFolder = sourceDirName.FullName + "_" + timeNow.ToString("HHmmss") + "_" + timeNow.ToString("yyyyMMdd");
                this.fileSystem.Directory.Move(sourceDirName.FullName, tempFolder);
            }
        }

        /// <summary>
        /// Archive names are the configured prefix plus _HHmmss_yyyyMMdd.zip, so they are distinct
        /// only per second.
        /// </summary>
        private string GetZipFileName()
        {
            var timeNow = DateTime.Now;
            return Path.Combine(this.logFolder.FullName, this.logSettings.LogFileNamePrefix + "_" + timeNow.ToString("HHmmss") + "_" + timeNow.ToString("yyyyMMdd") + ".zip");
        }

        /// <summary>
        /// With overwrite false, an existing file of the same name makes CopyTo throw; callers
        /// empty the destination with CreateTempFolder first.
        /// </summary>
        private void CopyFiles(IFileInfo[] files, string destinationDirectoryPath)
        {
            foreach (var file in files)
            {
                var filePath = Path.Combine(destinationDirectoryPath, file.Name);
                file.CopyTo(filePath, false);
            }
        }

        /// <summary>
        /// Creates the folder or, if it exists, deletes only its top-level files; subfolders such
        /// as a leftover DbFiles stay and are zipped with the next staging contents.
        /// </summary>
        private void CreateTempFolder(string destinationDirectoryPath)
        {
            if (!this.fileSystem.Directory.Exists(destinationDirectoryPath))
            {
                this.fileSystem.Directory.CreateDirectory(destinationDirectoryPath);
            }
            else
            {
                // cleaning up any zip logs left from previous run
                var filePathsInTempFolder = this.fileSystem.Directory.GetFiles(destinationDirectoryPath);
                foreach (var file in filePathsInTempFolder)
                {
                    this.fileSystem.File.Delete(file);
                }
            }
        }

        /// <summary>
        /// Deletes zips oldest first until their combined size reaches the excess; log files are
        /// never touched. With an excess of 5 MB and zips of 3, 4 and 2 MB in age order, the loop
        /// stops at 3 + 4 = 7 MB and deletes the first two; if all zips together are smaller than
        /// the excess, all are deleted.
        /// </summary>
        private void DeleteOldestZipFiles(long execessLogsSizeInBytes)
        {
            try
            {
                // Delete the oldest zip file, limiting the size of the logs folder
                var zipFiles = this.logFolder.GetFiles("*.zip");
                Array.Sort(zipFiles, (file1, file2) => file1.CreationTime.CompareTo(file2.CreationTime));
                var fileCounter = 0;

                long sizeOfFilesTobeDelete = 0;
                while (fileCounter < zipFiles.Length && sizeOfFilesTobeDelete < execessLogsSizeInBytes)
                {
                    sizeOfFilesTobeDelete += zipFiles[fileCounter].Length;
                    fileCounter++;
                }

                Array.Resize(ref zipFiles, fileCounter);
                foreach (var file in zipFiles)
                {
                    this.fileSystem.File.Delete(Path.Combine(this.logFolder.FullName, file.FullName));
                }
            }
            catch (Exception ex)
            {
                this.logger.Error(ex, ex.Message);
            }
        }

        /// <summary>
        /// Sums every top-level file in the log folder, .log and .zip alike, but frees space only
        /// by deleting archives. With a 90 MB limit and 100 MB of files, the oldest zips totalling
        /// at least 10 MB are removed.
        /// </summary>
        private void LimitLogsFolderSize()
        {
            var logFilesInFolder = this.fileSystem.Directory.GetFiles(this.logFolder.FullName);
            long sizeOfZipLogFolder = 0;

            if (logFilesInFolder == null || logFilesInFolder.Length == 0)
            {
                return;
            }

            foreach (var logFile in logFilesInFolder)
            {
                sizeOfZipLogFolder += this.GetFileLength(logFile);
            }

            // At exactly the limit the excess is 0, the loop in DeleteOldestZipFiles never runs
            // and nothing is deleted.
            bool isMoreActiveLogSizeRequired = sizeOfZipLogFolder >= this.maxLogsFolderSizeInBytes;
            if (isMoreActiveLogSizeRequired)
            {
                this.DeleteOldestZipFiles(sizeOfZipLogFolder - this.maxLogsFolderSizeInBytes);
            }
        }

        /// <summary>
        /// A file that can't be measured counts as 0 bytes, so one failure doesn't abort the sum.
        /// </summary>
        private long GetFileLength(string fileName)
        {
            try
            {
                return this.fileSystem.FileInfo.FromFileName(fileName).Length;
            }
            catch (Exception)
            {
                this.logger.Warn("Unable to determine the length for file " + fileName);
                return 0;
            }
        }
    }
}
