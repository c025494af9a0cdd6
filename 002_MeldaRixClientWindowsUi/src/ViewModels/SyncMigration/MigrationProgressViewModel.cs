/*
 * Runs the item migration in the background and mirrors its progress into bindable text and
 * percentage properties. Init starts Migrate without awaiting it. Migrate subscribes to the
 * migrator's progress event, migrates the items (moving or copying, per the pre-migration info)
 * and uninstalls Sync only if no folder failed, then maps the outcome to a MigrationResult.
 * Progress events are pushed through the dispatcher service and measured against the totals in the
 * pre-migration info. Every run ends by sending a MigrationCompletedMessage, even after an
 * exception, and the exit command only sends a close-window message.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Models.Helpers;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Cbfs.SyncMigration;
using MeldaRix.Client.Windows.Ui.Messages.SyncMigration;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Ui.Services.SyncMigration;

namespace MeldaRix.Client.Windows.Ui.ViewModels.SyncMigration
{
	public class MigrationProgressViewModel : SFViewModelBase
	{
		/// <summary>
		/// Supplies the totals that progress is measured against and the migration method, and is
		/// handed back unchanged in the completion message.
		/// </summary>
		private readonly PreMigrationInfo preMigrationInfo;
		private readonly ISyncItemsMigrator syncItemsMigrator;
		private readonly ISyncUninstaller syncUninstaller;
		private readonly ILogger logger;
		private static readonly string LogTag = "[MigrationProgressViewModel]";

		#region Properties

		#region ProgressPercentage

		private int _progressPercentage;
		public int ProgressPercentage
		{
			get
			{
				return _progressPercentage;
			}
			// Like the other setters here, it raises change notification only when the value
			// differs, so repeated identical progress reports cause no UI refresh.
			private set
			{
				if (_progressPercentage != value)
				{
					_progressPercentage = value;
					OnPropertyChanged(nameof(ProgressPercentage));
				}
			}
		}

		#endregion

		#region FilesProgressText

		private string _filesProgressText;
		public string FilesProgressText
		{
			get
			{
				return _filesProgressText;
			}
			private set
			{
				if (_filesProgressText != value)
				{
					_filesProgressText = value;
					OnPropertyChanged(nameof(FilesProgressText));
				}
			}
		}
		
		#endregion

		#region PercentageProgressText

		private string _percentageProgressText;
		public string PercentageProgressText
		{
			get
			{
				return _percentageProgressText;
			}
			private set
			{
				if (_percentageProgressText != value)
				{
					_percentageProgressText = value;
					OnPropertyChanged(nameof(PercentageProgressText));
				}
			}
		}

		#endregion

		#region SizeProgressText

		private string _sizeProgressText;
		public string SizeProgressText
		{
			get
			{
				return _sizeProgressText;
			}
			private set
			{
				if (_sizeProgressText != value)
				{
					_sizeProgressText = value;
					OnPropertyChanged(nameof(SizeProgressText));
				}
			}
		}

		#endregion

		#region TimeRemainingText

		private string _timeRemainingText;
		public string TimeRemainingText
		{
			get
			{
				return _timeRemainingText;
			}
			private set
			{
				if (_timeRemainingText != value)
				{
					_timeRemainingText = value;
					OnPropertyChanged(nameof(TimeRemainingText));
				}
			}
		}

		#endregion

		#region ExitButtonCommand

		private RelayCommand _exitButtonCommand;
		/// <summary>
		/// Assigned once in the constructor; the notifying setter follows the same pattern as the
		/// other properties.
		/// </summary>
		public RelayCommand ExitButtonCommand
		{
			get
			{
				return _exitButtonCommand;
			}
			private set
			{
				if (_exitButtonCommand != value)
				{
					_exitButtonCommand = value;
					OnPropertyChanged(nameof(ExitButtonCommand));
				}
			}
		}

		#endregion

		#endregion
		
		#region Constructor

		public MigrationProgressViewModel(PreMigrationInfo preMigrationInfo, IAppService appService, IMessenger messenger, IUIDispatcherService dispatcherService, IIdentityService identityService, ISyncItemsMigrator syncItemsMigrator, ISyncUninstaller syncUninstaller, ILogger logger)
			: base(appService, messenger, dispatcherService, identityService)
		{
			this.preMigrationInfo = preMigrationInfo;
			this.syncItemsMigrator = syncItemsMigrator;
			this.syncUninstaller = syncUninstaller;
			this.logger = logger;
			ExitButtonCommand = new RelayCommand(HandleExitButtonCommand);
		}

		#endregion

		/// <summary>
		/// Returns at once: Migrate runs fire-and-forget through Forget, catches its own
		/// exceptions, and reports its end only through the completion message, not through a
		/// returned task.
		/// </summary>
		public void Init(CancellationToken cancellationToken)
		{
			this.logger.Info($"{LogTag} starting migration");
			Migrate(cancellationToken).Forget();
		}

		private async Task Migrate(CancellationToken cancellationToken)
		{
			// Starts as GenericError so that every path which never assigns a result, such as
			// failed folders or an exception, reports failure.
			MigrationResult migrationResult = MigrationResult.GenericError;

			try
			{
				// Subscribed before migration begins so the first report is caught, and removed in
				// finally so the handler stops even when migration throws.
				syncItemsMigrator.Progress.ProgressChanged += Progress_ProgressChanged;

				// Migrate sync items
				var moveSyncItems = preMigrationInfo.MigrationMethod == MigrationMethod.Move;
				var migrateSyncItemsResult = await syncItemsMigrator.Migrate(moveSyncItems, cancellationToken);

				
				// Any failed folder leaves the result at GenericError and skips the Sync uninstall
				// entirely.
				if (migrateSyncItemsResult.FailedFolders.Any())
				{
					this.logger.Error($"{LogTag} sync migration failed for {migrateSyncItemsResult.FailedFolders.Count()} folders");
				}
				else
				{
					
					// Reached only when no folder failed; any uninstall result other than
					// Succeeded becomes SyncUninstallError rather than GenericError.
					logger.Info($"{LogTag} Migration of items succeeded, now uninstalling Sync if needed.");
					// Uninstall Sync
					var uninstallSyncResult = await syncUninstaller.Uninstall(cancellationToken);

					// Sync uninstall did not complete, consider it as successful migration anyway
					migrationResult = uninstallSyncResult == Cbfs.SyncMigration.UninstallResult.Succeeded ? MigrationResult.Success : MigrationResult.SyncUninstallError;	
				}


			}
			catch (Exception e)
			{
				// An exception from either the migration or the uninstall is logged and swallowed,
				// so the result stays GenericError and the completion message below is still sent.
				this.logger.Error(e, $"{LogTag} error in migration");
			}
			finally
			{
				// Unsubscribe from migration progress
				syncItemsMigrator.Progress.ProgressChanged -= Progress_ProgressChanged;
			}

			// Only the log level and wording depend on the result here; all three results are sent
			// the same way below.
			if (migrationResult == MigrationResult.Success)
			{
				this.logger.Info($"{LogTag} *** SYNC MIGRATION SUCCESSFUL ***");
			}
			else if (migrationResult == MigrationResult.SyncUninstallError)
			{
				this.logger.Info($"{LogTag} *** SYNC MIGRATION SUCCESSFUL (But Sync Uninstallation failed) ***");	
			}
			else
			{
				this.logger.Warn($"{LogTag} *** SYNC MIGRATION FAILED *** error: {migrationResult}");
			}	

			// Done with migration, notify about it.
			MessengerInstance.Send(new MigrationCompletedMessage { MigrationResult =  migrationResult, PreMigrationInfo = preMigrationInfo});
		}

		private void Progress_ProgressChanged(object sender, SyncItemMigrationProgress progress)
		{
			// The progress event may fire off the UI thread, so every bound property is updated
			// inside the dispatcher callback.
			DispatcherService.CheckBeginInvokeOnUI(() =>
			{
				// Uses double division to avoid integer truncation to zero, then truncates the
				// percentage: 250 of 1000 bytes gives 0.25 * 100 = 25, and 999 of 1000 gives 99.
				ProgressPercentage = (int)(progress.BytesDone/(double) preMigrationInfo.ItemsToMigrateSizeBytes*100);

				// Fills the resource format with the files done so far and the total item count
				// from the pre-migration analysis.
				FilesProgressText = string.Format(AppResources.SyncMigration_Progress_NumFiles, progress.FilesDone, preMigrationInfo.ItemsToMigrateCount);

				SizeProgressText = string.Format(AppResources.SyncMigration_Progress_Size, 
					FileSizeHelper.GetFileSizeStringFromBytes(progress.BytesDone),
					FileSizeHelper.GetFileSizeStringFromBytes(preMigrationInfo.ItemsToMigrateSizeBytes));

				// Reads the percentage just computed above, so a value of 25 displays as "25%".
				PercentageProgressText = $"{ProgressPercentage}%";

				// Time remaining is always blanked; no estimate is computed.
				TimeRemainingText = "";

			});
		}

		#region Commands

		/// <summary>
		/// Only asks for the window to close; it does not cancel the running migration or touch its
		/// token.
		/// </summary>
		private void HandleExitButtonCommand()
		{
			MessengerInstance.Send(new CloseMigrationWindowMessage());
		}

		#endregion

	}
}
