/*
 * Holds what one dashboard error entry displays: the item type, the item name, the error message
 * and an action description. Derived view models fill these values through protected setters. Each
 * setter raises PropertyChanged only when the new value differs from the stored one.
 */
using MeldaRix.Client.Services;
using MeldaRix.Client.ViewModels;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Windows.Cbfs.RemoteAction;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Windows.Ui.Helpers;
using MeldaRix.Client.Windows.Models.Types;
using ItemType = MeldaRix.Client.Windows.Cbfs.RemoteAction.ItemType;

namespace MeldaRix.Client.Windows.Ui.ViewModels
{
    public class ErrorViewModel : DashboardItemViewModel
    {
        private ItemType itemType;
        private FileName itemName;
        private string errorMessage;
        private string actionDescription;

        /// <summary>
        /// Protected ctor to support inheritance
        /// </summary>
        protected ErrorViewModel(
            IAppService appService,
            IMessenger messenger,
            IUIDispatcherService dispatcherService,
            IPathResolver pathResolver,
            ILogger logger,
            IIdentityService identityService)
            : base(appService, messenger, dispatcherService, pathResolver, logger, identityService)
        {
        }

        public ItemType ItemType
        {
            get => itemType;
            protected set
            {
                // The check calls Equals instead of !=, so it relies on ItemType's own equality;
                // an equal value raises no event.
                if (!itemType.Equals(value))
                {
                    itemType = value;
                    OnPropertyChanged(nameof(ItemType));
                }
            }
        }

        public FileName ItemName
        {
            get => itemName;
            protected set
            {
                // FileName is compared with its != operator, so assigning an equal name leaves
                // bindings untouched.
                if (itemName != value)
                {
                    itemName = value;
                    OnPropertyChanged(nameof(ItemName));
                }
            }
        }

        public string ErrorMessage
        {
            get => errorMessage;
            protected set
            {
                // Strings compare by value here, so setting the same message text again raises no
                // notification.
                if (errorMessage != value)
                {
                    errorMessage = value;
                    OnPropertyChanged(nameof(ErrorMessage));
                }
            }
        }

        public string ActionDescription
        {
            get => actionDescription;
            protected set
            {
                // Like the other setters, a change raises a notification only for this property;
                // none of the others depend on it.
                if (actionDescription != value)
                {
                    actionDescription = value;
                    OnPropertyChanged(nameof(ActionDescription));
                }
            }
        }
    }
}
