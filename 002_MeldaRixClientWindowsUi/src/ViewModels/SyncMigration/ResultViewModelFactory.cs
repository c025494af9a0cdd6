/*
 * Builds ResultViewModel instances for callers. It supplies the four shared services captured at
 * construction, so callers pass only the values specific to one screen. The two GetViewModel
 * overloads match the two ResultViewModel constructors: one gives a single-button screen, the
 * other a screen with a visible secondary button. Each call returns a new instance.
 */
using System;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;

namespace MeldaRix.Client.Windows.Ui.ViewModels.SyncMigration
{
	public class ResultViewModelFactory : IResultViewModelFactory
	{
		/// <summary>
		/// These same service instances are passed into every view model this factory creates.
		/// </summary>
		private readonly IAppService appService;
		private readonly IMessenger messenger;
		private readonly IUIDispatcherService dispatcherService;
		private readonly IIdentityService identityService;

		public ResultViewModelFactory(IAppService appService, IMessenger messenger, IUIDispatcherService dispatcherService, IIdentityService identityService)
		{
			this.appService = appService;
			this.messenger = messenger;
			this.dispatcherService = dispatcherService;
			this.identityService = identityService;
		}

		#region Interface implementation

		/// <summary>
		/// Single-button form; the result has SecondaryButtonVisible false and no secondary
		/// command.
		/// </summary>
		public ResultViewModel GetViewModel(MigrationResult migrationResult, string iconName, string message, string primaryButtonText, Action primaryButtonAction)
		{
			return new ResultViewModel(appService, messenger, dispatcherService, identityService, migrationResult, iconName, message, primaryButtonText, primaryButtonAction);
		}

		/// <summary>
		/// Two-button form; both actions are wrapped in separate commands, and the secondary button
		/// is shown.
		/// </summary>
		public ResultViewModel GetViewModel(MigrationResult migrationResult, string iconName, string message,
			string primaryButtonText, Action primaryButtonAction, string secondaryButtonText, Action secondaryButtonAction)
		{
			return new ResultViewModel(appService, messenger, dispatcherService, identityService, migrationResult, iconName, message, primaryButtonText, primaryButtonAction, secondaryButtonText, secondaryButtonAction);
		}

		#endregion
	}
}
