/*
 * Returns the process command-line arguments through an interface.
 */
namespace MeldaRix.Client.Windows.Ui.Helpers
{
    public interface IEnvironmentWrapper
    {
        string[] GetCommandLineArgs();
    }
}
