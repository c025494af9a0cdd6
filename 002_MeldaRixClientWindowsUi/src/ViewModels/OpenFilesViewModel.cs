/*
 * Keeps CurrentOpenFiles in step with the files IRunningFiles reports as open. Load fills the list
 * from a snapshot and subscribes to open and close events, and Unload clears it and unsubscribes.
 * Updates from events go through the dispatcher service before they change the bound collection.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Models.Types;
using System.Collections.Concurrent;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Client.Windows.Ui;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.ViewModels;

namespace MeldaRix.Client.Windows.Ui.ViewModels
{
    public class OpenFilesViewModel : SFViewModelBase
    {
        private readonly IRunningFiles runningFiles;

        public ObservableCollection<MountPointPath> CurrentOpenFiles { get; }

        public OpenFilesViewModel(
            IAppService appService, 
            IMessenger messenger,
            IUIDispatcherService dispatcherService,
            IIdentityService identityService,
            IRunningFiles runningFiles) : base(appService, messenger, dispatcherService, identityService)
        {
            this.runningFiles = runningFiles;
            CurrentOpenFiles = new ObservableCollection<MountPointPath>();
        }

        public void Load()
        {
            // Unloading first makes Load repeatable: a second call neither duplicates the snapshot
            // nor attaches the handlers twice.
            this.Unload();
            CurrentOpenFiles.AddRange(runningFiles.GetCurrentOpenFiles());
            runningFiles.FileOpen += AddOpenFiles;
            runningFiles.FileClosed += RemoveOpenFiles;
        }

        public void Unload()
        {
            CurrentOpenFiles.Clear();
            runningFiles.FileOpen -= AddOpenFiles;
            runningFiles.FileClosed -= RemoveOpenFiles;
        }

        private void AddOpenFiles(object sender, MountPointPath filePath)
        {
            this.DispatcherService.CheckBeginInvokeOnUI(() => { CurrentOpenFiles.Add(filePath); });
        }

        private void RemoveOpenFiles(object sender, MountPointPath filePath)
        {
            // Remove drops only the first matching entry, so a path added by two open events needs
            // two close events to disappear.
            this.DispatcherService.CheckBeginInvokeOnUI(() => { CurrentOpenFiles.Remove(filePath); });
        }
    }
}
