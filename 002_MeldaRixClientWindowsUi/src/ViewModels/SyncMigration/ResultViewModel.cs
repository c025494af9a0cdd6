/*
 * Holds what a migration result screen shows: the result, an icon name, a message, and one or two
 * buttons with their text and actions. The first constructor builds a single-button screen with
 * the secondary button hidden. The second adds a secondary button and makes it visible. Everything
 * is fixed at construction except the secondary button text, which has a public setter that raises
 * change notification.
 */
using System;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.ViewModels;

namespace MeldaRix.Client.Windows.Ui.ViewModels.SyncMigration
{
	public class ResultViewModel : SFViewModelBase
	{
		public MigrationResult MigrationResult { get; }
		public string IconName { get; }
		public string Message { get; }
		public RelayCommand PrimaryButtonCommand { get; }
		public string PrimaryButtonText { get; }

		#region SecondaryButtonText

		private string _secondaryButtonText;
		public string SecondaryButtonText
		{
			get
			{
				return _secondaryButtonText;
			}
			set
			{
				if (_secondaryButtonText != value)
				{
					_secondaryButtonText = value;
					OnPropertyChanged(nameof(SecondaryButtonText));
				}
			}
		}

		#endregion

		/// <summary>
		/// Left null by the single-button constructor, where SecondaryButtonVisible is false.
		/// </summary>
		public RelayCommand SecondaryButtonCommand { get; }

		/// <summary>
		/// Set only by the choice of constructor: false for the single-button form, true for the
		/// two-button form.
		/// </summary>
		public bool SecondaryButtonVisible { get; }

		#region Constructor
		public ResultViewModel(IAppService appService, IMessenger messenger, IUIDispatcherService dispatcherService, IIdentityService identityService,
			MigrationResult migrationResult, string iconName, string message, 
			string primaryButtonText, Action primaryButtonAction) : base(appService, messenger, dispatcherService, identityService)
		{
			MigrationResult = migrationResult;
			IconName = iconName;
			Message = message;

			PrimaryButtonText = primaryButtonText;
			// The supplied action becomes the command's execute delegate, so pressing the button
			// runs the caller's code directly.
			PrimaryButtonCommand = new RelayCommand(primaryButtonAction);

			SecondaryButtonVisible = false;
		}

		public ResultViewModel(IAppService appService, IMessenger messenger, IUIDispatcherService dispatcherService, IIdentityService identityService,
			MigrationResult migrationResult, string iconName, string message,
			string primaryButtonText, Action primaryButtonAction, string secondaryButtonText, Action secondaryButtonAction) : base(appService, messenger, dispatcherService, identityService)
		{
			MigrationResult = migrationResult;
			IconName = iconName;
			Message = message;

			PrimaryButtonText = primaryButtonText;
			PrimaryButtonCommand = new RelayCommand(primaryButtonAction);

			// Goes through the notifying setter, so a later change to the secondary text also
			// updates a bound view.
			SecondaryButtonText = secondaryButtonText;
			SecondaryButtonCommand = new RelayCommand(secondaryButtonAction);

			SecondaryButtonVisible = true;
		}

		#endregion
	}
}
