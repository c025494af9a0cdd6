/*
 * Chooses the contact template for access entries whose principal is a user, and the group
 * template for everything else.
 */
namespace MeldaRix.Client.Windows.Ui.Controls
{
    using System.Windows;
    using System.Windows.Controls;
    using global::MeldaRix.Client.ViewModels;

    public class UserTemplateSelector : DataTemplateSelector
    {
        public DataTemplate ContactTemplate { get; set; }

        public DataTemplate GroupTemplate { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            // The item must be an AccessControlViewModel or null; null items and null principals
            // fall through to the group template.
            if (((AccessControlViewModel)item)?.AccessControl?.Principal is Api.Client.Models.User)
            {
                return this.ContactTemplate;
            }

            return this.GroupTemplate;
        }
    }
}
