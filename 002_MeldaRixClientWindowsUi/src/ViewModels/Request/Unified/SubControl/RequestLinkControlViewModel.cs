/*
 * Drives a request-link panel for one folder. Load fetches the default request options, creates
 * the request link through the share service and sends an analytics event. The panel then exposes
 * the link URL, copy and mail-app commands, an access-level warning and any error text. Editing
 * options goes through a separate options view model: the edit command loads and shows it, and its
 * close events feed the chosen options back into UpdateRequestLinkAndOptions. Load must run first,
 * because the commands read the folder, send type, share and options it sets. An optional callback
 * redirects IsBusy to a parent view model.
 */
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Commands;
using MeldaRix.Client.Core.Messages;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Enums;
using MeldaRix.Client.Services;
using MeldaRix.Client.Services.Analytics;
using MeldaRix.Client.Services.Analytics.Events;
using MeldaRix.Client.Windows.Cbfs.Helpers;
using MeldaRix.Client.Windows.Models.Extensions;
using MeldaRix.Client.Windows.Ui.Messages;
using MeldaRix.Client.Windows.Ui.Services.Share;
using MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified.SubControl;
using GalaSoft.MvvmLight.Messaging;
using System;
using System.Threading.Tasks;
using static MeldaRix.Client.Core.Extensions.LinqExtensions;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Ui.ViewModels.Share;
using System.Collections.Generic;

namespace MeldaRix.Client.Windows.Ui.ViewModels.Request.Unified.SubControl;

/// <summary>
/// Maps an access level, or the email login choice, to warning text from the app resources.
/// </summary>
public static class AccessLevelWarnings
{
    private static readonly Dictionary<ShareAccessLevel?, string> WarningStrings =
        new()
        {
            {ShareAccessLevel.Anonymous, AppResources.RequestAccessOptionWarning_Link_Anonymous},
            {ShareAccessLevel.RequireUserInfo, AppResources.RequestAccessOptionWarning_Link_RequireUserInfo},
            {ShareAccessLevel.RequireLoginEmployeesAndClients, AppResources.RequestAccessOptionWarning_Link_RequireLoginEmployeesAndClients},
            {ShareAccessLevel.RequireLoginEmployeesOnly, AppResources.RequestAccessOptionWarning_Link_RequireLoginEmployeesOnly},
        };

    public static string GetString(ShareAccessLevel? accessLevel)
    {
        // A null level returns empty before the lookup. A level missing from the four-entry table
        // also returns empty, through the failed TryGetValue.
        if (!accessLevel.HasValue) return string.Empty;

        return !WarningStrings.TryGetValue(accessLevel, out var retVal) ? string.Empty : retVal;
    }

    public static string GetStringForEmail(bool requireRecipientLogin)
        => requireRecipientLogin
            ? AppResources.RequestAccessOptionWarning_Email_RequireLogin
            : AppResources.RequestAccessOptionWarning_Email_Anonymous;
}

public class RequestLinkControlViewModel : LinkViewModelBase
{
    private const string LogTag = "[RequestLinkControlViewModel]";

    /// <summary>
    /// The view supplies these delegates. Show receives the options view model to display, and
    /// Close receives whether the options were updated.
    /// </summary>
    public delegate void CloseOptionsDialogDelegate(bool dialogResult);
    public delegate void ShowOptionsDialogDelegate(RequestLinkOptionsWindowViewModel viewModel);

    private readonly IItemShareService itemShareService;
    private readonly IClipboardService clipboardService;
    private readonly IMeldaRixRegistryWrapper registryHelper;
    private readonly ILogger logger;

    /// <summary>
    /// Built once in the constructor and reused for every edit. Its overlay's two events are
    /// attached in the constructor and detached in OnUnloaded.
    /// </summary>
    private readonly RequestLinkOptionsWindowViewModel requestLinkOptionsWindowViewModel;

    private Action<bool> _setParentBusy;

    private Folder folder;
    private SendType sendType;

    private Api.Client.Models.Share share;
    private ShareOptions currentShareOptions;
    private ShareActionType shareActionType;

    private bool linkCopiedMessageVisibility;
    private bool linkPanelDisplayVisibility = true;
    private string shareAccessLevelWarning;
    /// <summary>
    /// True only while CloseOptionsDialog runs from a close request. A WindowClosed event raised
    /// during that call then leaves IsBusy alone, and the close-request handler resets it later.
    /// </summary>
    private bool closingEditOptionsWindow;
    private bool hasError;
    private string shareLinkError;
    private bool shareLinkAvailable;

    private RelayCommand copyLinkCommand;
    private RelayCommand editLinkOptionsCommand;
    private RelayCommand emailWithMailAppCommand;

