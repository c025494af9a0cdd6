// Stand-in for the product's COM server settings (MeldaRix.Client.Windows.COM.Settings), which are not in this repo.
namespace MeldaRix.Client.Windows.COM.Settings
{
    /// <summary>
    /// Settings of the Office (WOPI) integration.
    /// </summary>
    public interface IOfficeSettingsProvider
    {
        string WOPIServiceId { get; }
    }
}
