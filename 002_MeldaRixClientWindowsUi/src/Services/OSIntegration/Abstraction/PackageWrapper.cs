/*
 * Holds only the full name of a package found for the user.
 */
namespace MeldaRix.Client.Windows.Ui.Services.OSIntegration.Abstraction
{
    public class PackageWrapper
    {
        public string FullName { get; set; }
    }
}
