/*
 * Builds placeholder file entries for a dummy connector file and a refresh-in-progress file, each
 * with Name and FileName set to the same name taken from app resources. It also recognises the
 * connector placeholder by the file name part of a path.
 */
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Models.Types;
using MeldaRix.Client.Windows.Ui.Resources;

namespace MeldaRix.Client.Windows.Ui.Services
{
    public class DummyItemsService : IDummyItemsService
    {
        public FileSystemFile GetDummyConnectorFile()
        {
            return new FileSystemFile
            {
                Name = new FileName(AppResources.DummyConnectorFileName),
                FileName = new FileName(AppResources.DummyConnectorFileName),
            };
        }

        public FileSystemFile GetRefreshInProgressFile()
        {
            return new FileSystemFile
            {
                Name = new FileName(AppResources.DummyRefreshPlaceholderFileName),
                FileName = new FileName(AppResources.DummyRefreshPlaceholderFileName),
            };
        }

        public bool IsDummyConnectorItemPath(InternalPath path)
        {
            // Only the last path segment is compared, so a file with the placeholder's name in any
            // folder counts as the dummy connector item.
            return path.GetFileName() == new FileName(AppResources.DummyConnectorFileName);
        }
    }
}
