/*
 * Builds the Windows client's view-model registrations in a SimpleIoc container, replacing several
 * shared view models with Windows subclasses and adding Windows-only ones. Most registrations are
 * factory lambdas, so the services they pull from the container are resolved only when the view
 * model is first requested, not when this method runs. Two registrations hand back factories
 * rather than view models, and these create one view model per item or per finished transfer. The
 * transfer and disk-usage view models are wired by hand because they need a keyed service, a null
 * argument or a factory delegate.
 */
using System;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Services;
using GalaSoft.MvvmLight.Ioc;
using System.IO.Abstractions;
using MeldaRix.Client.Core;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Windows.Cbfs.Configuration;
using MeldaRix.Client.Windows.Cbfs.Configuration.Cache;
using MeldaRix.Client.Windows.Cbfs.Helpers;
using MeldaRix.Client.Windows.Cbfs.Mount;
using MeldaRix.Client.Windows.Cbfs.Permissions;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Models.Enums;
using MeldaRix.Client.Windows.Ui.Helpers;
using MeldaRix.Client.Windows.Ui.ViewModels.ConflictResolution;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Services.Capabilities;
using MeldaRix.Client.Core.Actions;
using GalaSoft.MvvmLight.Messaging;
using IActionService = MeldaRix.Client.Core.Actions.IActionService;

namespace MeldaRix.Client.Windows.Ui.ViewModels;

