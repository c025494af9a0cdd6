/*
 * Reads a file's size and extension without throwing on a null FileInfo, returning -1 or ".null"
 * as markers instead.
 */
using System.IO;

namespace MeldaRix.Client.Windows.Ui.Extensions
{
    public static class FileInfoExtensions
    {
        public static long GetSafeFileSize(this FileInfo fileInfo) => fileInfo is null ? -1 : fileInfo.Length;

        public static string GetSafeFileExtension(this FileInfo fileInfo) => fileInfo is null ? ".null" : Path.GetExtension(fileInfo.Name);
    }
}
