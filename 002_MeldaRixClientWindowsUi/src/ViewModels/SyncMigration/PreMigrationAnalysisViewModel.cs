/*
 * Runs the pre-migration analysis for the chosen migration method once and announces what it
 * found. Init starts the analysis without awaiting it and keeps its task, so any later call is
 * refused with a warning. The analysis awaits the analyzer, logs the reported item count and total
 * size, and sends a PreMigrationAnalysisDoneMessage carrying the analyzer's result. That message
 * is this class's only output.
 */
using System.Threading;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Models.Helpers;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Ui.Messages.SyncMigration;
using MeldaRix.Client.Windows.Ui.Services.SyncMigration;

namespace MeldaRix.Client.Windows.Ui.ViewModels.SyncMigration
{
	public class PreMigrationAnalysisViewModel : SFViewModelBase
	{
		/// <summary>
		/// Fixed at construction and passed to the analyzer, so an instance only ever analyses for
		/// one method.
		/// </summary>
		private readonly MigrationMethod migrationMethod;
		private readonly IPreMigrationAnalyzer preMigrationAnalyzer;
		private readonly ILogger logger;
		/// <summary>
		/// Set by the first Init and never cleared, so Init runs the analysis at most once per
		/// instance, even after it has finished.
		/// </summary>
		private Task analysisTask;
		private static readonly string LogTag = "[PreMigrationAnalysisViewModel]";

		#region Properties

		#region PreMigrationAnalysisResult

		private PreMigrationAnalysisResult _preMigrationAnalysisResult;
		public PreMigrationAnalysisResult PreMigrationAnalysisResult
		{
			get
			{
				return _preMigrationAnalysisResult;
			}
			private set
			{
				if (_preMigrationAnalysisResult != value)
				{
					_preMigrationAnalysisResult = value;
					OnPropertyChanged(nameof(PreMigrationAnalysisResult));
				}
			}
		}

		#endregion

		#region MoreBytesNeeded
		
		private long _moreBytesNeeded;

		public long MoreBytesNeeded
		{
			get
			{
				return _moreBytesNeeded;
			}
			private set
			{
				if (_moreBytesNeeded != value)
				{
					_moreBytesNeeded = value;
					OnPropertyChanged(nameof(MoreBytesNeeded));
				}
			}
		}

		#endregion

		#endregion

		#region Constructor

		public PreMigrationAnalysisViewModel(MigrationMethod migrationMethod, IAppService appService, IMessenger messenger, IUIDispatcherService dispatcherService, IIdentityService identityService, IPreMigrationAnalyzer preMigrationAnalyzer, ILogger logger)
			: base(appService, messenger, dispatcherService, identityService)
		{
			this.migrationMethod = migrationMethod;
			this.preMigrationAnalyzer = preMigrationAnalyzer;
			this.logger = logger;
		}

		#endregion

		/// <summary>
		/// freshAnalysis is handed unchanged to the analyzer; a second call is logged and ignored
		/// whatever its arguments.
		/// </summary>
		public void Init(CancellationToken cancellationToken, bool freshAnalysis = true)
		{
			if (analysisTask != null)
			{
				this.logger.Warn($"{LogTag} Analysis already in progress");
				return;
			}

			logger.Info($"{LogTag} starting analysis");
			analysisTask = DoPreMigrationAnalysis(cancellationToken, freshAnalysis);
			// Forget lets the analysis run without awaiting it; the message sent at the end is how
			// callers learn the result.
			analysisTask.Forget();
		}

		private async Task DoPreMigrationAnalysis(CancellationToken cancellationToken, bool freshAnalysis)
		{
			// There is no try/catch here, so if the analyzer throws, the log and the done message
			// below are skipped.
			var result = await preMigrationAnalyzer.AnalyzeAsync(migrationMethod, cancellationToken, freshAnalysis);
			this.logger.Info($"{LogTag} Pre Migration analysis result. " +
			                      $"{result.PreMigrationAnalysisResult}. " +
			                      $"{System.Environment.NewLine}NumItems: {result.ItemsToMigrateCount}. " +
			                      $"Files size: {FileSizeHelper.GetFileSizeStringFromBytes(result.ItemsToMigrateSizeBytes)}");

			MessengerInstance.Send(new PreMigrationAnalysisDoneMessage {PreMigrationInfo = result});
		}
	}
}
