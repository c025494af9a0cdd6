/*
 * Drives the request landing panel, which offers two actions, get a link or send an email. Each
 * action awaits a dialog delegate supplied by the creator, passing the stored send type and
 * folder. Both commands are enabled only while the panel is not busy and has a folder. A
 * PropertyChanged handler re-queries both commands whenever IsBusy or Folder changes. Because each
 * action keeps IsBusy set while its dialog is awaited, both buttons stay disabled until that
 * dialog finishes.
 */
using System;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Client.Commands;
using MeldaRix.Client.Enums;
using MeldaRix.Client.Services;
using MeldaRix.Client.ViewModels;

namespace MeldaRix.Client.Windows.Ui.ViewModels.Request.Unified
{
	public class RequestLandingControlViewModel : RequestViewModelBase
	{
		private RelayCommand getLinkCommand;
		private RelayCommand sendEmailCommand;

		private SendType sendType;

		private readonly ShowDialogDelegate showLinkDialog;
		private readonly ShowDialogDelegate showEmailDialog;

		public RelayCommand GetLinkCommand
		{
			get => getLinkCommand;
			private set
			{
				if (getLinkCommand != value)
				{
					getLinkCommand = value;
					OnPropertyChanged(() => GetLinkCommand);
				}
			}
		}

		public RelayCommand SendEmailCommand
		{
			get => sendEmailCommand;
			private set
			{
				if (sendEmailCommand != value)
				{
					sendEmailCommand = value;
					OnPropertyChanged(() => SendEmailCommand);
				}
			}
		}

		public RequestLandingControlViewModel(IAppService appService, IMessenger messenger, Core.Services.IUIDispatcherService dispatcherService, IIdentityService identityService, ShowDialogDelegate showLinkDialog,
			ShowDialogDelegate showEmailDialog) : base(appService, messenger, dispatcherService, identityService)
		{
			// Attached before the commands are created, so the null-conditional calls skip any
			// change raised before they are assigned.
			PropertyChanged += (sender, args) =>
			{
				switch (args.PropertyName)
				{
					case nameof(IsBusy):
					case nameof(Folder):
						GetLinkCommand?.RaiseCanExecuteChanged();
						SendEmailCommand?.RaiseCanExecuteChanged();
						break;
				}
			};

			this.showLinkDialog = showLinkDialog;
			this.showEmailDialog = showEmailDialog;

			GetLinkCommand = new RelayCommand(ExecuteGetLinkCommand, CanExecuteGetLinkCommand);
			SendEmailCommand = new RelayCommand(ExecuteSendEmailCommand, CanExecuteSendEmailCommand);
		}

		/// <summary>
		/// Only SendType.RequestItems is accepted and the folder must not be null; setting Folder
		/// here is what first enables both commands.
		/// </summary>
		public void Load(Api.Client.Models.Folder folder, SendType sendType)
		{
			IsBusy = true;

			if (sendType != SendType.RequestItems)
			{
				throw new ArgumentException($"{sendType} is not a supported {nameof(SendType)}", nameof(sendType));
			}

			if (folder == null)
			{
				throw new ArgumentNullException(nameof(folder));
			}

			Folder = folder;
			this.sendType = sendType;

			IsLoaded = true;
			IsBusy = false;
		}

		private Boolean CanExecuteGetLinkCommand()
		{
			// Example: after Load with a folder and IsBusy false this returns true; while either
			// dialog is open IsBusy is true, so it returns false.
			return !IsBusy && Folder != null;
		}

		/// <summary>
		/// async void because RelayCommand takes a plain action; the finally block clears IsBusy
		/// even when the dialog delegate throws.
		/// </summary>
		private async void ExecuteGetLinkCommand()
		{
			IsBusy = true;

			try
			{
				await showLinkDialog(sendType, Folder);
			}
			finally
			{
				IsBusy = false;
			}
		}

		private Boolean CanExecuteSendEmailCommand()
		{
			return !IsBusy && Folder != null;
		}

		/// <summary>
		/// Same pattern as the link action: busy for the whole awaited email dialog, then cleared
		/// in finally.
		/// </summary>
		private async void ExecuteSendEmailCommand()
		{
			IsBusy = true;

			try
			{
				await showEmailDialog(sendType, Folder);
			}
			finally
			{
				IsBusy = false;
			}
		}
	}
}
