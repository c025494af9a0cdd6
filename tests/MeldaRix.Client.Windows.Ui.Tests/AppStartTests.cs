using System;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Core.Services.Connection;
using MeldaRix.Client.Services;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Cbfs.Auth.ObrotroFilesAuth;
using MeldaRix.Client.Windows.Cbfs.Conflict;
using MeldaRix.Client.Windows.Cbfs.Permissions;
using MeldaRix.Client.Windows.Cbfs.RemoteAction;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Cbfs.Services.KnownFolderRedirection;
using MeldaRix.Client.Windows.Ui.Notifications;
using Obrotro.ContentCollaboration.Libraries.FluentFlags;
using Xunit;

namespace MeldaRix.Client.Windows.Ui.Tests
{
    /// <summary>App.OnStartup (C1) after Ioc.Setup, up to the tray and the hidden main window (WPF itself does not run here).</summary>
    [Collection("Container")]
    public class AppStartTests
    {
        [Fact]
        public void AfterSetupTheContainerGivesWhatOnStartupTakesAndAcceptsTheAppsNotificationManager()
        {
            var ioc = DriveAndServiceHelper.Container();
            // What OnStartup takes for the notification manager, the tray's view model and MainWindow.Init.
            foreach (Type type in new[]
            {
                typeof(IReadOnlyFlagRegistry<string>), typeof(ILogger), typeof(IAppService), typeof(ILoginService), typeof(IConflictDetectionService),
                typeof(IFailedActionService), typeof(IIdentityService), typeof(IFeaturePermissionService), typeof(IConnectionChangeHandler),
                typeof(IEndOfLifeClientService), typeof(SettingsViewModel), typeof(IRemoteActionQueue), typeof(IKnownFolderService), typeof(IUIDispatcherService),
            })
            {
                Assert.NotNull(ioc.GetService(type));
            }

            // The manager needs the tray icon, so App registers it itself, once the icon exists.
            Assert.False(ioc.IsRegistered<INotificationManagerWrapper>());
            var manager = new Notifications();
            ioc.Register<INotificationManagerWrapper>(() => manager, true);
            try
            {
                Assert.Same(manager, ioc.GetInstance<INotificationManagerWrapper>());
            }
            finally
            {
                ioc.Unregister<INotificationManagerWrapper>();
            }
        }

        private sealed class Notifications : INotificationManagerWrapper
        {
            public void ClearNotifications()
            {
            }

            public void ListenForActivation()
            {
            }

            public void ShowNotification(string title, string message)
            {
            }

            public void ShowNotification(string title, string message, Action clickHandler)
            {
            }

            public void Uninstall()
            {
            }

            public bool WasCurrentProcessToastActivated() => false;
        }
    }
}
