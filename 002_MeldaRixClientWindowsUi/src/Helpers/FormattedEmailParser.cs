using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Models.Helpers;
using MeldaRix.Client.Services;
using MeldaRix.Client.ViewModels;
using GalaSoft.MvvmLight.Messaging;

namespace MeldaRix.Client.Windows.Ui.Helpers
{
    public static class FormattedEmailParser
    {
        /// <summary>
        /// Given a string containing none or more email addresses, puts the valid ones into a List and returns it.
        /// String may also contain display names which will be retrieved.
        /// </summary>
        public static List<ContactViewModel> ParseListOfAddresses(string s)
        {
            IAppService appService = ServiceLocator.Current.GetInstance<IAppService>();
            var cleanEmails = new List<ContactViewModel>();
            if (string.IsNullOrWhiteSpace(s))
            {
                return cleanEmails;
            }

            // Addresses are separated only by semicolons; a comma-separated list is read as one
            // entry and parsed by MailAddress.
            var dirtyEmails = s.Split(';').Where(str => !string.IsNullOrWhiteSpace(str)).Select(str => str);

            foreach (var email in dirtyEmails)
            {
                MailAddress mail;
                try
                {
                    // MailAddress accepts "Name <addr>" forms; the display name, possibly empty,
                    // is used as the first name.
                    mail = new MailAddress(email.Trim());
                    if (!WeakEmailValidation.IsValidEmailAddress(mail.Address))
                    {
                        continue;
                    }
                }
                catch (FormatException)
                {
                    // MailAddres constructor is what throws the FormatException
                    continue;
                }

                // Each address gets a new random id, so repeated addresses produce separate
                // contacts.
                ContactViewModel contact = new ContactViewModel(Guid.NewGuid().ToString(), appService, Ioc.Messenger, Ioc.DispatcherService, Ioc.ServiceLocator.GetInstance<IIdentityService>());
                contact.Contact = new Contact { Email = mail.Address, FirstName = mail.DisplayName };
                contact.AddToPersonalAddressBook = true;
                cleanEmails.Add(contact);
            }

            return cleanEmails;
        }
    }
}