    public Action<bool> SetParentBusy
    {
        get => _setParentBusy;
        private set
        {
            if (_setParentBusy != value)
            {
                _setParentBusy = value;
                OnPropertyChanged(nameof(SetParentBusy));
            }
        }
    }

    public virtual Api.Client.Models.Share Share
    {
        get => share;
        private set
        {
            // Set returns false for an unchanged value. Only a real change also notifies
            // ShareLinkUrl, which is derived from Share.
            if (!Set(nameof(Share), ref share, value))
                return;

            OnPropertyChanged(nameof(ShareLinkUrl));
        }
    }

    /// <summary>
    /// Null when there is no share yet or the share has no Uri.
    /// </summary>
    public string ShareLinkUrl => Share?.Uri?.AbsoluteUri;

    public bool LinkCopiedMessageVisibility
    {
        get => linkCopiedMessageVisibility;
        private set => Set(nameof(LinkCopiedMessageVisibility), ref linkCopiedMessageVisibility, value);
    }

    public bool LinkPanelDisplayVisibility
    {
        get => linkPanelDisplayVisibility;
        private set => Set(nameof(LinkPanelDisplayVisibility), ref linkPanelDisplayVisibility, value);
    }

    public string ShareAccessLevelWarning
    {
        get => shareAccessLevelWarning;
        private set => Set(nameof(ShareAccessLevelWarning), ref shareAccessLevelWarning, value);
    }

    public string ShareLinkError
    {
        get => shareLinkError;
        private set => Set(nameof(ShareLinkError), ref shareLinkError, value);
    }

    /// <summary>
    /// Returns true if the link can be copied or otherwise be manipulated
    /// IsBusy might be true, but we still want the user to be able to
    /// interact (ex. copy) with the link
    /// </summary>
    public bool ShareLinkAvailable
    {
        get => shareLinkAvailable;
        private set
        {
            // The copy command's CanExecute reads this property, so it is re-queried only when the
            // value actually changes.
            if (Set(nameof(ShareLinkAvailable), ref shareLinkAvailable, value))
                CopyLinkCommand?.RaiseCanExecuteChanged();
        }
    }

    public RelayCommand CopyLinkCommand
    {
        get => copyLinkCommand;
        protected set
        {
            if (copyLinkCommand != value)
            {
                copyLinkCommand = value;
                OnPropertyChanged(nameof(CopyLinkCommand));
            }
        }
    }

    public RelayCommand EditLinkOptionsCommand
    {
        get => editLinkOptionsCommand;
        protected set
        {
            if (editLinkOptionsCommand != value)
            {
                editLinkOptionsCommand = value;
                OnPropertyChanged(nameof(EditLinkOptionsCommand));
            }
        }
    }

    public RelayCommand EmailWithMailAppCommand
    {
        get => emailWithMailAppCommand;
        private set
        {
            if (emailWithMailAppCommand != value)
            {
                emailWithMailAppCommand = value;
                OnPropertyChanged(nameof(EmailWithMailAppCommand));
            }
        }
    }

    public ShowOptionsDialogDelegate ShowOptionsDialog;
    public CloseOptionsDialogDelegate CloseOptionsDialog;

    public RequestLinkControlViewModel(
        IAppService appService,
        IMessenger messenger,
        IUIDispatcherService dispatcherService,
        IIdentityService identityService,
        IItemShareService itemShareService,
        IClipboardService clipboardService,
        IMeldaRixRegistryWrapper registryHelper,
        ILogger logger,
        Action<bool> setParentBusy = null
    )
        : base(appService, messenger, dispatcherService, identityService)
    {
        IsLoaded = false;
        this.itemShareService = itemShareService;
        this.clipboardService = clipboardService;
        this.registryHelper = registryHelper;
        this.logger = logger;

        // When a callback is passed, every IsBusy write goes to the parent instead of this view
        // model.
        SetParentBusy = setParentBusy;

        // Copy is enabled only while ShareLinkAvailable is true. Mail is enabled only when a
        // default mail client is registered. Editing has no guard.
        CopyLinkCommand = new RelayCommand(ExecuteCopyLinkCommand, CanExecuteCopyCommand);
        EditLinkOptionsCommand = new RelayCommand(ExecuteEditLinkOptionsCommand);
        EmailWithMailAppCommand = new RelayCommand(ExecuteEmailWithMailAppCommand, CanExecuteEmailWithMailAppCommand);

        requestLinkOptionsWindowViewModel = new RequestLinkOptionsWindowViewModel(appService, messenger, dispatcherService, identityService, itemShareService);
        // These handlers keep this instance reachable from the options overlay until OnUnloaded
        // removes them.
        requestLinkOptionsWindowViewModel.RequestLinkOptionsOverlayViewModel.CloseRequestRaised += ShareOptionsView_CloseRequestRaised;
        requestLinkOptionsWindowViewModel.RequestLinkOptionsOverlayViewModel.WindowClosed += ShareOptionsView_WindowClosed;
    }

