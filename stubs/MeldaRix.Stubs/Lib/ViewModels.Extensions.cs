// Stand-in for the product's view-model extensions (MeldaRix.Client.ViewModels.Extensions), which are not in this repo.
using System.Collections.Generic;
using System.Linq;

namespace MeldaRix.Client.ViewModels.Extensions
{
    public static class ContactViewModelExtensions
    {
        /// <summary>
        /// Adds the contact unless one with the same view-model id is already in the list.
        /// </summary>
        public static bool TryAddContact(this ICollection<ContactViewModel> contacts, ContactViewModel contact)
        {
            if (contacts == null || contact == null || contacts.Any(c => c.ViewModelId() == contact.ViewModelId()))
            {
                return false;
            }

            contacts.Add(contact);
            return true;
        }
    }
}
