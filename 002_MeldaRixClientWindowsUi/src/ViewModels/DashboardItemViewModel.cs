/*
 * Base for items listed on the dashboard, holding the file system item, a mount-point path and a
 * list of menu actions. Setting IsOpen to true reloads Actions from GetSupportedActions, which
 * subclasses override and which yields no actions here. Open resolves the path through the path
 * resolver only when IsLoaded is false, stores it, and then passes its string form to
 * Process.Start. Failures while opening are logged and not rethrown.
 */
namespace MeldaRix.Client.Windows.Ui.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Diagnostics;
    using System.Linq;
    using System.Threading.Tasks;
    using MeldaRix.Api.Client.Logging;
    using MeldaRix.Client.Core.Services;
    using MeldaRix.Client.Services;
    using MeldaRix.Client.Windows.Models.App;
    using MeldaRix.Client.Windows.Models.Types;
    using MeldaRix.Client.Windows.Ui.Helpers;
    using MeldaRix.Client.ViewModels;
    using GalaSoft.MvvmLight.Command;
    using GalaSoft.MvvmLight.Messaging;
    using MeldaRix.Client.Core.Extensions;

    public abstract class DashboardItemViewModel : SFViewModelBase
    {
        private readonly IPathResolver pathResolver;
        private readonly ILogger logger;
        private IFileSystemItemBase item;
        private MountPointPath mountPointPath;
        private bool isOpen;

        protected DashboardItemViewModel(IAppService appService, IMessenger messenger,
            IUIDispatcherService dispatcherService, IPathResolver pathResolver, ILogger logger, IIdentityService identityService) :
            base(appService, messenger, dispatcherService, identityService)
        {
            this.pathResolver = pathResolver;
            this.logger = logger;
        }

        /// <summary>
        /// The same collection instance is kept for binding; LoadActions clears and refills it in
        /// place.
        /// </summary>
        public ObservableCollection<MenuItemActionViewModel> Actions { get; } = new ObservableCollection<MenuItemActionViewModel>();

        public IFileSystemItemBase Item
        {
            get
            {
                return this.item;
            }
            set
            {
                if (this.item != value)
                {
                    this.item = value;
                    this.OnPropertyChanged(nameof(this.Item));
                }
            }
        }

        public MountPointPath Path
        {
            get
            {
                return mountPointPath;
            }
            protected set
            {
                if (mountPointPath != value)
                {
                    mountPointPath = value;
                    OnPropertyChanged(nameof(Path));
                }
            }
        }

        public bool IsOpen
        {
            get
            {
                return isOpen;
            }
            set
            {
                // Unlike the other setters, IsOpen raises no PropertyChanged, and it reloads
                // actions every time it is set to true, even when it was already true.
                isOpen = value;
                if (isOpen)
                {
                    // The returned task is not awaited, so the setter returns before the actions
                    // are filled in.
                    this.LoadActions().Forget(null);
                }
            }
        }

        public async Task Open()
        {
            try
            {
                // Subclasses that set Path and IsLoaded themselves skip this resolve; otherwise
                // the resolved path is kept so later opens reuse it.
                if (!this.IsLoaded)
                {
                    var path = await this.pathResolver.Resolve(Item);
                    Path = path;
                    IsLoaded = true;
                }

                Process.Start(this.Path.ToString());
            }
            catch (Exception ex)
            {
                // Errors from resolving the path or starting the process are caught here and only
                // logged.
                logger.Error(ex, $"[{nameof(DashboardItemViewModel)}] Unable to open file from dashboard {ex.Message}");
            }
        }

        private async Task LoadActions()
        {
            // Clearing first leaves the menu empty until GetSupportedActions completes.
            Actions.Clear();
            var actions = await this.GetSupportedActions();
            // A null or empty result leaves Actions empty.
            if (!actions.IsNullOrEmpty())
            {
                Actions.AddRange(actions);
            }
        }

        protected virtual Task<IEnumerable<MenuItemActionViewModel>> GetSupportedActions()
        {
            return Task.FromResult(Enumerable.Empty<MenuItemActionViewModel>());
        }

    }
}