    public void OnUnloaded()
    {
        requestLinkOptionsWindowViewModel.RequestLinkOptionsOverlayViewModel.CloseRequestRaised -= ShareOptionsView_CloseRequestRaised;
        requestLinkOptionsWindowViewModel.RequestLinkOptionsOverlayViewModel.WindowClosed -= ShareOptionsView_WindowClosed;
    }

    public async Task Load(Folder folder, SendType sendType)
    {
        if (folder == null) throw new ArgumentNullException(nameof(folder));
        // RequestItems is the only send type accepted. Anything else throws before any state
        // changes.
        if (sendType != SendType.RequestItems) throw new ArgumentException($"{sendType} is not a supported {nameof(SendType)}", nameof(sendType));

        IsBusy = true;
        IsLoaded = false;

        this.folder = folder;
        this.sendType = sendType;

        // A Link action type and a cleared Share make the following update take the create path
        // rather than the update path.
        shareActionType = ShareActionType.Link;
        Share = null;

        // Options must be loaded first, because both the link creation and the analytics call read
        // currentShareOptions.
        await GetCurrentOptions();
        await UpdateRequestLinkAndOptions(currentShareOptions);

        // Sent whether or not creation succeeded. After a failure it reports the options loaded by
        // GetCurrentOptions.
        SendLinkAnalytics(currentShareOptions);

        // Resets the panel to show the link rather than the copied message, in case a previous
        // Load ended mid-copy.
        LinkCopiedMessageVisibility = false;
        LinkPanelDisplayVisibility = true;
        IsBusy = false;

        IsLoaded = true;
    }

    private void SendLinkAnalytics(ShareOptions options)
    {
        // ShareAccessLevel is nullable, so a missing level is reported as null rather than as
        // text.
        var analyticsEvent = AppService.AnalyticsService.Events.Request.Link(
            options.ShareAccessLevel?.ToString(),
            options.ExpirationDays,
            options.NotifyMeOnDownload);

        AppService.AnalyticsService.SendTrackEvent(analyticsEvent);
    }

    public bool HasError
    {
        get => hasError;
        private set => Set(nameof(HasError), ref hasError, value);
    }

    /// <summary>
    /// Override IsBusy to propagate state change to parent ViewModel
    /// </summary>
    public override bool IsBusy
    {
        // Writes go to the parent callback or to the base property, never to both. The getter
        // always reads the base value.
        get => base.IsBusy;
        set
        {
            if (SetParentBusy != null)
            {
                SetParentBusy(value);
            }
            else
            {
                base.IsBusy = value;
            }
        }
    }

    private void HandleShareResult(ShareResult shareResult)
    {
        // Success clears the error text and flag. Failure stores the result's display string,
        // which UpdateRequestLinkAndOptions then checks for emptiness.
        if (shareResult.IsSuccess)
        {
            ShareLinkError = string.Empty;
            HasError = false;
        }
        else
        {
            ShareLinkError = shareResult.ToDisplayString();
            HasError = true;
        }
    }
    private async Task<bool> UpdateRequestLinkAndOptions(ShareOptions newOptions)
    {
        IsBusy = true;

        // An existing share is updated, unless none exists yet or the folder is a connector item.
        // In those cases a new request is created.
        var editing = Share != null && !folder.IsConnectorItem();
        var (shareResult, posibleError) = editing
            ? await itemShareService.UpdateRequest(Share, folder, newOptions, sendType)
            : await itemShareService.CreateRequest(folder, newOptions, sendType);

        // Share and currentShareOptions change only on success. A failed update leaves both at
        // their previous values, so a later edit starts from the last working options.
        if (posibleError.IsSuccess)
        {
            Share = shareResult;
            currentShareOptions = newOptions;
        }

        HandleShareResult(posibleError);
        // True when there is no error, or when the call was a create. Example: a failed update
        // gives error text with editing true, so the value is false and copy is disabled. A failed
        // create still gives true.
        ShareLinkAvailable = ShareLinkError.IsNullOrEmpty() || !editing;

        logger.Debug($"{LogTag} Generated/updated request link : {Share?.Uri?.AbsoluteUri}");

        // The warning follows currentShareOptions, so after a failure it still describes the last
        // successful options.
        UpdateAccessLevelWarning();
        IsBusy = false;

        // The caller gets true when no error text was set.
        return ShareLinkError.IsNullOrEmpty();
    }

    private bool CanExecuteCopyCommand()
    {
        return ShareLinkAvailable;
    }

