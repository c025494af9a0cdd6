using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using MeldaRix.Client.Core.Services.Connection;
using MeldaRix.Client.Windows.Cbfs.Auth.Logout;

namespace MeldaRix.Client.Windows.Ui.Tests
{
    /// <summary>
    /// The dashboard, drive and tray screens built with the container's parts; the given parts
    /// (and an app that records its calls) stand where the container can't build one here.
    /// </summary>
    internal sealed class DriveHelper
    {
        public readonly ScreensHelper Screens = new ScreensHelper();
        public readonly RecordingApp CurrentApp = new RecordingApp();

        public SharingHelper App => Screens.App;

        public T Get<T>() => App.Get<T>();

        /// <summary>Builds T from the given parts, the recording app, the test's UI thread and the container.</summary>
        public T Build<T>(params object[] parts)
        {
            ConstructorInfo constructor = typeof(T).GetConstructors().Single();
            return (T)constructor.Invoke(constructor.GetParameters().Select(p =>
                parts.FirstOrDefault(p.ParameterType.IsInstanceOfType)
                ?? (p.ParameterType == typeof(ISfWindowsApp) ? CurrentApp
                : p.ParameterType == typeof(Client.Core.Services.IUIDispatcherService) ? Screens.Ui
                : App.Ioc.GetService(p.ParameterType))).ToArray());
        }

        /// <summary>Simulates the offline mode, as the code does, or ends it: the connection check then finds the server again.</summary>
        public void Online(bool online)
        {
            Get<IConnectionService>().SimulateOfflineMode = !online;
        }

        /// <summary>Takes the handlers of the given subscriber off the source's events (the container's parts outlive a test).</summary>
        public static void Detach(object source, object subscriber)
        {
            for (var type = source.GetType(); type != null; type = type.BaseType)
            {
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).Where(f => typeof(Delegate).IsAssignableFrom(f.FieldType)))
                {
                    var handlers = (Delegate)field.GetValue(source);
                    field.SetValue(source, handlers?.GetInvocationList().Where(h => h.Target != subscriber).Aggregate((Delegate)null, Delegate.Combine));
                }
            }
        }

        internal sealed class RecordingApp : ISfWindowsApp
        {
            public int Logins;
            public int Exits;
            public event EventHandler<bool> LoginFinished { add { } remove { } }
            public event EventHandler LogoutFinished { add { } remove { } }
            public event EventHandler DriveMountStarted { add { } remove { } }
            public Task LoginAtAppStartup(bool silent) => Task.CompletedTask;
            public Task Login(bool silent = false) { Logins++; return Task.CompletedTask; }
            public Task Logout(LogoutReason logoutReason) => Task.CompletedTask;
            public Task RemountFuse() => Task.CompletedTask;
            public Task HandleAuthFailure() => Task.CompletedTask;
            public Task RestartApp(params string[] arguments) => Task.CompletedTask;
            public Task ExitApp() { Exits++; return Task.CompletedTask; }
        }

        /// <summary>The conflict window manager opens WPF windows, so a plain one stands in the errors list's factory.</summary>
        internal sealed class NoWindows : Services.Conflicts.IConflictResolutionWindowManager
        {
            public void ShowResolutionWindow(Cbfs.RemoteAction.IRemoteAction remoteAction) { }
            public void ShowResolutionWindowIfNotPresent(Cbfs.RemoteAction.IRemoteAction remoteAction) { }
            public void CloseResolutionWindow(Cbfs.RemoteAction.IRemoteAction remoteAction) { }
        }
    }
}
