/*
 * Reports whether a contact already has an entry in an item's access-control list, matching by
 * contact id.
 */
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Ui.ViewModels;
using System.Linq;

namespace MeldaRix.Client.Windows.Ui.Extensions
{
    public static class ContactViewModelExtensions
    {
        public static bool IsInItemAcl(this ContactViewModel contactViewModel, SfWindowsItemViewModel itemVm)
        {
            // A contact without an id, or an item without an access list, counts as not present.
            if (contactViewModel?.Contact?.Id == null || itemVm?.AccessControls == null)
            {
                return false;
            }

            return itemVm.AccessControls.Any(acl => acl?.ContactViewModel?.Contact?.Id == contactViewModel.Contact.Id);
        }
    }
}
