/*
 * Tracks whether any files are currently open, so the reset-app confirmation can reflect that in
 * its binding. Load reads the current state and subscribes to file open and close events. Unload
 * detaches those handlers and is meant to pair with Load. Each event recomputes the flag from the
 * full list of open files.
 */
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Models.Types;
using MeldaRix.Client.ViewModels;
using System.Linq;

namespace MeldaRix.Client.Windows.Ui.ViewModels
{
    public class ResetAppConfirmationViewModel : SFViewModelBase
    {
        public ResetAppConfirmationViewModel(IAppService appService,
            IMessenger messenger,
            IUIDispatcherService dispatcherService,
            IIdentityService identityService,
            IRunningFiles runningFiles) : base(appService, messenger, dispatcherService, identityService)
        {
            this.runningFiles = runningFiles;
        }

        private bool filesOpen;
        private readonly IRunningFiles runningFiles;

        public bool FilesOpen
        {
            get { return this.filesOpen; }
            private set
            {
                if (this.filesOpen != value)
                {
                    this.filesOpen = value;
                    this.OnPropertyChanged(nameof(FilesOpen));
                }
            }
        }

        /// <summary>
        /// Calling Load twice without an Unload in between subscribes the handlers twice; each
        /// event would then recompute twice, which leaves the same result.
        /// </summary>
        public void Load()
        {
            CheckIfFilesOpen();
            this.runningFiles.FileClosed += RunningFiles_FileClosed;
            this.runningFiles.FileOpen += RunningFiles_FileOpen;
        }

        public void Unload()
        {
            this.runningFiles.FileClosed -= RunningFiles_FileClosed;
            this.runningFiles.FileOpen -= RunningFiles_FileOpen;
        }

        private void RunningFiles_FileOpen(object sender, MountPointPath e)
        {
            CheckIfFilesOpen();
        }

        private void RunningFiles_FileClosed(object sender, MountPointPath e)
        {
            CheckIfFilesOpen();
        }

        /// <summary>
        /// Recomputing from the whole list, instead of adjusting a counter per event, means a
        /// missed or repeated event cannot make the flag drift.
        /// </summary>
        private void CheckIfFilesOpen()
        {
            FilesOpen = this.runningFiles.GetCurrentOpenFiles().Any();
        }
    }
}
