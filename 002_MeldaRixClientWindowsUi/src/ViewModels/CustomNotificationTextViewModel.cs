/*
 * Holds editable notification text for binding and broadcasts it through the messenger on request.
 * Setting NotificationText raises PropertyChanged only when the value differs.
 * ChangeNotificationText sends whatever text is current as a CustomNotificationTextChangedMessage.
 */
namespace MeldaRix.Client.Windows.Ui.ViewModels
{
    using MeldaRix.Client.Services;
    using MeldaRix.Client.Windows.Ui.Messages;
    using MeldaRix.Client.Windows.Ui.Resources;
    using GalaSoft.MvvmLight.Messaging;

    public class CustomNotificationTextViewModel : MeldaRix.Client.ViewModels.SFViewModelBase
    {
        private string notificationText;

        public CustomNotificationTextViewModel(IAppService appService, IMessenger messenger,
            Core.Services.IUIDispatcherService dispatcherService, IIdentityService identityService) : base(appService,
            messenger, dispatcherService, identityService)
        {
        }

        public void ChangeNotificationText()
        {
            // Edits to NotificationText send nothing by themselves; recipients see the text only
            // when this method is called.
            this.MessengerInstance.Send(new CustomNotificationTextChangedMessage(this.NotificationText));
        }

        public string NotificationText
        {
            get
            {
                return this.notificationText;
            }

            set
            {
                if (this.notificationText != value)
                {
                    this.notificationText = value;
                    this.OnPropertyChanged(nameof(this.NotificationText));
                }
            }
        }
    }
}
