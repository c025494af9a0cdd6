/*
 * Drives the sync migration window. It reads the persisted migration state to choose between the
 * home view and the pre-migration analysis, then reacts to messenger messages as a method is
 * chosen, analysis ends and item migration completes, and finally shows a result screen. Four
 * boolean view flags work as one selector. One cancellation token source is shared by the analysis
 * and progress child view models, and a TaskCompletionSource tracks the current run so
 * CancelMigration can await it. Progress is saved in the settings, so a restart in migration mode
 * resumes at the right step.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Cbfs.SyncMigration;
using MeldaRix.Client.Windows.Cbfs.SyncMigration.Enum;
using MeldaRix.Client.Windows.Ui.Extensions;
using MeldaRix.Client.Windows.Ui.Messages.SyncMigration;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Ui.Services.SyncMigration;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Core.Models.Helpers;
using MeldaRix.Client.ViewModels;
using GalaSoft.MvvmLight.Messaging;

namespace MeldaRix.Client.Windows.Ui.ViewModels.SyncMigration
{
    public class SyncMigrationViewModel : SFViewModelBase
    {
        /// <summary>
        /// Icon file names passed to the result view. The triangle is the default for any result
        /// that sets no other icon.
        /// </summary>
        private const string ErrorIconName = "error-triangle-filled-150.svg";
        private const string GenericErrorIconName = "error-square-red-150.svg";
        private const string SuccessIconName = "success-green-filled-150.svg";
        private readonly IResultViewModelFactory resultViewModelFactory;
        private readonly ISyncMigrationService syncMigrationService;
        private readonly IPreMigrationAnalyzer preMigrationAnalyzer;
        private readonly ISyncItemsMigrator syncItemsMigrator;
        private readonly ISyncMigrationSettings syncMigrationSettings;
        private readonly ISyncUninstaller syncUninstaller;
        private readonly ISyncMigrationAnalyticsService syncMigrationAnalyticsService;
        private readonly ISyncRootManager syncRootManager;
        private readonly ILogger logger;
        /// <summary>
        /// Created once in the constructor and never replaced. Its token is handed to each child
        /// view model's Init, so one cancel reaches whichever analysis or migration is running.
        /// </summary>
        private readonly CancellationTokenSource cancellationTokenSource;
        /// <summary>
        /// Null until the first analysis is shown, and replaced on each one after that. It is
        /// completed with true when the analysis fails or is cancelled, when the app restarts into
        /// migration mode, or when migration completes.
        /// </summary>
        private TaskCompletionSource<bool> migrationTaskSource;

        private static String LogTag = "[SyncMigrationViewModel]";

        /// <summary>
        /// CompletionState, HomeView, PreMigrationAnalysisView and ProgressView act as one
        /// selector: setting one true sets the other three false, and setting one false touches
        /// nothing else. The nested setter calls stop because each one only assigns false to the
        /// others.
        /// </summary>
        public bool CompletionState
        {
            get
            {
                return completionState;
            }
            set
            {
                completionState = value;
                if (value)
                {
                    PreMigrationAnalysisView = false;
                    HomeView = false;
                    ProgressView = false;
                }
                RaisePropertyChanged(nameof(CompletionState));
            }
        }
        
        private bool completionState;

        /// <summary>
        /// The child view model setters raise a change notification only when a different instance
        /// is assigned.
        /// </summary>
        private ResultViewModel _resultViewModel;
        public ResultViewModel ResultViewModel
        {
            get { return _resultViewModel; }
            private set
            {
                if (!ReferenceEquals(_resultViewModel, value))
                {
                    _resultViewModel = value;
                    OnPropertyChanged(nameof(ResultViewModel));
                }
            }
        }

        public bool HomeView
        {
            get
            {
                return homeView;
            }
            set
            {
                homeView = value;
                if (value)
                {
                    CompletionState = false;
                    PreMigrationAnalysisView = false;
                    ProgressView = false;
                }
                RaisePropertyChanged(nameof(HomeView));
            }
        }

        private bool homeView;

        public bool PreMigrationAnalysisView
        {
            get
            {
                return preMigrationAnalysisView;
            }
            set
            {
                preMigrationAnalysisView = value;
                if (value)
                {
                    CompletionState = false;
                    HomeView = false;
                    ProgressView = false;
                }
                RaisePropertyChanged(nameof(PreMigrationAnalysisView));
            }
        }

        private bool preMigrationAnalysisView;

        public bool ProgressView
        {
            get
            {
                return progressView;
            }
            set
            {
                progressView = value;
                if (value)
                {
                    CompletionState = false;
                    HomeView = false;
                    PreMigrationAnalysisView = false;
                }
                RaisePropertyChanged(nameof(ProgressView));
            }
        }

        private bool progressView; 

        private MigrationHomeViewModel _migrationHomeViewModel;
        public MigrationHomeViewModel MigrationHomeViewModel
        {
            get { return _migrationHomeViewModel; }
            private set
            {
                if (!ReferenceEquals(_migrationHomeViewModel, value))
                {
                    _migrationHomeViewModel = value;
                    OnPropertyChanged(nameof(MigrationHomeViewModel));
                }
            }
        }

        private PreMigrationAnalysisViewModel _preMigrationAnalysisViewModel;
        public PreMigrationAnalysisViewModel PreMigrationAnalysisViewModel
        {
            get { return _preMigrationAnalysisViewModel; }
            private set
            {
                if (!ReferenceEquals(_preMigrationAnalysisViewModel, value))
                {
                    _preMigrationAnalysisViewModel = value;
                    OnPropertyChanged(nameof(PreMigrationAnalysisViewModel));
                }
            }
        } 

        private MigrationProgressViewModel _migrationProgressViewModel;
        public MigrationProgressViewModel MigrationProgressViewModel
        {
            get { return _migrationProgressViewModel; }
            private set
            {
                if (!ReferenceEquals(_migrationProgressViewModel, value))
                {
                    _migrationProgressViewModel = value;
                    OnPropertyChanged(nameof(MigrationProgressViewModel));
                }
            }
        }

        /// <summary>
        /// True from the moment an analysis view is shown until migrationTaskSource is completed,
        /// and false before the first analysis.
        /// </summary>
        public bool MigrationInProgress => migrationTaskSource != null && !migrationTaskSource.Task.IsCompleted;

        /// <summary>
        /// Registers for messenger messages during construction, so the handlers are live before
        /// StartMigration runs.
        /// </summary>
        public SyncMigrationViewModel(
            IAppService appService,
            IMessenger messenger,
            IUIDispatcherService dispatcherService,
            IIdentityService identityService,
            IResultViewModelFactory resultViewModelFactory,
            ISyncMigrationService syncMigrationService,
            IPreMigrationAnalyzer preMigrationAnalyzer,
            ISyncItemsMigrator syncItemsMigrator,
            ISyncMigrationSettings syncMigrationSettings,
            ISyncUninstaller syncUninstaller,
            ISyncMigrationAnalyticsService syncMigrationAnalyticsService,
            ISyncRootManager syncRootManager,
            ILogger logger)
            : base(appService, messenger, dispatcherService, identityService)
        {
            this.resultViewModelFactory = resultViewModelFactory;
            this.syncMigrationService = syncMigrationService;
            this.preMigrationAnalyzer = preMigrationAnalyzer;
            this.syncItemsMigrator = syncItemsMigrator;
            this.syncMigrationSettings = syncMigrationSettings;
            this.syncUninstaller = syncUninstaller;
            this.syncMigrationAnalyticsService = syncMigrationAnalyticsService;
            this.syncRootManager = syncRootManager;
            this.logger = logger;
            cancellationTokenSource = new CancellationTokenSource();

            RegisterForMessages();
        }

        /// <summary>
        /// Resumes from the persisted state. NotSet and ItemMigrationDone start at the home view,
        /// and MigrationMethodChosen reruns the analysis as a fresh one. PreMigrationAnalysisDone
        /// reruns it with freshAnalysis false, so the analytics and state writes are not repeated.
        /// TryAgain also comes back through here.
        /// </summary>
        public void StartMigration()
        {
            SyncMigrationState syncMigrationState = syncMigrationSettings.GetSyncMigrationState();
            MigrationMethod migrationMethod = syncMigrationSettings.GetMigrationMethod();
            switch (syncMigrationState)
            {
                case SyncMigrationState.NotSet:
                case SyncMigrationState.ItemMigrationDone:
                    ShowHomeView(migrationMethod);
                    break;
                case SyncMigrationState.MigrationMethodChosen:
                    ShowPreMigrationAnalysisView(migrationMethod, true);
                    break;
                case SyncMigrationState.PreMigrationAnalysisDone:
                    ShowPreMigrationAnalysisView(migrationMethod, false);
                    break;
                default:
                    logger.Error($"{LogTag} Invalid migration state: {syncMigrationState}");
                    break;
            }
        }

        /// <summary>
        /// Maps a result to a message, an icon and whether Try again is offered. Success and
        /// SyncUninstallError offer only Exit, GenericError uses its own icon, and the others keep
        /// the triangle. LowDiskspaceError has no case here and would throw, so
        /// ShowLowDiskSpaceError calls the four-argument overload directly.
        /// </summary>
        public void ShowResultView(MigrationResult migrationResult)
        {
            string message;
            string iconName = ErrorIconName;
            bool retryOption = true;
            switch (migrationResult)
            {
                case MigrationResult.NetworkError:
                    message = AppResources.SyncMigration_Error_Network;
                    break;
                case MigrationResult.GenericError:
                    message = AppResources.SyncMigration_Error_Generic;
                    iconName = GenericErrorIconName;
                    break;
                case MigrationResult.PendingActions:
                    message = AppResources.SyncMigration_Error_PendingActions;
                    break;
                case MigrationResult.FailedToMoveSyncRoot:
                    // The message embeds the current sync root path.
                    message = String.Format(AppResources.SyncMigration_Error_FailedToMoveSyncRoot, syncRootManager.GetSyncRoot());
                    break;
                case MigrationResult.SyncUninstallError:
                    message = AppResources.SyncMigration_Success_SyncUninstallFail;
                    retryOption = false;
                    break;
                case MigrationResult.Success:
                    message = AppResources.SyncMigration_Success;
                    iconName = SuccessIconName;
                    retryOption = false;
                    break;
                default:
                    throw new ArgumentException("migrationResult should an error value");
            }
            ShowResultView(migrationResult, iconName, message, retryOption);
        }

        /// <summary>
        /// Signals the shared token and returns the task of the latest run, so a caller can await
        /// its end. Before any run has started it returns a completed task.
        /// </summary>
        public Task CancelMigration()
        {
            logger.Info($"{LogTag} cancelling migration");
            cancellationTokenSource.Cancel();
            if (migrationTaskSource == null) {
                return Task.CompletedTask;
            }
            return migrationTaskSource.Task;
        }

        public bool IsCancellationRequested()
        {
            return cancellationTokenSource.IsCancellationRequested;
        }

        /// <summary>
        /// A method already stored in settings is replayed by executing the matching command on the
        /// new home view model. Any other value leaves no command run.
        /// </summary>
        private void ShowHomeView(MigrationMethod method)
        {
            HomeView = true;
            MigrationHomeViewModel = new MigrationHomeViewModel(AppService, MessengerInstance, DispatcherService, IdentityService);

            if (method == MigrationMethod.Move)
            {
                MigrationHomeViewModel.MigrateCommand.Execute(null);
            }
            else if (method == MigrationMethod.Copy)
            {
                MigrationHomeViewModel.CopyCommand.Execute(null);
            }
            syncMigrationAnalyticsService.SendMigrationHomeViewShown();
        }

        /// <summary>
        /// With retryOption the result offers Try again, which reruns StartMigration, and Exit.
        /// Without it, only Exit is offered. Both buttons call back into this view model.
        /// </summary>
        private void ShowResultView(MigrationResult migrationResult, string iconName, string message, bool retryOption = true)
        {
            ResultViewModel resultViewModel = null;
            if (retryOption)
            {
                resultViewModel = resultViewModelFactory.GetViewModel(migrationResult, iconName, message,
                    AppResources.ButtonText_TryAgain, TryAgain, AppResources.ButtonText_Exit, CloseWindow);
            }
            else
            {
                resultViewModel = resultViewModelFactory.GetViewModel(migrationResult, iconName, message,
                    AppResources.ButtonText_Exit, CloseWindow);
            }
            ShowResultView(resultViewModel);
        }

        private void ShowResultView(ResultViewModel resultViewModel)
        {
            // CompletionState is set first, which hides the other views, and then the new result
            // model is published.
            CompletionState = true;
            ResultViewModel = resultViewModel;
        }

        private void TryAgain()
        {
            StartMigration();
        }

        private void CloseWindow()
        {
            MessengerInstance.Send(new CloseMigrationWindowMessage());
        }

        /// <summary>
        /// The handlers run on the UI thread, so they can change the view flags and child view
        /// models directly.
        /// </summary>
        private void RegisterForMessages()
        {
            MessengerInstance.TryRegisterOnUIThread<MigrationMethodMessage>(this, HandleMigrationMethodMessage);
            MessengerInstance.TryRegisterOnUIThread<PreMigrationAnalysisDoneMessage>(this, HandlePreMigrationAnalysisDoneMessage);
            MessengerInstance.TryRegisterOnUIThread<MigrationCompletedMessage>(this, HandleMigrationCompletedMessage);
        }

        /// <summary>
        /// A new task source is created before the child starts, so MigrationInProgress turns true
        /// and CancelMigration can await this run. The flag is raised before Init, so the view is
        /// selected while the analysis begins.
        /// </summary>
        private void ShowPreMigrationAnalysisView(MigrationMethod migrationMethod, bool freshAnalysis)
        {
            migrationTaskSource = new TaskCompletionSource<bool>();
            if (freshAnalysis)
            {
                syncMigrationAnalyticsService.SendMigrationAnalysisStarted(migrationMethod);
            }
            PreMigrationAnalysisViewModel = new PreMigrationAnalysisViewModel(migrationMethod, AppService, 
                MessengerInstance, DispatcherService, IdentityService, preMigrationAnalyzer, logger);
            PreMigrationAnalysisView = true;
            PreMigrationAnalysisViewModel.Init(cancellationTokenSource.Token, freshAnalysis);
        }

        /// <summary>
        /// The chosen method and the MigrationMethodChosen state are saved before the analysis
        /// starts, so StartMigration can resume at the analysis after a restart.
        /// </summary>
        private void HandleMigrationMethodMessage(MigrationMethodMessage migrationMethodMessage)
        {
            syncMigrationSettings.SetMigrationMethod(migrationMethodMessage.MigrationMethod);
            syncMigrationSettings.SetSyncMigrationState(SyncMigrationState.MigrationMethodChosen);
            ShowPreMigrationAnalysisView(migrationMethodMessage.MigrationMethod, true);
        }

        /// <summary>
        /// A NoError result is rewritten to Canceled if cancellation was requested in the meantime,
        /// so the second check sends it down the error path. Any other result completes the run
        /// task before the error screen is shown. On success the task stays open until migration
        /// completes or the app restarts.
        /// </summary>
        private void HandlePreMigrationAnalysisDoneMessage(PreMigrationAnalysisDoneMessage message)
        {
            PreMigrationInfo preMigrationInfo = message.PreMigrationInfo;
            if (preMigrationInfo.PreMigrationAnalysisResult == PreMigrationAnalysisResult.NoError)
            {
                if (cancellationTokenSource.IsCancellationRequested)
                {
                    logger.Info($"{LogTag} Pre migration succeeded but token is canceled, so cancelling the migration.");
                    preMigrationInfo.PreMigrationAnalysisResult = PreMigrationAnalysisResult.Canceled;
                }
                else
                {
                    HandlePreMigrationAnalysisSuccess(preMigrationInfo);
                }
            }
            if (preMigrationInfo.PreMigrationAnalysisResult != PreMigrationAnalysisResult.NoError)
            {
                migrationTaskSource.SetResult(true);
                HandlePreMigrationAnalysisError(preMigrationInfo);
            }
        }

        /// <summary>
        /// Failure analytics are sent only for a fresh analysis. NoInternet, PendingActions and
        /// FailedToMoveSyncRoot map to matching results, low disk space gets its own message, and
        /// every other value, including Canceled, shows the generic error.
        /// </summary>
        private void HandlePreMigrationAnalysisError(PreMigrationInfo preMigrationInfo)
        {
            PreMigrationAnalysisResult preMigrationAnalysisResult = preMigrationInfo.PreMigrationAnalysisResult;
            if (preMigrationInfo.FreshAnalysis)
            {
                syncMigrationAnalyticsService.SendMigrationAnalysisFailed(preMigrationInfo.MigrationMethod, preMigrationAnalysisResult);
            }
            switch (preMigrationAnalysisResult)
            {
                case PreMigrationAnalysisResult.NoInternet:
                    ShowResultView(MigrationResult.NetworkError);
                    break;
                case PreMigrationAnalysisResult.LowDiskSpaceError:
                    ShowLowDiskSpaceError(preMigrationInfo.MoreDiskBytesNeeded);
                    break;
                case PreMigrationAnalysisResult.PendingActions:
                    ShowResultView(MigrationResult.PendingActions);
                    break;
                case PreMigrationAnalysisResult.FailedToMoveSyncRoot:
                    ShowResultView(MigrationResult.FailedToMoveSyncRoot);
                    break;
                default:
                    ShowResultView(MigrationResult.GenericError);
                    break;
            }
        }

        /// <summary>
        /// The state moves to PreMigrationAnalysisDone only for a fresh analysis. If the app
        /// already runs in migration mode, the migration starts here. Otherwise the run task is
        /// completed and the app restarts in migration mode, where StartMigration sees
        /// PreMigrationAnalysisDone and analyses again as a non-fresh run.
        /// </summary>
        private void HandlePreMigrationAnalysisSuccess(PreMigrationInfo preMigrationInfo)
        {
            logger.Info($"{LogTag} PreMigration analysis successful.");
            if (preMigrationInfo.FreshAnalysis)
            {
                syncMigrationAnalyticsService.SendMigrationAnalysisSucceeded(preMigrationInfo.MigrationMethod);
                syncMigrationSettings.SetSyncMigrationState(SyncMigrationState.PreMigrationAnalysisDone);
            }
            if (syncMigrationService.IsAppRunningInMigrationMode())
            {
                syncMigrationAnalyticsService.SendMigrationStarted(preMigrationInfo.MigrationMethod);
                ShowMigrationView(preMigrationInfo);
            }
            else
            {
                logger.Info($"{LogTag} Restarting app in migration mode.");
                migrationTaskSource.SetResult(true);
                syncMigrationService.RestartAppInMigrationMode();
            }
        }

        /// <summary>
        /// Formats the byte shortfall with FileSizeHelper into the low disk space message. The
        /// default retryOption keeps Try again available.
        /// </summary>
        private void ShowLowDiskSpaceError(long moreBytesNeeded)
        {
            string moreBytesNeededFriendlyString = FileSizeHelper.GetFileSizeStringFromBytes(moreBytesNeeded);
            string message = string.Format(AppResources.SyncMigration_Error_LowDiskSpace, moreBytesNeededFriendlyString);
            ShowResultView(MigrationResult.LowDiskspaceError, ErrorIconName, message);
        }

        /// <summary>
        /// Success and SyncUninstallError both count as done, so the state becomes
        /// ItemMigrationDone and a later StartMigration shows the home view again. When
        /// exit-on-success is set and the migration mostly succeeded, the flag is cleared and the
        /// window is closed, so it takes effect only once.
        /// </summary>
        private void HandleMigrationCompletedMessage(MigrationCompletedMessage migrationCompletedMessage)
        {
            bool migrationMostlySucceeded = migrationCompletedMessage.MigrationResult == MigrationResult.Success || migrationCompletedMessage.MigrationResult == MigrationResult.SyncUninstallError;
            bool exitOnSuccess = syncMigrationSettings.GetExitOnSuccess();
            if (migrationMostlySucceeded)
            {
                syncMigrationSettings.SetSyncMigrationState(SyncMigrationState.ItemMigrationDone);
                syncMigrationAnalyticsService.SendMigrationSucceeded(migrationCompletedMessage.PreMigrationInfo.MigrationMethod);
            } 
            else
            {
                syncMigrationAnalyticsService.SendMigrationFailed(migrationCompletedMessage.PreMigrationInfo.MigrationMethod, migrationCompletedMessage.MigrationResult);
            }
            
            ShowResultView(migrationCompletedMessage.MigrationResult);
            // The run task is completed after the result view is set, so an awaiting
            // CancelMigration resumes with the final screen already in place.
            migrationTaskSource.SetResult(true);

            if (migrationMostlySucceeded && exitOnSuccess)
            {
                syncMigrationSettings.ClearExitOnSuccess();
                CloseWindow();
            }
        }

        /// <summary>
        /// The progress view is selected before Init starts the child with the shared token, so a
        /// cancel already requested reaches it at once.
        /// </summary>
        private void ShowMigrationView(PreMigrationInfo preMigrationInfo)
        {
            MigrationProgressViewModel = new MigrationProgressViewModel(preMigrationInfo, 
                AppService, MessengerInstance, DispatcherService, IdentityService, syncItemsMigrator, syncUninstaller, logger);
            ProgressView = true;
            MigrationProgressViewModel.Init(cancellationTokenSource.Token);
        }
    }
}
