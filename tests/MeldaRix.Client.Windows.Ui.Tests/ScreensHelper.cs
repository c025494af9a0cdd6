using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using MeldaRix.Client.Windows.Cbfs.Auth.Logout;

namespace MeldaRix.Client.Windows.Ui.Tests
{
    /// <summary>
    /// The dashboard's screens as the container builds them, with a plain app in place of the
    /// WPF application object, and a UI dispatcher running on the test's thread.
    /// </summary>
    internal sealed class ScreensHelper
    {
        public readonly SharingHelper App = new SharingHelper();
        public readonly Services.UIDispatcherService Ui = new Services.UIDispatcherService();
        public readonly TestApp CurrentApp = new TestApp();

        public ScreensHelper()
        {
            Ui.InitializeUiThread();
        }

        /// <summary>Builds T as the container does, with this thread's dispatcher and the plain app.</summary>
        public T Build<T>()
        {
            ConstructorInfo constructor = typeof(T).GetConstructors().Single();
            return (T)constructor.Invoke(constructor.GetParameters().Select(p =>
                p.ParameterType == typeof(ISfWindowsApp) ? CurrentApp
                : p.ParameterType == typeof(Client.Core.Services.IUIDispatcherService) ? Ui
                : App.Ioc.GetService(p.ParameterType)).ToArray());
        }

        internal sealed class TestApp : ISfWindowsApp
        {
            public event EventHandler<bool> LoginFinished { add { } remove { } }
            public event EventHandler LogoutFinished;
            public event EventHandler DriveMountStarted { add { } remove { } }
            public Task LoginAtAppStartup(bool silent) => Task.CompletedTask;
            public Task Login(bool silent = false) => Task.CompletedTask;
            public Task Logout(LogoutReason logoutReason) { LogoutFinished?.Invoke(this, EventArgs.Empty); return Task.CompletedTask; }
            public Task RemountFuse() => Task.CompletedTask;
            public Task HandleAuthFailure() => Task.CompletedTask;
            public Task RestartApp(params string[] arguments) => Task.CompletedTask;
            public Task ExitApp() => Task.CompletedTask;
        }
    }
}
