/*
 * Creates a zip archive from a whole directory through ZipFile, behind the IZipFileWrapper
 * interface.
 */
using System.IO.Compression;

namespace MeldaRix.Client.Windows.Ui.Helpers
{
    public class ZipFileWrapper : IZipFileWrapper
    {
        public void CreateFromDirectory(string sourceDirectoryName, string destinationArchiveFileName)
        {
            ZipFile.CreateFromDirectory(sourceDirectoryName, destinationArchiveFileName);
        }
    }
}
