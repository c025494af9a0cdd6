/*
 * Abstract base for request view models that adds a Folder property and a SetBusy helper that sets
 * IsBusy. The Folder setter is protected, so only subclasses assign it, and it raises
 * PropertyChanged only when the new value differs. ShowDialogDelegate describes an async callback
 * that takes a send type and a folder.
 */
using GalaSoft.MvvmLight.Messaging;

using System.Threading.Tasks;

using MeldaRix.Api.Client.Models;

using MeldaRix.Client.Enums;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.ViewModels;

namespace MeldaRix.Client.Windows.Ui.ViewModels.Request
{
    public abstract class RequestViewModelBase : SFViewModelBase
    {
        public delegate Task ShowDialogDelegate(SendType sendType, Folder folder);

        private Folder folder;

        public Folder Folder
        {
            get => this.folder;
            protected set
            {
                // When != reports no difference, the assignment and the notification are both
                // skipped, so reassigning the current folder raises no PropertyChanged.
                if (this.folder != value)
                {
                    this.folder = value;
                    this.OnPropertyChanged(nameof(Folder));
                }
            }
        }

        protected RequestViewModelBase(IAppService appService, IMessenger messenger, IUIDispatcherService dispatcherService, IIdentityService identityService) : base(appService, messenger, dispatcherService, identityService)
        {
        }

        protected void SetBusy(bool value)
        {
            this.IsBusy = value;
        }
    }
}
