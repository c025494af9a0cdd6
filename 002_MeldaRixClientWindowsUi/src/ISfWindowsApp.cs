/*
 * Login, logout, remount, auth-failure handling, restart and exit are all awaitable, and three
 * events report login finishing, logout finishing and a drive mount starting.
 */
using System;
using System.Threading.Tasks;
using MeldaRix.Client.Windows.Cbfs.Auth.Logout;

namespace MeldaRix.Client.Windows.Ui
{
    public interface ISfWindowsApp
    {
        /// <summary>
        /// Each LoginFinished notification carries a bool argument.
        /// </summary>
        event EventHandler<bool> LoginFinished;

        event EventHandler LogoutFinished;

        event EventHandler DriveMountStarted;

        Task LoginAtAppStartup(bool silent);

        Task Login(bool silent = false);

        Task Logout(LogoutReason logoutReason);

        Task RemountFuse();

        Task HandleAuthFailure();

        /// <summary>
        /// Arguments form a params array, so callers may pass none.
        /// </summary>
        Task RestartApp(params string[] arguments);

        Task ExitApp();
    }
}
