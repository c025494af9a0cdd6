/*
 * Hosts the sync migration screen: it builds a SyncMigrationViewModel from services in the service
 * locator, lets callers start the migration through it, and guards window closing while a
 * migration runs. A close attempt during a migration is cancelled and a yes/no dialog is shown
 * instead. Choosing yes asks the view model to cancel, and once that cancellation task completes
 * the window is closed, which runs the Closing handler again. Two flags shared by the Closing
 * handler and the dialog commands keep the dialog from opening twice. A close that goes through
 * unregisters the view model from the messenger and restarts the app when it is running in
 * migration mode.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Cbfs.SyncMigration;
using MeldaRix.Client.Windows.Ui.Dialogs;
using MeldaRix.Client.Windows.Ui.Extensions;
using MeldaRix.Client.Windows.Ui.Messages;
using MeldaRix.Client.Windows.Ui.Messages.SyncMigration;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Ui.Services.SyncMigration;
using MeldaRix.Client.Windows.Ui.ViewModels.SyncMigration;

namespace MeldaRix.Client.Windows.Ui.Windows
{
    public partial class SyncMigrationWindow : BaseWindow
    {
        private readonly SyncMigrationViewModel viewModel;
        private readonly ILogger logger;
        /// <summary>
        /// Set while the confirmation dialog is open and cleared by either dialog button, so
        /// repeated Closing events in that time only cancel the close and open no second dialog.
        /// </summary>
        private bool confirmationDialogShown = false;
        /// <summary>
        /// Set by the dialog's yes button; while it is true and the migration still reports in
        /// progress, further close attempts are cancelled without showing the dialog again.
        /// </summary>
        private bool userConfirmedClose = false;
        private static readonly string LogTag = "[SyncMigrationWindow]";

        public SyncMigrationWindow()
        {
            // The view model is created and assigned to DataContext before InitializeComponent, so
            // the XAML bindings find it while the markup loads.
            viewModel = GetViewModel();
            DataContext = viewModel;
            InitializeComponent();
            Closing += SyncMigrationWindow_Closing;
            logger = Ioc.ServiceLocator.GetInstance<ILogger>();
        }

        public void StartMigration()
        {
            viewModel.StartMigration();
        }

        protected override Grid BaseLayoutRoot => LayoutRoot;

        protected override AnalyticsPage Page => AnalyticsPage.SyncMigration;

        protected override void RegisterMessages()
        {
            Ioc.Messenger.TryRegisterOnUIThread<CloseMigrationWindowMessage>(this, message =>
                {
                    CloseWindow();
                }
            );
        }

        private SyncMigrationViewModel GetViewModel()
        {
            var sl = Ioc.ServiceLocator;

            return new SyncMigrationViewModel(
                sl.GetInstance<IAppService>(),
                sl.GetInstance<IMessenger>(),
                sl.GetInstance<MeldaRix.Client.Core.Services.IUIDispatcherService>(),
                sl.GetInstance<IIdentityService>(),
                sl.GetInstance<IResultViewModelFactory>(),
                sl.GetInstance<ISyncMigrationService>(),
                sl.GetInstance<IPreMigrationAnalyzer>(),
                sl.GetInstance<ISyncItemsMigrator>(),
                sl.GetInstance<ISyncMigrationSettings>(),
                sl.GetInstance<ISyncUninstaller>(),
                sl.GetInstance<ISyncMigrationAnalyticsService>(),
                sl.GetInstance<ISyncRootManager>(),
                sl.GetInstance<ILogger>()
            );
        }

        private void CloseWindow()
        {
            logger.Info($"{LogTag} CloseWindow >>");
            Close();
        }

        private void SyncMigrationWindow_Closing(object sender, CancelEventArgs e)
        {
            logger.Info($"{LogTag} Handling closing event..");

            // The Close call in CloseWindow also lands here, so this check covers both user close
            // attempts and the close queued after a cancellation completes.
            if (ShouldCancelClose())
            {
                logger.Info($"{LogTag} Cancelling close.");
                e.Cancel = true;

                // The window stays open, so the CloseMigrationWindowMessage handler is registered
                // again before returning, keeping a subscription in place for a later close
                // request.
                RegisterMessages();
                return;
            }
            logger.Info($"{LogTag} Need not cancel close.");
            // Reached only when the close goes ahead; this removes the view model's messenger
            // registrations together with the window.
            Ioc.Messenger.Unregister(viewModel);

            // When the app was started in migration mode, closing this window restarts the app
            // rather than leaving that mode running.
            if (Ioc.ServiceLocator.GetInstance<ISyncMigrationService>().IsAppRunningInMigrationMode())
            {
                Ioc.ServiceLocator.GetInstance<ISfWindowsApp>().RestartApp();
            }
        }

        private bool ShouldCancelClose()
        {
            if (!viewModel.MigrationInProgress)
            {
                logger.Info($"{LogTag} Migration not in progress, so need not cancel close");
                return false;
            }

            if (!userConfirmedClose && !confirmationDialogShown)
            {
                confirmationDialogShown = true; // to prevent re-opening and re-entry issues due to multiple calls for this method
                ConfirmCancelMigration();
            }
            
            // Returns true for every close attempt during a migration, even when no dialog is
            // shown, for example after yes was chosen while CancelMigration is still running.
            return true;
        }

        private void ConfirmCancelMigration()
        {
            logger.Info($"{LogTag} Showing confirmation dialog..");

            var confirmationDialog = new MessageDialog(
                AppResources.SyncMigration_CancelConfirmation_Title, 
                AppResources.SyncMigration_CancelConfirmation_Message
            )
            {
                HasCloseButton = false,
                HasOkButton = true,
                HasCancelButton = true,
                OkCommandText = AppResources.SyncMigration_CancelConfirmation_Yes, 
                CancelCommandText = AppResources.SyncMigration_CancelConfirmation_No, 
                OkCommand = new RelayCommand(
                    () =>
                    {
                        // With the shown flag cleared and userConfirmedClose set, later close
                        // attempts skip the dialog and wait for the cancellation to finish.
                        confirmationDialogShown = false;
                        userConfirmedClose = true;
                        logger.Info($"{LogTag} User confirmed to cancel the migration and close the window");
                        HandleCancellationRequest();
                    }
                ), 
                CancelCommand = new RelayCommand(
                    () =>
                    {
                        logger.Info($"{LogTag} User confirmed NOT to cancel the migration");
                        confirmationDialogShown = false;
                        userConfirmedClose = false;
                        // Do nothing. 
                    }
                )
            };

            confirmationDialog.Show();
        }

        private void HandleCancellationRequest()
        {
            logger.Info($"{LogTag} HandleCancellationRequest ..");

            if (!viewModel.MigrationInProgress) // User confirmed to cancel Migration when it is not in Progress!! Don't mind. Let's close the window and proceed further. 
            {
                logger.Info($"{LogTag} HandleCancellationRequest: Migration not in progress, closing the window");
                CloseWindow();
                return;
            }

            if (viewModel.IsCancellationRequested())
            {
                logger.Info($"{LogTag} HandleCancellationRequest: Cancellation already requested..");
                return; // Cancellation already requested. Let's not do another round
            }

            // The window closes only if the cancellation task ran to completion; a faulted or
            // cancelled task leaves it open. The continuation may run off the UI thread, so
            // CloseWindow is queued through the window's Dispatcher.
            viewModel.CancelMigration().ContinueWith(
                task => { Dispatcher.BeginInvoke(new Action(CloseWindow)); },
                TaskContinuationOptions.OnlyOnRanToCompletion
            );

            logger.Info($"{LogTag} HandleCancellationRequest: Cancellation requested..");

        }
    }
}
