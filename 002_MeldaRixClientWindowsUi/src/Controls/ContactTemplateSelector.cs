/*
 * Picks GroupTemplate for a ContactViewModel whose contact Id starts with "g", and ContactTemplate
 * for everything else, including non-contact items and null Ids.
 */
using MeldaRix.Client.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace MeldaRix.Client.Windows.Ui.Controls
{
    public class ContactTemplateSelector : DataTemplateSelector
    {
        public DataTemplate ContactTemplate { get; set; }
        public DataTemplate GroupTemplate { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            var contact = item as ContactViewModel;

            if (contact?.Contact?.Id != null && contact.Contact.Id.StartsWith("g"))
            {
                return GroupTemplate;
            }

            return ContactTemplate;
        }
    }
}
