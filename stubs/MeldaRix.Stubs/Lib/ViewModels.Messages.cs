// Stand-in for the product's shared view-model messages (MeldaRix.Client.ViewModels.Messages), which is not in this repo.
using System;
using System.Collections.Generic;

namespace MeldaRix.Client.ViewModels.Messages
{
    /// <summary>
    /// People were given access to folders.
    /// </summary>
    public class AddToFolderCompleteMessage
    {
        public AddToFolderCompleteMessage(IList<MeldaRix.Api.Client.Models.Folder> folders, IList<MeldaRix.Api.Client.Models.AccessControl> accessControls, string message)
        {
            Folders = folders ?? new List<MeldaRix.Api.Client.Models.Folder>();
            AccessControls = accessControls ?? new List<MeldaRix.Api.Client.Models.AccessControl>();
            Message = message;
        }

        public IList<MeldaRix.Api.Client.Models.Folder> Folders { get; }

        public IList<MeldaRix.Api.Client.Models.AccessControl> AccessControls { get; }

        /// <summary>
        /// The notification text sent to the people added; null when none is sent.
        /// </summary>
        public string Message { get; }
    }

    /// <summary>
    /// A contact was selected or deselected in a contact list; its IsSelected tells which.
    /// </summary>
    public class ContactSelectedMessage
    {
        public ContactSelectedMessage(ContactViewModel viewModel)
        {
            ViewModel = viewModel;
        }

        public ContactViewModel ViewModel { get; }
    }

    public class UpdateAccessControlCompleteMessage
    {
        public UpdateAccessControlCompleteMessage(AccessControlViewModel accessControl)
        {
            AccessControl = accessControl;
        }

        public AccessControlViewModel AccessControl { get; }
    }

    public class AccessControlDeletedMessage
    {
        public AccessControlDeletedMessage(AccessControlViewModel accessControl)
        {
            AccessControl = accessControl;
        }

        public AccessControlViewModel AccessControl { get; }
    }

    public class CheckInCompleteMessage : MeldaRix.Client.Core.Messages.IOperationMessage
    {
        public CheckInCompleteMessage(MeldaRix.Api.Client.Models.File file)
        {
            File = file;
        }

        public MeldaRix.Api.Client.Models.File File { get; }

        public MeldaRix.Client.Core.MeldaRixOperation Operation => MeldaRix.Client.Core.MeldaRixOperation.CheckIn;
    }

    public class CheckOutCompleteMessage : MeldaRix.Client.Core.Messages.IOperationMessage
    {
        public CheckOutCompleteMessage(MeldaRix.Api.Client.Models.File file)
        {
            File = file;
        }

        public MeldaRix.Api.Client.Models.File File { get; }

        public MeldaRix.Client.Core.MeldaRixOperation Operation => MeldaRix.Client.Core.MeldaRixOperation.CheckOut;
    }

    public class DiscardCheckOutCompleteMessage : MeldaRix.Client.Core.Messages.IOperationMessage
    {
        public DiscardCheckOutCompleteMessage(MeldaRix.Api.Client.Models.File file)
        {
            File = file;
        }

        public MeldaRix.Api.Client.Models.File File { get; }

        public MeldaRix.Client.Core.MeldaRixOperation Operation => MeldaRix.Client.Core.MeldaRixOperation.DiscardCheckOut;
    }

    /// <summary>
    /// A note was saved on an item.
    /// </summary>
    public class EditNoteCompleteMessage : MeldaRix.Client.Core.Messages.IOperationMessage
    {
        public MeldaRix.Client.Core.MeldaRixOperation Operation => MeldaRix.Client.Core.MeldaRixOperation.EditNote;
    }

    /// <summary>
    /// Asks for a web page of the account to be opened in the browser.
    /// </summary>
    public class OpenInWebMessage
    {
        public OpenInWebMessage(Uri uri)
        {
            Uri = uri;
        }

        public Uri Uri { get; }
    }

    /// <summary>
    /// Items were shared by e-mail.
    /// </summary>
    public class SendItemsCompleteMessage
    {
        public SendItemsCompleteMessage(IList<MeldaRix.Api.Client.Models.Item> items, bool success)
        {
            Items = items ?? new List<MeldaRix.Api.Client.Models.Item>();
            Success = success;
        }

        public IList<MeldaRix.Api.Client.Models.Item> Items { get; }

        public bool Success { get; }
    }

    /// <summary>
    /// An encrypted e-mail was created (null when creating it failed).
    /// </summary>
    public class CreateEncryptedEmailCompleteMessage
    {
        public CreateEncryptedEmailCompleteMessage(MeldaRix.Api.Client.Models.EncryptedEmail encryptedEmail)
        {
            EncryptedEmail = encryptedEmail;
        }

        public MeldaRix.Api.Client.Models.EncryptedEmail EncryptedEmail { get; }
    }

    /// <summary>
    /// An encrypted e-mail was sent.
    /// </summary>
    public class SendEncryptedEmailCompleteMessage
    {
    }

    /// <summary>
    /// Asks for the permissions of the given access list to be edited.
    /// </summary>
    public class EditAccessControlsMessage
    {
        public EditAccessControlsMessage(IList<AccessControlViewModel> accessControls)
        {
            AccessControls = accessControls ?? new List<AccessControlViewModel>();
        }

        public IList<AccessControlViewModel> AccessControls { get; }
    }
}
