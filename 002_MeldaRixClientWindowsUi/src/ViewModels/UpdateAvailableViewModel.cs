/*
 * Runs an update-available prompt: it builds heading and description text from the app name and
 * version strings, and lets the user defer or install. Installing first disables the defer and
 * install commands, then waits for the open-files list to be empty, subscribing to its changes if
 * needed, before starting the download. Starting the download disables cancel, drops that
 * subscription, listens for progress messages and asks the update service to install. Deferring or
 * cancelling drops the subscription, clears both flags, asks the update service to remind later
 * and sends a close-window message.
 */
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Client.Commands;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Ui.Helpers;
using MeldaRix.Client.Windows.Ui.Messages;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Ui.Services;

namespace MeldaRix.Client.Windows.Ui.ViewModels
{
    public class UpdateAvailableViewModel : SFViewModelBase
    {
        bool isDownloading;
        int percentComplete;
        bool isInstallInitiated;
        OpenFilesViewModel currentOpenFilesViewModel;

        public string HeadingText { get; }
        public string DescriptionText { get; }
        public string ReleaseNotes { get; }

        public bool IsDownloading
        {
            get { return isDownloading; }
            set { Set(ref isDownloading, value); }
        }

        public int PercentComplete
        {
            get { return percentComplete; }
            set { Set(ref percentComplete, value); }
        }

        public bool IsInstallInitiated
        {
            get { return isInstallInitiated; }
            set
            {
                // Only raises the change notification; the install and remind commands are
                // re-evaluated separately, in ExecuteInstallUpdateCommand.
                if (isInstallInitiated != value)
                {
                    isInstallInitiated = value;
                    OnPropertyChanged(nameof(IsInstallInitiated));
                }
            }
        }

        public RelayCommand RemindMeLaterCommand { get; }
        public RelayCommand InstallUpdateCommand { get; }
        public RelayCommand CancelCommand { get; }

        public OpenFilesViewModel OpenFilesViewModel
        {
            get { return currentOpenFilesViewModel; }
            private set
            {
                if (currentOpenFilesViewModel != value)
                {
                    currentOpenFilesViewModel = value;
                    OnPropertyChanged(nameof(OpenFilesViewModel));
                }
            }
        }

        public UpdateAvailableViewModel(string currentVersion, string newVersion, string releaseNotes,
            IAppService appService,
            IMessenger messenger,
            IUIDispatcherService dispatcherService,
            IIdentityService identityService,
            OpenFilesViewModel openFilesViewModel)
            : base(appService, messenger, dispatcherService, identityService)
        {
            // Cancel is disabled while downloading, so it is re-evaluated whenever IsDownloading
            // changes; the null check covers changes raised before CancelCommand is assigned
            // below.
            PropertyChanged += (sender, args) =>
            {
                switch (args.PropertyName)
                {
                    case nameof(IsDownloading):
                        CancelCommand?.RaiseCanExecuteChanged();
                        break;
                }
            };


            HeadingText = string.Format(AppResources.Update_Heading, Globals.AppName);
            DescriptionText = string.Format(AppResources.Update_Description, Globals.AppName, newVersion, currentVersion);
            ReleaseNotes = releaseNotes;
            OpenFilesViewModel = openFilesViewModel;

            RemindMeLaterCommand = new RelayCommand(ExecuteRemindMeLaterCommand, CanExecuteUpdateCommand);
            InstallUpdateCommand = new RelayCommand(ExecuteInstallUpdateCommand, CanExecuteUpdateCommand);
            CancelCommand = new RelayCommand(ExecuteCancelCommand, CanExecuteCancelCommand);
        }

        /// <summary>
        /// Runs on every change to the open-files list; only the change that leaves it empty starts
        /// the download, and StartDownloadUpdate then unsubscribes this handler.
        /// </summary>
        void CurrentOpenFilesOnCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs __)
        {
            if (OpenFilesViewModel.CurrentOpenFiles.Count == 0)
            {
                StartDownloadUpdate();
            }
        }

        void ExecuteRemindMeLaterCommand()
        {
            CloseWindowAndRemindlater();
        }

        void ExecuteCancelCommand()
        {
            CloseWindowAndRemindlater();
        }

        void CloseWindowAndRemindlater()
        {
            UnsubscribeEvents();
            IsDownloading = false;
            IsInstallInitiated = false;

            // The update service is resolved from the service locator at call time rather than
            // passed to the constructor.
            var updateService = ServiceLocator.Current.GetInstance<IUpdateService>();
            updateService.RemindMeLater();

            MessengerInstance.Send(new CloseUpdateAvailableWindowMessage());
        }

        void ExecuteInstallUpdateCommand()
        {
            IsInstallInitiated = true;
            // CanExecuteUpdateCommand now returns false, so both commands are refreshed to disable
            // their buttons at once.
            InstallUpdateCommand.RaiseCanExecuteChanged();
            RemindMeLaterCommand.RaiseCanExecuteChanged();

            // With no files open the download starts immediately; with two open, it starts when
            // closing the second empties the list.
            if (OpenFilesViewModel.CurrentOpenFiles.Count == 0)
            {
                StartDownloadUpdate();
                return;
            }

            // Removed again by UnsubscribeEvents, either when the download starts or when the
            // window is closed.
            OpenFilesViewModel.CurrentOpenFiles.CollectionChanged += CurrentOpenFilesOnCollectionChanged;
        }

        bool CanExecuteUpdateCommand()
        {
            return !IsInstallInitiated;
        }

        bool CanExecuteCancelCommand()
        {
            return !IsDownloading;
        }

        void StartDownloadUpdate()
        {
            IsDownloading = true;
            // The cancel command is refreshed through the dispatcher service so the change is
            // applied on the UI thread.
            DispatcherService.CheckBeginInvokeOnUI(() => CancelCommand.RaiseCanExecuteChanged());

            UnsubscribeEvents();

            // Each progress message updates PercentComplete through the dispatcher so bound views
            // change on the UI thread.
            MessengerInstance.Register<UpdateDownloadProgressMessage>(this, (message) =>
            {
                DispatcherService.CheckBeginInvokeOnUI(() => PercentComplete = message.PercentComplete);
            });

            var updateService = ServiceLocator.Current.GetInstance<IUpdateService>();
            updateService.InstallUpdate();
        }

        /// <summary>
        /// Removing a handler that is not attached has no effect, so this can run both before
        /// downloading and on close.
        /// </summary>
        void UnsubscribeEvents()
        {
            OpenFilesViewModel.CurrentOpenFiles.CollectionChanged -= CurrentOpenFilesOnCollectionChanged;
        }
    }
}
