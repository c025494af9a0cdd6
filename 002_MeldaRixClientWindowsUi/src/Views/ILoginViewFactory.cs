/*
 * Declares one parameterless Get method that returns a BasePage.
 */
namespace MeldaRix.Client.Windows.Ui.Views
{
    public interface ILoginViewFactory
    {
        BasePage Get();
    }
}
