/*
 * Deletes older installer packages and installer logs in a folder, keeping only the newest few of
 * each kind by last write time.
 */
using System;
using System.IO.Abstractions;
using System.Linq;
using Serilog;

namespace ObdaVik.Services
{
    public class CleanUpService : ICleanUpService
    {
        private const int InstallerPackagesToKeep = 1;
        private const int InstallerLogsToKeep = 5;
        private const string LogPrefix = "[CleanUpService]";
        private readonly ILogger logger;

        public CleanUpService(ILogger logger)
        {
            this.logger = logger;
        }

        public void CleanInstallerPackages(IDirectoryInfo folder)
        {
            DeleteAllButNewest(folder, InstallerPackagesToKeep, "*.exe", "*.msi");
        }

        public void CleanInstallerLogs(IDirectoryInfo folder)
        {
            DeleteAllButNewest(folder, InstallerLogsToKeep, "*.log");
        }

        private void DeleteAllButNewest(IDirectoryInfo folder, int keep, params string[] patterns)
        {
            if (!folder.Exists)
            {
                return;
            }

            // The patterns are merged before sorting, so the keep count applies across them
            // together. With keep 1, files a.exe (newest), b.msi and c.exe delete b.msi and c.exe.
            var oldFiles = patterns.SelectMany(folder.EnumerateFiles).OrderByDescending(file => file.LastWriteTimeUtc).Skip(keep);
            // The list is materialized first, so files are not deleted while the directory is
            // still being enumerated.
            foreach (var file in oldFiles.ToList())
            {
                try
                {
                    logger.Information($"{LogPrefix} Deleting {file.FullName}");
                    file.Delete();
                }
                catch (Exception e)
                {
                    // A file that cannot be deleted is logged and skipped, and the rest are still
                    // tried.
                    logger.Warning(e, $"{LogPrefix} Could not delete {file.FullName}");
                }
            }
        }
    }
}
