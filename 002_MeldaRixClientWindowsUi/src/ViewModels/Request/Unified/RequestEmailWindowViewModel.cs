/*
 * Runs the request-by-email window by owning two child view models, the email control and the
 * options overlay, and switching which one is visible. LoadAsync fetches the default request share
 * options, adjusts their expiration for the parent folder and send type, and then loads both
 * children with the same options object. The email control's open-options event shows the overlay.
 * The overlay's closed event shows the email control again and, when options were edited, pushes
 * the new options back to it. Access-level changes from the overlay's options update the email
 * control's warning, and the email control's close request is re-raised as this window's
 * RequestEmailWindowClose.
 */
using System;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Enums;
using MeldaRix.Client.Services;
using MeldaRix.Client.Services.Capabilities;
using MeldaRix.Client.Sync.Services;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Ui.Services.Share;
using MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified.SubControl;
using MeldaRix.Client.ViewModels.Services;
using MeldaRix.Client.Services.Analytics;

namespace MeldaRix.Client.Windows.Ui.ViewModels.Request.Unified
{
	public class RequestEmailWindowViewModel : RequestViewModelBase
	{
		#region Services
		private readonly IItemShareService itemShareService;
		private readonly IContactService contactService;
		private readonly IViewModelService viewModelService;
		private readonly ILocalUserService localUserService;
		private readonly ICapabilityService capabilityService;
		#endregion Services

		private RequestByEmailControlViewModel requestByEmailControlViewModel;
		private RequestByEmailOptionsOverlayViewModel requestByEmailOptionsOverlayViewModel;
		/// <summary>
		/// The options both children work from; replaced as a whole when the overlay closes with
		/// updated options.
		/// </summary>
		private ShareOptions currentShareOptions;
		private Folder parentFolder;
		/// <summary>
		/// Kept from LoadAsync so the overlay can be reloaded with the same send type each time it
		/// is reopened.
		/// </summary>
		private SendType sendType;

		public RequestByEmailControlViewModel RequestByEmailControlViewModel
		{
			get => requestByEmailControlViewModel;
			private set
			{
				if (requestByEmailControlViewModel != value)
				{
					requestByEmailControlViewModel = value;
					OnPropertyChanged(() => RequestByEmailControlViewModel);
				}
			}
		}

		public RequestByEmailOptionsOverlayViewModel RequestByEmailOptionsOverlayViewModel
		{
			get => requestByEmailOptionsOverlayViewModel;
			private set
			{
				if (requestByEmailOptionsOverlayViewModel != value)
				{
					requestByEmailOptionsOverlayViewModel = value;
					OnPropertyChanged(() => RequestByEmailOptionsOverlayViewModel);
				}
			}
		}

		public ShareOptions CurrentShareOptions
		{
			get => currentShareOptions;

			set
			{
				if (currentShareOptions != value)
				{
					currentShareOptions = value;
					OnPropertyChanged(() => CurrentShareOptions);
				}
			}
		}

		/// <summary>
		/// Raised when the email control asks to close; the host window subscribes to this rather
		/// than to the child.
		/// </summary>
		public event EventHandler RequestEmailWindowClose;

		public Folder ParentFolder
		{
			get => parentFolder;
			set
			{
				if (parentFolder != value)
				{
					parentFolder = value;
					OnPropertyChanged(() => ParentFolder);
				}
			}
		}

		/// <summary>
		/// LoadViewModel runs here so both children exist and are wired before LoadAsync or Reset
		/// dereference them.
		/// </summary>
		public RequestEmailWindowViewModel(IAppService appService, IMessenger messenger, Core.Services.IUIDispatcherService dispatcherService, IIdentityService identityService, IItemShareService itemShareService, IContactService contactService,
			IViewModelService viewModelService, ILocalUserService localUserService, ICapabilityService capabilityService) : base(appService, messenger, dispatcherService, identityService)
		{
			this.itemShareService = itemShareService;
			this.contactService = contactService;
			this.viewModelService = viewModelService;
			this.localUserService = localUserService;
			this.capabilityService = capabilityService;
			LoadViewModel();
		}

		/// <summary>
		/// Order matters: ParentFolder is assigned before LoadShareOptionsAsync because that method
		/// passes ParentFolder to UpdateExpirationOptions, and the options must be loaded before
		/// either child is loaded with CurrentShareOptions.
		/// </summary>
		public async Task LoadAsync(Folder parentFolder, SendType currentSendType)
		{
			IsBusy = true;
			sendType = currentSendType;
			ParentFolder = parentFolder;
			// Start in the email view with the options overlay hidden.
			RequestByEmailControlViewModel.EmailControlVisibility = true;
			RequestByEmailOptionsOverlayViewModel.RequestOptionsOverlayControlVisibility = false;
			await LoadShareOptionsAsync();
			await RequestByEmailControlViewModel.Load(CurrentShareOptions, parentFolder);

			// The overlay is loaded up front as well, so it already holds the current options
			// before the user first opens it.
			RequestByEmailOptionsOverlayViewModel.Load(ParentFolder, CurrentShareOptions, sendType);

			IsLoaded = true;
			IsBusy = false;
		}

