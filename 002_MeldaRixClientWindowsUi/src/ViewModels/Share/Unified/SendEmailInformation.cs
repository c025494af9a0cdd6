/*
 * Carries the subject, body text, share options and recipient contacts of an email share as a
 * single mutable value.
 */
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Ui.Services.Share;
using System.Collections.ObjectModel;

namespace MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified
{
	public struct SendEmailInformation
	{
		public string EmailSubject { get; set; }

		public string EmailMessage { get; set; }

		public ShareOptions ShareOptions { get; set; }

		public ObservableCollection<ContactViewModel> Contacts { get; set; }
	}
}
