/*
 * Builds display names and initials from first name, last name, email and full-name values, and
 * fills a missing first or last name by splitting the full name. A contact whose Id starts with
 * "g" is treated as a group and shown by its full name instead.
 */
using System;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Windows.Ui.Resources;
using GalaSoft.MvvmLight.Messaging;

namespace MeldaRix.Client.Windows.Ui.Helpers
{
    public class FormattedDisplayNameHelper
    {
        public FormattedDisplayNameHelper(Contact contact)
            : this(contact?.FirstName, contact?.LastName, contact?.Email, contact?.Name, !string.IsNullOrEmpty(contact?.Id) && contact.Id.StartsWith("g"))
        {
        }

        public FormattedDisplayNameHelper(User user)
            : this(user?.FirstName, user?.LastName, user?.Email, user?.Name)
        {
        }

        public FormattedDisplayNameHelper(string fname, string lname, string email, string name, bool fromGroup = false)
        {
            // Stored first because ExtractFirstAndLastName reads it.
            fullName = name;

            FirstName = fname ?? string.Empty;
            LastName = lname ?? string.Empty;
            Email = email ?? string.Empty;
            IsFromGroup = fromGroup;

            // Either name being blank triggers extraction, which may also overwrite the name that
            // was given.
            if (string.IsNullOrWhiteSpace(FirstName) || string.IsNullOrWhiteSpace(LastName))
            {
                ExtractFirstAndLastName();
            }
        }

        public string FirstName { get; private set; }

        public string LastName { get; private set; }

        public string Email { get; }

        public bool IsFromGroup { get; }

        private readonly string fullName;

        /// <summary>
        /// The format gets FirstName as {0} and LastName as {1}; for example "{1}, {0}" with Ann
        /// and Lee gives "Lee, Ann". With only one name, that name is returned alone.
        /// </summary>
        public string GetDisplayName(string format = null, bool defaultToEmail = true)
        {
            if (IsFromGroup)
            {
                if (!string.IsNullOrEmpty(fullName))
                {
                    return fullName;
                }

                return defaultToEmail ? Email : string.Empty;
            }

            if (string.IsNullOrWhiteSpace(FirstName) && string.IsNullOrWhiteSpace(LastName))
            {
                return defaultToEmail ? Email : string.Empty;
            }

            if (string.IsNullOrWhiteSpace(format))
            {
                format = AppResources.DisplayName_LastFirst;
            }

            if (!string.IsNullOrWhiteSpace(FirstName) && !string.IsNullOrWhiteSpace(LastName))
            {
                return string.Format(format, FirstName, LastName);
            }

            if (string.IsNullOrWhiteSpace(FirstName))
            {
                return LastName;
            }

            return FirstName;
        }

        public string GetInitials()
        {
            string initials = string.Empty;

            if (!string.IsNullOrWhiteSpace(FirstName))
            {
                initials = FirstName.Substring(0, 1);
            }

            if (!string.IsNullOrWhiteSpace(LastName))
            {
                initials += LastName.Substring(0, 1);
            }

            if (string.IsNullOrWhiteSpace(initials))
            {
                initials = !string.IsNullOrWhiteSpace(Email) ? Email.Substring(0, 1) : string.Empty;
            }

            return initials.ToUpper();
        }

        private void ExtractFirstAndLastName()
        {
            if (string.IsNullOrWhiteSpace(fullName))
            {
                return;
            }

            // A comma comes before a space: "Lee, Ann Marie" gives LastName "Lee" and FirstName
            // "Ann Marie".
            if (fullName.IndexOf(',') > -1)
            {
                var names = fullName.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                if (names.Length > 0)
                {
                    LastName = names[0].Trim();
                    if (names.Length > 1)
                    {
                        FirstName = names[1].Trim();
                    }
                }
            }
            else if (fullName.IndexOf(' ') > -1)
            {
                var names = fullName.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (names.Length > 0)
                {
                    FirstName = names[0].Trim();
                    if (names.Length > 1)
                    {
                        LastName = names[1].Trim();
                    }
                }
            }
        }
    }
}
