// Stand-in for the product's shared view-model messages (MeldaRix.Client.ViewModels.Messages), which is not in this repo.
using System;

namespace MeldaRix.Client.ViewModels.Messages
{
    public class AddToFolderCompleteMessage
    {
    }

    public class ContactSelectedMessage
    {
    }

    public class UpdateAccessControlCompleteMessage
    {
    }

    public class AccessControlDeletedMessage
    {
    }
}
