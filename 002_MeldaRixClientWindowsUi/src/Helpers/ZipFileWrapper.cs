using System.IO.Compression;
using MeldaRix.Client.Windows.Cbfs.Services.Zipping;

namespace MeldaRix.Client.Windows.Ui.Helpers
{
    public class ZipFileWrapper : IZipFileWrapper
    {
        public void CreateFromDirectory(string sourceDirectoryName, string destinationArchiveFileName)
        {
            // Throws if the destination file already exists.
            ZipFile.CreateFromDirectory(sourceDirectoryName, destinationArchiveFileName);
        }
    }
}
