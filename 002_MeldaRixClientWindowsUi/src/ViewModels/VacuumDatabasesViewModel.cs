/*
 * Runs a database vacuum pass for the UI. ShouldVacuum asks the vacuum service which database
 * files need vacuuming and caches that list, and VacuumDatabases then vacuums the cached list, so
 * ShouldVacuum must run first. During the run, progress fractions from the service become a
 * whole-number percentage. When the run ends, the view model reports completion and the bytes
 * freed through change-notifying properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Extensions;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Models.Helpers;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Cbfs.Database.Vacuum;

namespace MeldaRix.Client.Windows.Ui.ViewModels
{
    public class VacuumDatabasesViewModel : SFViewModelBase
    {
        private readonly ILogger logger;
        private readonly IDbVacuumService dbVacuumService;
        
        private int progressPercentage;
        public int ProgressPercentage
        {
            get => progressPercentage;
            private set
            {
                // The change event fires only when the value actually changes, so setting the same
                // percentage twice raises one notification.
                if (progressPercentage != value)
                {
                    progressPercentage = value;
                    OnPropertyChanged(nameof(ProgressPercentage));
                }
            }
        }

        private long spaceFreed;
        public long SpaceFreed
        {
            get => spaceFreed;
            private set
            {
                if (spaceFreed != value)
                {
                    spaceFreed = value;
                    OnPropertyChanged(nameof(SpaceFreed));
                }
            }
        }

        private bool vacuumDone;
        public bool VacuumDone
        {
            get => vacuumDone;
            private set
            {
                if (vacuumDone != value)
                {
                    vacuumDone = value;
                    OnPropertyChanged(nameof(VacuumDone));
                }
            }
        }

        /// <summary>
        /// Set by ShouldVacuum and read by VacuumDatabases; it is the only state shared between the
        /// two calls.
        /// </summary>
        private IEnumerable<string> dbFilesNamesToVacuum;
        
        public VacuumDatabasesViewModel(IAppService appService, IMessenger messenger, IUIDispatcherService dispatcherService, 
            IDbVacuumService dbVacuumService, IIdentityService identityService) : base(appService, messenger, dispatcherService, identityService)
        {
            this.dbVacuumService = dbVacuumService;
            this.logger = appService.LoggingService;
        }

        public async Task<bool> ShouldVacuum(CancellationToken cancellationToken)
        {
            try
            {
                dbFilesNamesToVacuum = await dbVacuumService.GetDbNamesToVacuumAsync(cancellationToken);
            }
            catch (Exception)
            {
                // Any failure, including cancellation, is treated as nothing to vacuum, so the
                // caller gets false instead of an exception.
                dbFilesNamesToVacuum = Array.Empty<string>();
            }

            return dbFilesNamesToVacuum.Any();
        }
        
        public async Task<long> VacuumDatabases(CancellationToken cancellationToken)
        {
            VacuumDone = false;
            ProgressPercentage = 0;
            SpaceFreed = 0;
            
            long diskSpaceFreed = 0;
            
            // The handler is attached before the service call so progress is reported while it
            // runs. It is detached afterwards even when the call fails, because the catch below
            // absorbs the error.
            dbVacuumService.ProgressInFraction.ProgressChanged += ProgressInFraction_ProgressChanged;

            try
            {
                if (!dbFilesNamesToVacuum.IsNullOrEmpty())
                {
                    diskSpaceFreed = await dbVacuumService.VacuumDatabases(dbFilesNamesToVacuum, cancellationToken);
                }
            }
            catch (Exception e)
            {
                // The error is logged and swallowed, so diskSpaceFreed stays 0 while completion is
                // still reported.
                logger.Error(e, "Error in vacumming databases");
            }

            dbVacuumService.ProgressInFraction.ProgressChanged -= ProgressInFraction_ProgressChanged;

            ProgressPercentage = 100; //Set as 1.00 when complete even if some files are not updated...
            
            logger.Info($"FreeDiskSpace: disk space freed by vacuuming databases: {FileSizeHelper.GetFileSizeStringFromBytes(diskSpaceFreed)}");

            // VacuumDone is raised before SpaceFreed is set, so a listener reacting to it still
            // reads the 0 set at the start of the run.
            VacuumDone = true;
            
            SpaceFreed = diskSpaceFreed;
            
            return diskSpaceFreed;
        }

        private void ProgressInFraction_ProgressChanged(object sender, float fractionProgress)
        {
            DispatcherService.CheckBeginInvokeOnUI(() =>
            {
                // The fraction is scaled and truncated, so 0.456 becomes 45; the update is posted
                // through the dispatcher service.
                ProgressPercentage = (int)(fractionProgress * 100);
            });
        }

    }
}