public class SfWindowsViewModelProvider : IViewModelProvider
{
    public void RegisterViewModels(SimpleIoc ioc)
    {
        // The shared registration is removed first so that the Windows subclass can take the same
        // service type; SimpleIoc rejects a second registration for a type that is already
        // registered.
        ioc.Unregister<AddressBookViewModel>();
        ioc.Register<AddressBookViewModel, WindowsAddressBookViewModel>();

        // The container holds a single factory, and each call to it builds a fresh item view model
        // for the given file-system item.
        ioc.Register<ISfWindowsItemViewModelFactory>(() =>
        {
            // Services are looked up through the static locator on every item created, not
            // captured once, so each item view model receives whatever instances the container
            // returns at that moment.
            return new SfWindowsItemViewModelFactory(item => new SfWindowsItemViewModel(
                item.NotNull(nameof(item)),
                Ioc.ServiceLocator.GetInstance<IAppService>(),
                Ioc.ServiceLocator.GetInstance<IPermissionService>(),
                Ioc.ServiceLocator.GetInstance<IItemService>(),
                Ioc.ServiceLocator.GetInstance<IRemoteItemService>(),
                Ioc.Messenger,
                Ioc.ServiceLocator.GetInstance<IViewModelService>(),
                Ioc.DispatcherService,
                Ioc.ServiceLocator.GetInstance<ICapabilityService>(),
                Ioc.ServiceLocator.GetInstance<IActionService>(),
                Ioc.ServiceLocator.GetInstance<ILogger>(),
                Ioc.ServiceLocator.GetInstance<IIdentityService>()
                ));
        });

        ioc.Unregister<SettingsViewModel>();
        ioc.Register<SettingsViewModel, SfWindowsSettingsViewModel>();

        ioc.Unregister<AccessControlViewModel>();
        ioc.Register<AccessControlViewModel, SfWindowsAccessControlViewModel>();

        ioc.Register<DashboardViewModel, DashboardViewModel>();
        // Registered by its concrete type, so the container calls this lambda to build the
        // transfers view model when it is first resolved.
        ioc.Register(() =>
        {
            var appService = Ioc.ServiceLocator.GetInstance<IAppService>();
            var messenger = Ioc.ServiceLocator.GetInstance<IMessenger>();
            var dispatcherService = Ioc.ServiceLocator.GetInstance<IUIDispatcherService>();
            var viewModelService = Ioc.ServiceLocator.GetInstance<IViewModelService>();
            var settingsProvider = Ioc.ServiceLocator.GetInstance<ISettingsProvider>();
            var currentApp = Ioc.ServiceLocator.GetInstance<ISfWindowsApp>();
            var transferMessageAggregator = Ioc.ServiceLocator.GetInstance<ITransferMessageAggregator>();
            var fileSystem = ioc.GetInstance<IFileSystem>();
            var fileRecoveryOptions = ioc.GetInstance<FileRecoveryOptions>();
            var processHelper = ioc.GetInstance<IProcessHelper>();
            var pathResolver = ioc.GetInstance<IPathResolver>();
            var logger = ioc.GetInstance<ILogger>();
            var mountPointService = ioc.GetInstance<IMountPointService>();
            var identityService = ioc.GetInstance<IIdentityService>();
            // The completed-transfer factory closes over the instances resolved just above, so
            // every completed entry built from a transfer shares the same app, messenger,
            // dispatcher, path, mount-point, logger and identity services.
            Func<TransferViewModel, CompletedTransferViewModel> completedTransferFactory = (t) => new CompletedTransferViewModel(appService, messenger, dispatcherService, pathResolver, mountPointService, logger, identityService, t);
            // Two limits from Globals are passed in: the cap on pending transfers shown and the
            // cap on completed transfers shown.
            return new TransfersViewModel(appService, messenger, viewModelService, settingsProvider, dispatcherService, currentApp, transferMessageAggregator, fileSystem, identityService, fileRecoveryOptions, processHelper, completedTransferFactory, Globals.MaxPendingTransfersToShow, Globals.MaxCompletedTransferToShow);
        });
        // One per transfer group, taken by key; the container cannot fill the [ServiceKey] string, which nothing reads.
        ioc.Register(() => new TransferViewModel(null, ioc.GetInstance<IAppService>(), ioc.GetInstance<IMessenger>(), ioc.GetInstance<IUIDispatcherService>(), ioc.GetInstance<MeldaRix.Client.Windows.Cbfs.Transfer.Services.ITransferQueue>(), ioc.GetInstance<MeldaRix.Client.Windows.Cbfs.Transfer.TransferConfig>(), ioc.GetInstance<IPathResolver>(), ioc.GetInstance<ILogger>(), ioc.GetInstance<IIdentityService>()));

        ioc.Register<InitiateWorkflowViewModel, InitiateWorkflowViewModel>();
        ioc.Register<SyncStatusViewModel, SyncStatusViewModel>();
        ioc.Register<IFolderTreeViewModelFactory, FolderTreeViewModelFactory>();
        // The cache path provider is fetched under the key "rwDiskCache", not the default
        // registration. SyncSelectionViewModel is registered on a later line, which works because
        // this lambda runs only when the disk usage view model is resolved.
        ioc.Register(() => new DiskUsageViewModel(ioc.GetInstance<IAppService>(), ioc.GetInstance<IMessenger>(), ioc.GetInstance<IUIDispatcherService>(), ioc.GetInstance<MeldaRix.Client.Windows.Cbfs.Content.IFileContentService>(), ioc.GetInstance<IFileSystemHelper>(), ioc.GetInstance<IContentCachePathProvider>("rwDiskCache"), ioc.GetInstance<IIdentityService>(), ioc.GetInstance<SyncSelectionViewModel>()));
        ioc.Register<SyncSelectionViewModel, SyncSelectionViewModel>();
        ioc.Register<VacuumDatabasesViewModel, VacuumDatabasesViewModel>();
        ioc.Register<IRecentFileViewModelFactory, RecentFileViewModelFactory>();
        ioc.Register<RecentFilesViewModel, RecentFilesViewModel>();
        ioc.Register<IErrorViewModelFactory, ErrorViewModelFactory>();
        ioc.Register<ErrorsViewModel, ErrorsViewModel>();
        ioc.Register<IConflictResolutionViewModelFactory, ConflictResolutionViewModelFactory>();
        // These view models are registered as their own concrete types, and the container builds
        // them through their constructors.
        ioc.Register<DashboardStatusViewModel>();
        ioc.Register<OpenFilesViewModel>();
        ioc.Register<LogoutConfirmationViewModel>();
        ioc.Register<ResetAppConfirmationViewModel>();
    }
}
