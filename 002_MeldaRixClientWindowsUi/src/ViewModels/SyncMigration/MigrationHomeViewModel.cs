/*
 * Backs the migration start screen with four commands, and every outcome leaves it only as a
 * messenger message. Migrate shows a modal confirmation window and asks for a Move only if that
 * window reports that migration should start. Copy asks for a Copy straight away, with no
 * confirmation. Cancel sends a close-window message, and the link command opens a fixed support
 * page with the system's default handler.
 */
using System.Diagnostics;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Ui.Messages.SyncMigration;
using MeldaRix.Client.Windows.Ui.Windows;

namespace MeldaRix.Client.Windows.Ui.ViewModels.SyncMigration
{
	public class MigrationHomeViewModel : SFViewModelBase
	{
		public RelayCommand MigrateCommand { get; }
		public RelayCommand CopyCommand { get; }
		public RelayCommand CancelCommand { get; }
		public RelayCommand LearnMoreLinkCommand { get; }

		public MigrationHomeViewModel(IAppService appService, IMessenger messenger, IUIDispatcherService dispatcherService, IIdentityService identityService)
			: base(appService, messenger, dispatcherService, identityService)
		{
			MigrateCommand = new RelayCommand(ExecuteMigrateCommand);
			CopyCommand = new RelayCommand(ExecuteCopyCommand);
			CancelCommand = new RelayCommand(ExecuteCancelCommand);
			LearnMoreLinkCommand = new RelayCommand(ExecuteLearnMoreLinkCommand);
		}

		#region Commands

		private void ExecuteMigrateCommand()
		{
			var confirmationWindow = new SyncMigrationConfirmation();
			confirmationWindow
				.ShowDialog();
			// ShowDialog blocks until the confirmation window closes, so StartMigration is read
			// only after the user has chosen; if it is not set, nothing is sent.
			if (confirmationWindow.StartMigration)
			{
				MigrateData();
			}
		}

		private void ExecuteCopyCommand()
		{
			MigrateData(false);
		}

		private void ExecuteCancelCommand() { MessengerInstance.Send(new CloseMigrationWindowMessage()); }

		/// <summary>
		/// Send out a message with selected migration method
		/// </summary>
		private void MigrateData(bool moveData = true)
		{
			// moveData defaults to true, so the argument-free call from the Migrate command maps
			// to Move and the Copy command passes false to get Copy.
			MessengerInstance.Send(new MigrationMethodMessage
			{
				MigrationMethod = moveData ? MigrationMethod.Move : MigrationMethod.Copy
			});
		}

		private void ExecuteLearnMoreLinkCommand()
		{
			Process.Start("https://support.vendor.example/article/282584");
		}

		#endregion

	}
}
