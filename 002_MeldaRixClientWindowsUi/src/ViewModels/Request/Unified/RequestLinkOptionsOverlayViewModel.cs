/*
 * Drives the edit-options overlay for a request link. Load lets the share service override the
 * given options for the folder, send type and action. It then asks whether expiration options
 * should be saved and loads ShareLinkOptionsViewModel in edit mode, not persistent. Save reads the
 * edited options back, saves them as a request, sends an analytics event and raises
 * CloseRequestRaised with those options. Cancel raises the same event with no options.
 * WindowCloseCommand raises the separate WindowClosed event, which carries nothing.
 */
using System;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Commands;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Enums;
using MeldaRix.Client.Services;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Ui.Services.Share;
using MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified;
using MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified.SubControl;
using MeldaRix.Pendo.Client.Models;
namespace MeldaRix.Client.Windows.Ui.ViewModels.Request.Unified
{
	public class RequestLinkOptionsOverlayViewModel : SFViewModelBase
	{
		private readonly IItemShareService itemShareService;
		private ShareLinkOptionsViewModel linkOptionsViewModel;
		private AsyncRelayCommand saveCommand;
		private RelayCommand cancelCommand;
		private RelayCommand windowCloseCommand;
		private Folder folder;

		#region properties
		public ShareLinkOptionsViewModel LinkOptionsViewModel
		{
			get => linkOptionsViewModel;
			private set
			{
				if (linkOptionsViewModel != value)
				{
					linkOptionsViewModel = value;
					OnPropertyChanged(() => LinkOptionsViewModel);
				}
			}
		}

		public AsyncRelayCommand SaveCommand
		{
			get => saveCommand;
			private set
			{
				if (saveCommand != value)
				{
					saveCommand = value;
					OnPropertyChanged(() => SaveCommand);
				}
			}
		}

		public RelayCommand CancelCommand
		{
			get => cancelCommand;
			private set
			{
				if (cancelCommand != value)
				{
					cancelCommand = value;
					OnPropertyChanged(() => CancelCommand);
				}
			}
		}

		public RelayCommand WindowCloseCommand
		{
			get => windowCloseCommand;
			private set
			{
				if (windowCloseCommand != value)
				{
					windowCloseCommand = value;
					OnPropertyChanged(() => WindowCloseCommand);
				}
			}
		}
		#endregion
		public string Title => AppResources.Share_EditOptions;

		public string SaveCommandText => AppResources.Save;

		/// <summary>
		/// Defaults to true and is recomputed on every Load by the share service for the current
		/// folder and send type.
		/// </summary>
		private Boolean saveExpirationOptions = true;

		/// <summary>
		/// Args carry OptionsUpdated and UpdatedOptions; listeners use OptionsUpdated to tell save
		/// from cancel.
		/// </summary>
		public event EventHandler<ShareOptionsUpdateEventArgs> CloseRequestRaised;

		public event EventHandler WindowClosed;

		public Folder Folder
		{
			get => folder;
			private set
			{
				if (folder != value)
				{
					folder = value;
					OnPropertyChanged(() => Folder);
				}
			}
		}

		public RequestLinkOptionsOverlayViewModel(IAppService appService, IMessenger messenger, IUIDispatcherService dispatcherService, IIdentityService identityService, IItemShareService itemShareService) : base(
			appService, messenger, dispatcherService, identityService)
		{
			this.itemShareService = itemShareService;

			LinkOptionsViewModel = new ShareLinkOptionsViewModel(appService, messenger, dispatcherService, identityService, itemShareService);
			SaveCommand = new AsyncRelayCommand(HandleSaveCommand);
			CancelCommand = new RelayCommand(HandleCancelCommand);
			WindowCloseCommand = new RelayCommand(HandleWindowCloseCommand);
			IsLoaded = false;
		}

		/// <summary>
		/// Load the edit options view model first
		/// </summary>
		public void Load(Folder folder, SendType sendType, ShareActionType shareActionType, ShareOptions userShareOptions, Api.Client.Models.Share existingShare = null)
		{
			Folder = folder;
			// Called before LinkOptionsViewModel.Load, which receives the same userShareOptions
			// object, so the edit view loads after any override.
			itemShareService.OverrideShareOptionsIfNeeded(userShareOptions, Folder, null, sendType, shareActionType);
			saveExpirationOptions = itemShareService.ShouldSaveExpirationOptions(Folder, null, sendType);
			LinkOptionsViewModel.Load(Folder, null, sendType, shareActionType, UIAction.Edit, userShareOptions, isPersistent: false, existingShare: existingShare);

			IsLoaded = true;
		}

		private async Task HandleSaveCommand()
		{
			// The options are read from the child at save time, so they reflect whatever the user
			// changed in the edit view.
			var latestShareOptions = LinkOptionsViewModel.GetCurrentShareOptions();
			// Awaited before analytics and closing; if saving throws, neither the analytics event
			// nor CloseRequestRaised happens.
			await itemShareService.SaveOptions(latestShareOptions, saveExpirationOptions, isRequest: true);
			SendOptionsAnalytics(latestShareOptions);
			Close(latestShareOptions);
		}

		private void HandleCancelCommand()
		{
			Close(null);
		}

		private void SendOptionsAnalytics(ShareOptions options)
		{
			// ShareAccessLevel?.ToString() gives null when no access level is set, so the event
			// still sends expiration days and the notify flag.
			TrackEvent trackEvent = AppService.AnalyticsService.Events.Request.EditLinkOptions(options.ShareAccessLevel?.ToString(), options.ExpirationDays, options.NotifyMeOnDownload);
			AppService.AnalyticsService.SendTrackEvent(trackEvent);
		}

		private void HandleWindowCloseCommand()
		{
			WindowClosed?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// Example: Close(null) raises OptionsUpdated false with UpdatedOptions null;
		/// Close(options) raises OptionsUpdated true with those options.
		/// </summary>
		private void Close(ShareOptions updateShareOptions)
		{
			var optionsUpdated = updateShareOptions != null;
			CloseRequestRaised?.Invoke(this, new ShareOptionsUpdateEventArgs { OptionsUpdated = optionsUpdated, UpdatedOptions = updateShareOptions });
		}
	}
}
