// Stand-in for the product's model converters (MeldaRix.Client.Windows.Models.Converters), which are not in this repo.
namespace MeldaRix.Client.Windows.Models.Converters
{
    /// <summary>
    /// Converts between the file-sharing service's items and the drive's local models. Its
    /// conversions take and return the API SDK's types (Item, File, Folder, ItemInfo, ItemAction)
    /// and the sync engine's LastKnownRemoteFile, so they are declared with those types.
    /// </summary>
    public interface IModelConverter
    {
    }
}
