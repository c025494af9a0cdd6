/*
 * Decides whether to show the account storage enforcement message and opens the file recovery
 * folder. IFileSystem is always resolved lazily from the service locator on first use.
 * FileRecoveryOptions comes from the constructor when one is passed, and otherwise is resolved
 * lazily. The enforcement service is resolved eagerly in the constructor.
 */
using GalaSoft.MvvmLight.Messaging;
using Ioc = GalaSoft.MvvmLight.Ioc;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Cbfs.Configuration;
using System;
using MeldaRix.Client.Services;
using System.IO.Abstractions;
using MeldaRix.Api.Client.Logging;

namespace MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified.SubControl
{
	public class AccountStorageErrorViewModel : SFViewModelBase
	{
		private readonly Lazy<IFileSystem> fileSystemLoader = new Lazy<IFileSystem>(() => Ioc.ServiceLocator.GetInstance<IFileSystem>());
		private readonly Lazy<FileRecoveryOptions> recoveryOptionsLoader = new Lazy<FileRecoveryOptions>(() => Ioc.ServiceLocator.GetInstance<FileRecoveryOptions>());

		private readonly ILogger logger;
		private readonly IAccountStorageEnforcementService accountStorageEnforcementService;
		private readonly FileRecoveryOptions recoveryOptions;

		private IFileSystem FileSystem => fileSystemLoader.Value;
		/// <summary>
		/// An injected options instance wins, and the lazy loader is only evaluated when the
		/// constructor received null.
		/// </summary>
		private FileRecoveryOptions RecoveryOptions => recoveryOptions ?? recoveryOptionsLoader.Value;

		private bool showMessage;
		public bool ShowMessage
		{
			get { return showMessage; }
			private set { Set(ref showMessage, value); }
		}

		public AccountStorageErrorViewModel(IAppService appService, IMessenger messenger, IUIDispatcherService dispatcherService, IIdentityService identityService, ILogger logger, FileRecoveryOptions fileRecoveryOptions = null)
			: base(appService, messenger, dispatcherService, identityService)
		{
			this.recoveryOptions = fileRecoveryOptions;
			this.logger = logger;
			this.accountStorageEnforcementService = Ioc.ServiceLocator.GetInstance<IAccountStorageEnforcementService>();
		}

		public void ExecuteOpenRecoverFolderCommand()
		{
			// The folder is created first so that the path handed to Process.Start exists.
			if (!FileSystem.Directory.Exists(RecoveryOptions.RecoveryPath))
			{
				FileSystem.Directory.CreateDirectory(RecoveryOptions.RecoveryPath);
			}

			System.Diagnostics.Process.Start(RecoveryOptions.RecoveryPath);
		}

		/// <summary>
		/// Only this method sets ShowMessage. The message is shown only when the caller allows it
		/// and enforcement is active.
		/// </summary>
		public void LoadMessage(bool canShow)
		{
			try
			{
				ShowMessage = canShow && accountStorageEnforcementService.IsAccountStorageEnforcement;

			}
			catch (Exception ex)
			{
				// Any exception while reading the enforcement flag hides the message and is logged
				// rather than propagated to the caller.
				ShowMessage = false;
				logger.Error($"AccountStorageEnforcement load message with exception: {ex}");
			}
		}
	}
}