		/// <summary>
		/// Resets both children, detaches the handlers LoadViewModel attached, resets the shared
		/// AddressBookViewModel and clears the busy and loaded flags.
		/// </summary>
		public override void Reset()
		{
			base.Reset();

			RequestByEmailOptionsOverlayViewModel.Reset();
			RequestByEmailControlViewModel.Reset();
			RequestByEmailOptionsOverlayViewModel.EditOptionClosed -= EditMessageOption_EditOptionClosed;
			RequestByEmailControlViewModel.MessageEditOptionNeedOpen -= RequestByEmailControlViewModel_MessageEditOptionNeedOpen;
			RequestByEmailControlViewModel.RequestEmailWindowClose -= RequestByEmailControlViewModel_RequestEmailWindowClose;
			RequestByEmailOptionsOverlayViewModel.RequestEmailOptionsViewModel.ShareAccessRightChanged -= RequestEmailOptionsViewModel_ShareAccessRightChanged;
			// The address book view model is resolved from the service locator, so this resets the
			// instance that locator returns rather than one owned here.
			ServiceLocator.Current.GetInstance<AddressBookViewModel>().Reset();

			RequestByEmailControlViewModel.IsBusy = false;
			IsBusy = false;
			IsLoaded = false;
		}

		/// <summary>
		/// Load the edit options view model first
		/// </summary>
		private void LoadViewModel()
		{
			// Both children get this view model's own app, messenger, dispatcher and identity
			// services, plus the services injected into this constructor.
			RequestByEmailControlViewModel = new RequestByEmailControlViewModel(AppService, MessengerInstance, contactService, viewModelService, DispatcherService, IdentityService, localUserService,
				capabilityService, itemShareService);
			RequestByEmailOptionsOverlayViewModel = new RequestByEmailOptionsOverlayViewModel(AppService, MessengerInstance, DispatcherService, IdentityService, itemShareService);

			// These four subscriptions carry all traffic between the two children; the children
			// never reference each other directly.
			RequestByEmailControlViewModel.MessageEditOptionNeedOpen += RequestByEmailControlViewModel_MessageEditOptionNeedOpen;
			RequestByEmailOptionsOverlayViewModel.EditOptionClosed += EditMessageOption_EditOptionClosed;
			RequestByEmailControlViewModel.RequestEmailWindowClose += RequestByEmailControlViewModel_RequestEmailWindowClose;
			RequestByEmailOptionsOverlayViewModel.RequestEmailOptionsViewModel.ShareAccessRightChanged += RequestEmailOptionsViewModel_ShareAccessRightChanged;
		}

		/// <summary>
		/// Handle event when AccessLevel in request options changed
		/// </summary>
		private void RequestEmailOptionsViewModel_ShareAccessRightChanged(object sender, AccessLevelWarningUpdateEventArgs e)
		{
			// Null event args are ignored; otherwise only the RequireRecipientLogin flag is
			// forwarded to the email control.
			if (e != null)
			{
				var requireRecipientLogin = e.RequireRecipientLogin;
				RequestByEmailControlViewModel.LoadAccessLevelWarning(requireRecipientLogin);
			}
		}

		private void RequestByEmailControlViewModel_RequestEmailWindowClose(Object sender, EventArgs e)
		{
			// Re-raised with this view model as sender and empty args, so subscribers never see
			// the child.
			RequestEmailWindowClose?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// Asks the share service for Email request defaults, then lets it adjust expiration for
		/// ParentFolder and sendType.
		/// </summary>
		private async Task LoadShareOptionsAsync()
		{
			CurrentShareOptions = await itemShareService.GetCurrentOptionsForRequest(ShareActionType.Email, true); // Load defaults
			itemShareService.UpdateExpirationOptions(CurrentShareOptions, ParentFolder, null, sendType);
			// The null-conditional chain with == true treats missing options or missing
			// preferences as false, so the flag is forced only when the preference is explicitly
			// set.
			if (CurrentShareOptions?.UserAccountPreferences?.RequireLoginOnUpload == true)
			{
				// Account preferences will be updated if we come in from the settings pages. RequireLoginOnUpload has been deprecated, but is still set in the account preferences when updating the settings.
				CurrentShareOptions.RequireRecipientLogin = true;
			}
		}

		/// <summary>
		/// Visibility is always switched back to the email view, whether the overlay was saved or
		/// cancelled.
		/// </summary>
		private void EditMessageOption_EditOptionClosed(Object sender, ShareOptionsUpdateEventArgs e)
		{
			RequestByEmailOptionsOverlayViewModel.RequestOptionsOverlayControlVisibility = false;
			RequestByEmailControlViewModel.EmailControlVisibility = true;

			// A cancelled overlay sends OptionsUpdated false, so the current options are kept; a
			// save replaces them here and in the email control.
			if (e != null && e.OptionsUpdated)
			{
				CurrentShareOptions = e.UpdatedOptions;
				RequestByEmailControlViewModel.CurrentOptions = CurrentShareOptions;
			}
		}

		private void RequestByEmailControlViewModel_MessageEditOptionNeedOpen(Object sender, EventArgs e)
		{
			// The overlay is reloaded on every open so it starts from the latest
			// CurrentShareOptions, including any earlier saved edits.
			RequestByEmailOptionsOverlayViewModel.Load(ParentFolder, CurrentShareOptions, sendType);
			RequestByEmailOptionsOverlayViewModel.RequestOptionsOverlayControlVisibility = true;
			RequestByEmailControlViewModel.EmailControlVisibility = false;
		}
	}
}
