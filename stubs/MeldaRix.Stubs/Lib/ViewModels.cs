// Stand-in for the product's shared view models (MeldaRix.Client.ViewModels), which is not in this repo.
using System;

namespace MeldaRix.Client.ViewModels
{
    public class ContactViewModel
    {
    }

    public class AccessControlViewModel
    {
    }

    public class CheckInCheckOutViewModel
    {
    }

    public class UserAuthenticationViewModel
    {
    }

    public class AddToFolderViewModel
    {
    }

    public class AddressBookViewModel
    {
    }

    public class SettingsViewModel
    {
    }

    public class ShareBaseViewModel
    {
    }

    public class ItemVersionViewModel
    {
    }

    public class OakwoodItemVersionViewModel
    {
    }

    public class WorkflowOptionsViewModel
    {
    }

    public class WorkflowsViewModel
    {
    }
}
