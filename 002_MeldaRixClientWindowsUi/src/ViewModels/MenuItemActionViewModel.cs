/*
 * Describes one menu entry: a label, the command it runs with its parameter, and an optional
 * collection of child entries of the same type, so menus can nest. Each setter skips a value equal
 * to the current one and otherwise raises a notification named after the property.
 */
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.ViewModels;
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace MeldaRix.Client.Windows.Ui.ViewModels
{
    public class MenuItemActionViewModel : SFViewModelBase
    {
        private string label;
        private ICommand command;
        private object commandParameter;
        private ObservableCollection<MenuItemActionViewModel> subActions;

        public MenuItemActionViewModel(IAppService appService,
            IMessenger messenger,
            IUIDispatcherService dispatcherService,
            IIdentityService identityService) :
            base(appService, messenger, dispatcherService, identityService)
        { }

        public string Label
        {
            get { return label; }
            set
            {
                // String != compares text, so assigning an equal string raises nothing.
                if (label != value)
                {
                    label = value;
                    OnPropertyChanged("Label");
                }
            }
        }

        public ICommand Command
        {
            get { return command; }
            set
            {
                if (command == value)
                {
                    return;
                }

                command = value;
                OnPropertyChanged("Command");
            }
        }

        public object CommandParameter
        {
            get { return commandParameter; }
            set
            {
                // == on object compares references. A value boxed twice, for example the int 5,
                // therefore counts as a change and raises the notification.
                if (commandParameter == value)
                {
                    return;
                }

                commandParameter = value;
                OnPropertyChanged("CommandParameter");
            }
        }

        public ObservableCollection<MenuItemActionViewModel> SubActions
        {
            get { return subActions; }
            set
            {
                // Only replacing the whole collection notifies here. Adding to or removing from
                // the current collection raises only that collection's own events.
                if (subActions == value)
                {
                    return;
                }

                subActions = value;
                OnPropertyChanged("SubActions");
            }
        }
    }
}
