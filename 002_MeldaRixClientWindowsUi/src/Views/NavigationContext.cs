/*
 * Holds an id and a parameter object that BasePage hands to pages through its typed getters.
 */
namespace MeldaRix.Client.Windows.Ui.Views
{
    public class NavigationContext
    {
        public object NavigationId { get; set; }
        public object NavigationParameter { get; set; }

        public NavigationContext(object id, object parameter)
        {
            NavigationId = id;
            NavigationParameter = parameter;
        }
    }
}
