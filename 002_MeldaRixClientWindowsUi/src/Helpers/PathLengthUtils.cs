/*
 * Checks whether the last component of a file or directory path reaches the 255-character
 * component limit. Both public checks reject null or empty input with an ArgumentException and
 * then share one length test.
 */
using System;
using System.IO.Abstractions;

namespace MeldaRix.Client.Windows.Ui.Helpers
{
    public class PathLengthUtils : IPathLengthUtils
    {
        private const int MaxComponentNameLength = 255;

        private readonly IFileSystem fileSystem;
        private readonly string tempDir;
        private readonly char[] directorySeparator;

        public PathLengthUtils(IFileSystem fileSystem)
        {
            this.fileSystem = fileSystem;
            directorySeparator = new[] { fileSystem.Path.DirectorySeparatorChar };
            tempDir = fileSystem.Path.GetTempPath();
            // Trailing separators are trimmed, so a temp path such as "C:\Temp\" is stored as
            // "C:\Temp".
            if (tempDir.EndsWith(string.Format("{0}", fileSystem.Path.DirectorySeparatorChar)))
            {
                tempDir = tempDir.TrimEnd(directorySeparator);
            }
        }

        public bool IsDirectoryPathTooLong(string fullDirPath)
        {
            if (string.IsNullOrEmpty(fullDirPath))
            {
                throw new ArgumentException("fullDirPath");
            }

            return LongerThanComponentNameLength(fullDirPath);
        }

        public bool IsFilePathTooLong(string fullFilePath)
        {
            if (string.IsNullOrEmpty(fullFilePath))
            {
                throw new ArgumentException("fullFilePath");
            }

            return LongerThanComponentNameLength(fullFilePath);
        }

        private bool LongerThanComponentNameLength(string fullFilePath)
        {
            // Only the final name is measured, not the whole path: a 255-character name counts as
            // too long even in a short directory. If GetFileName returns null, the comparison with
            // null is false.
            return fileSystem.Path.GetFileName(fullFilePath)?.Length >= MaxComponentNameLength;
        }
    }
}
