/*
 * Serializes access to a file across processes by exclusively creating a ".lck" file beside it.
 * The constructor blocks until it creates that file. When the file already exists, it watches for
 * its deletion and, if none arrives within the wait period, deletes the file itself and tries
 * again. Disposing removes the lock file only if this instance created it.
 */
using Serilog;
using System;
using System.IO.Abstractions;
using System.Threading;
using MeldaRix.Client.Windows.Ui.Exceptions;

namespace MeldaRix.Client.Windows.Ui.Helpers
{
    public class RoamingFileLock : IDisposable
    {
        private static readonly TimeSpan DefaultWaitOnLockFile = TimeSpan.FromSeconds(10);
        private const uint FileExists = 0x80070050;
        private readonly string lockFileName;
        private readonly IFileSystem fileSystem;
        private readonly TimeSpan lockFileDeleteEventWaitPeriod;

        private bool createdLock = false;

        private RoamingFileLock(string fileName, IFileSystem fileSystem, TimeSpan lockFileDeleteEventWaitPeriod)
        {
            this.fileSystem = fileSystem;
            this.lockFileDeleteEventWaitPeriod = lockFileDeleteEventWaitPeriod;
            // The lock name keeps the directory and base name but swaps the extension, so
            // "settings.json" becomes "settings.lck".
            lockFileName = fileSystem.Path.ChangeExtension(fileName, "lck");
            CreateLockFile();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (createdLock)
            {
                fileSystem.File.Delete(lockFileName);
            }
        }

        private void CreateLockFile()
        {
            System.IO.Stream? lockFileStream = null;

            // Loops until CreateNew succeeds. CreateNew fails when the file exists, so only one of
            // several competing retries wins and the rest wait again.
            while (lockFileStream == null)
            {
                try
                {
                    lockFileStream = fileSystem.File.Open(lockFileName, System.IO.FileMode.CreateNew);
                    createdLock = true;
                }
                catch (System.IO.IOException ioException) when (ioException.HResult == unchecked((Int32)FileExists)) // Since another process must have created it
                {
                    WaitForLockFileDeleted();
                }
                catch (Exception e)
                {
                    throw new RoamingFileLockException("Error while trying to create roaming file lock", e);
                }
            }
            // The stream is closed at once, because the lock is the file's existence and not an
            // open handle.
            lockFileStream?.Dispose();
        }

        private void WaitForLockFileDeleted()
        {
            var directoryName = fileSystem.Path.GetDirectoryName(lockFileName);
            using (var watcher = fileSystem.FileSystemWatcher.CreateNew(directoryName))
            using (var deleteEventHappened = new ManualResetEventSlim())
            {
                watcher.Filter = fileSystem.Path.GetFileName(lockFileName);
                watcher.EnableRaisingEvents = true;
                watcher.Deleted += (sender, e) => deleteEventHappened.Set();

                // A timeout treats the lock as abandoned and deletes it, so the next pass of the
                // loop can create it; a deletion that is seen simply lets the loop retry.
                if (!deleteEventHappened.Wait(lockFileDeleteEventWaitPeriod))
                {
                    fileSystem.File.Delete(lockFileName);
                }
            }
        }

        /// <summary>
        /// Acquires a file lock. Waits up to 10 seconds for an existing lock to be released before taking it over.
        /// </summary>
        public static RoamingFileLock Acquire(string fileName, IFileSystem fileSystem)
        {
            return new RoamingFileLock(fileName, fileSystem, DefaultWaitOnLockFile);
        }

        /// <summary>
        /// Acquires a file lock. Waits up to the given period for an existing lock to be released before taking it over.
        /// </summary>
        public static RoamingFileLock AcquireWithTimeout(string fileName, IFileSystem fileSystem, TimeSpan lockFileDeleteEventWaitPeriod)
        {
            return new RoamingFileLock(fileName, fileSystem, lockFileDeleteEventWaitPeriod);
        }
    }
}