    /// <summary>
    /// Runs as async void from the relay command. A null or malformed URL makes the Uri constructor
    /// throw, which is logged, and the method returns before the clipboard is touched.
    /// </summary>
    private async void ExecuteCopyLinkCommand()
    {
        Uri linkUri = null;

        try
        {
            linkUri = new Uri(ShareLinkUrl);
        }
        catch (Exception e)
        {
            logger.Error(e, $"{LogTag} url format error");
            return;
        }

        clipboardService.SetUri(linkUri);

        logger.Debug($"{LogTag} Copied link to clipboard");
        SetDisplay(true);
        // Other view models are told, through the messenger, which link was copied.
        MessengerInstance.Send(new LinkGenerationCompleteMessage(linkUri));
        AppService.AnalyticsService.SendTrackEvent(AppService.AnalyticsService.Events.Request.CopyLink);

        // The copied message replaces the link panel for 1500 ms, and then the two swap back.
        await Task.Delay(1500);
        SetDisplay(false);
    }

    private bool CanExecuteEmailWithMailAppCommand()
    {
        // The check runs whenever the command re-queries CanExecute, and a null or blank registry
        // value disables the command.
        return !string.IsNullOrWhiteSpace(registryHelper.GetDefaultEmailClient());
    }

    private void ExecuteEmailWithMailAppCommand()
    {
        // Both guards log and return without sending anything, so the command is harmless before
        // Load has produced a share with a Uri.
        if (Share == null)
        {
            logger.Warn(LogTag + " ExecuteEmailWithMailAppCommand called with null share");
            return;
        }

        if (Share.Uri == null)
        {
            logger.Warn(LogTag + " ExecuteEmailWithMailAppCommand called with null share link");
            return;
        }

        // The finally block clears IsBusy and records the analytics event even if sending the
        // message throws.
        try
        {
            IsBusy = true;
            MessengerInstance.Send(new GetRequestLinkCompleteMessage(Share.Uri));
        }
        finally
        {
            IsBusy = false;
            AppService.AnalyticsService.SendTrackEvent(AppService.AnalyticsService.Events.Request.SendLinkWithMailApp);
        }
    }

    private void ExecuteEditLinkOptionsCommand()
    {
        // Nothing happens when the view has not set ShowOptionsDialog. Otherwise IsBusy stays true
        // until a close request or a window-closed event calls OnShareOptionsViewClose.
        if (ShowOptionsDialog != null)
        {
            IsBusy = true;

            // The overlay starts from the current options and the existing share, so it can
            // present them for editing.
            requestLinkOptionsWindowViewModel.RequestLinkOptionsOverlayViewModel.Load(folder, sendType, shareActionType, currentShareOptions, share);

            ShowOptionsDialog?.Invoke(requestLinkOptionsWindowViewModel);
        }
    }

    /// <summary>
    /// Runs as async void from the overlay event. New options are applied only when the overlay
    /// reports an update. UpdateRequestLinkAndOptions clears IsBusy itself, and the final call
    /// clears it again for the no-update path.
    /// </summary>
    private async void ShareOptionsView_CloseRequestRaised(object sender, ShareOptionsUpdateEventArgs updateEventArgs)
    {
        closingEditOptionsWindow = true;
        CloseOptionsDialog?.Invoke(updateEventArgs.OptionsUpdated);
        closingEditOptionsWindow = false;

        if (updateEventArgs.OptionsUpdated)
        {
            await UpdateRequestLinkAndOptions(updateEventArgs.UpdatedOptions);
        }

        OnShareOptionsViewClose();
    }

    /// <summary>
    /// Covers a window closed other than through a close request, where only the busy flag needs
    /// resetting.
    /// </summary>
    private void ShareOptionsView_WindowClosed(object sender, EventArgs e)
    {
        if (!closingEditOptionsWindow)
        {
            OnShareOptionsViewClose();
        }
    }

    private void OnShareOptionsViewClose()
    {
        IsBusy = false;
    }

    private void UpdateAccessLevelWarning()
    {
        ShareAccessLevelWarning = AccessLevelWarnings.GetString(currentShareOptions.ShareAccessLevel);
    }

    /// <summary>
    /// Loads the request options for the current action type. The service then gets to adjust them
    /// for this folder, send type and action type before the link is created.
    /// </summary>
    private async Task GetCurrentOptions()
    {
        currentShareOptions = await itemShareService.GetCurrentOptionsForRequest(shareActionType, true);
        itemShareService.OverrideShareOptionsIfNeeded(currentShareOptions, folder, null, sendType, shareActionType);
    }

    /// <summary>
    /// The copied message and the link panel are always shown one at a time, never both.
    /// </summary>
    private void SetDisplay(bool visible)
    {
        LinkCopiedMessageVisibility = visible;
        LinkPanelDisplayVisibility = !visible;
    }
}
