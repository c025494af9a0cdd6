/*
 * Holds the state of an encrypt-email choice in the share UI: whether it is checked and whether it
 * is enabled. Changing the checked value raises EncryptEmailChanged with the new value. Load sets
 * both properties but raises the event only if the checked value actually changes.
 */
using MeldaRix.Client.ViewModels;
using System;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;

namespace MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified.SubControl
{
    public class EncryptEmailViewModel : SFViewModelBase
    {
        public EncryptEmailViewModel(
            IAppService appService,
            IMessenger messenger,
            IUIDispatcherService dispatcherService,
            IIdentityService identityService)
            : base(appService, messenger, dispatcherService, identityService)
        {
        }

        public event EventHandler<EncryptEmailUpdateEventArgs> EncryptEmailChanged;

        private bool encryptEmailIsChecked;
        public bool EncryptEmailIsChecked
        {
            get => encryptEmailIsChecked;
            set
            {
                // Set returns true only when the value differs, so assigning the same value again
                // raises neither a property change nor EncryptEmailChanged.
                var changed = Set(nameof(EncryptEmailIsChecked), ref encryptEmailIsChecked, value);
                if (changed)
                {
                    OnEncryptEmailChanged();
                }
            }
        }

        private bool enableEncryptedEmail;
        public bool EnableEncryptedEmail
        {
            get => enableEncryptedEmail;
            set
            {
                // Changing the enabled state raises only a property change; EncryptEmailChanged is
                // not raised.
                Set(nameof(EnableEncryptedEmail), ref enableEncryptedEmail, value);
            }
        }

        public void Load(bool encryptEmailIsChecked, bool enableEncryptEmail)
        {
            // Assigned through the property, so loading a different checked value also raises
            // EncryptEmailChanged.
            EncryptEmailIsChecked = encryptEmailIsChecked;
            EnableEncryptedEmail = enableEncryptEmail;
        }

        private void OnEncryptEmailChanged()
        {
            EncryptEmailChanged?.Invoke(this, new EncryptEmailUpdateEventArgs
            {
                EncryptEmailUpdated = EncryptEmailIsChecked
            });
        }
    }

    public class EncryptEmailUpdateEventArgs : EventArgs
    {
        public bool EncryptEmailUpdated { get; set; }
    }
}
