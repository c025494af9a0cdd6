/*
 * Copies an API file model into the sync layer's LocalFile, carrying over only the seven listed
 * properties; a field added to either model must be mapped here or the copy leaves it at its
 * default.
 */
using MeldaRix.Client.Sync.AppModel;
using File = MeldaRix.Api.Client.Models.File;

namespace MeldaRix.Client.Windows.Ui.Extensions
{
    public static class FileExtensions
    {
        public static LocalFile ToLocalFile(this File file) =>
            new()
            {
                url            = file.url,
                Id             = file.Id,
                StreamID       = file.StreamID,
                Name           = file.Name,
                FileName       = file.FileName,
                Zone           = file.Zone,
                FileSizeBytes  = file.FileSizeBytes
            };
    }
}
