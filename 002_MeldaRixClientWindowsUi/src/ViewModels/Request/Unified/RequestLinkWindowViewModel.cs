/*
 * Top-level view model for the request-link window of one folder. It owns a single link
 * sub-control view model, created in the constructor from the injected services. Load sets the
 * folder, waits for the sub-control to finish loading, and brackets that work with the IsBusy and
 * IsLoaded flags inherited from the base class.
 */
using System.Threading.Tasks;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Enums;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Cbfs.Helpers;
using MeldaRix.Client.Windows.Ui.Services.Share;
using MeldaRix.Client.Windows.Ui.ViewModels.Request.Unified.SubControl;
using GalaSoft.MvvmLight.Messaging;
using System;
namespace MeldaRix.Client.Windows.Ui.ViewModels.Request.Unified;

public class RequestLinkWindowViewModel : RequestViewModelBase
{
    private RequestGetLinkControlViewModel _requestGetLinkControlViewModel;

    public RequestGetLinkControlViewModel RequestGetLinkControlViewModel
    {
        get => _requestGetLinkControlViewModel;
        private set
        {
            if (_requestGetLinkControlViewModel == value)
                return;

            _requestGetLinkControlViewModel = value;
            OnPropertyChanged(nameof(RequestGetLinkControlViewModel));
        }
    }

    public RequestLinkWindowViewModel(
        IAppService appService,
        IMessenger messenger,
        IUIDispatcherService dispatcherService,
        IIdentityService identityService,
        IItemShareService itemShareService,
        IClipboardService clipboardService,
        ILogger logger,
        IMeldaRixRegistryWrapper registryHelper
    )
        : base(appService, messenger, dispatcherService, identityService)
    {
        // The child is created once per window and reused by every Load call.
        RequestGetLinkControlViewModel = new RequestGetLinkControlViewModel(appService, messenger, dispatcherService, identityService, itemShareService,
            clipboardService, logger, registryHelper);

        // Remains false until the first Load completes.
        IsLoaded = false;
    }

    /// <summary>
    /// IsBusy goes true before the child load starts, and IsLoaded is set before IsBusy clears. So
    /// a view that waits for IsLoaded sees the window still marked busy at that moment.
    /// </summary>
    public async Task Load(SendType sendType, Folder folder)
    {
        IsBusy = true;

        Folder = folder;
        await RequestGetLinkControlViewModel.Load(folder, sendType);

        IsLoaded = true;
        IsBusy = false;
    }
}
