/*
 * Zips an entire directory into an archive file at the given path.
 */
namespace MeldaRix.Client.Windows.Ui.Helpers
{
    public interface IZipFileWrapper
    {
        void CreateFromDirectory(string sourceDirectoryName, string destinationArchiveFileName);
    }
}
