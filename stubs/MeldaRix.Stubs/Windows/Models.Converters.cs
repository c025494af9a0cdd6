// Stand-in for the product's model converters (MeldaRix.Client.Windows.Models.Converters), which are not in this repo.
namespace MeldaRix.Client.Windows.Models.Converters
{
    /// <summary>
    /// Converts between the file-sharing service's items and the drive's local models. Its
    /// conversions work on the API SDK's items and the sync engine's last-known records, which
    /// live in those libraries.
    /// </summary>
    public interface IModelConverter
    {
    }
}
