/*
 * Starts a command line as the user signed in to a given Windows session. It takes that session's
 * user token, makes a primary copy of it and creates the process on the user's interactive
 * desktop. Each failed step throws a Win32Exception with the last error. Both tokens are closed on
 * every path, and the new process's handles are closed at once without waiting for it.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Serilog;

namespace ObdaVik.Services
{
    /// <summary>
    /// Starts a process as the user signed in to a session, with that user's token.
    /// </summary>
    public class ProcessService : IProcessService
    {
        private const string LogPrefix = "[ProcessService]";
        /// <summary>
        /// These constants hold the values of the Win32 constants with the matching names.
        /// </summary>
        private const uint MaximumAllowed = 0x02000000;
        private const int SecurityImpersonation = 2;
        private const int TokenPrimary = 1;
        private const uint CreateUnicodeEnvironment = 0x00000400;
        private readonly ILogger logger;

        public ProcessService(ILogger logger)
        {
            this.logger = logger;
        }

        public void CreateProcessInSession(uint sessionId, string commandLine)
        {
            // This call needs the service's LocalSystem rights, and it fails when no user is
            // signed in to the session.
            if (!WTSQueryUserToken(sessionId, out var userToken))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), $"WTSQueryUserToken failed for session {sessionId}");
            }

            // Starts at zero, so the finally block can run even when duplication fails before a
            // token is set.
            var primaryToken = IntPtr.Zero;
            try
            {
                // Makes a primary-token copy, the kind of token CreateProcessAsUser takes.
                if (!DuplicateTokenEx(userToken, MaximumAllowed, IntPtr.Zero, SecurityImpersonation, TokenPrimary, out primaryToken))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "DuplicateTokenEx failed");
                }

                // cb must hold the structure's size. winsta0\default is the interactive desktop,
                // so the process shows on the user's screen.
                var startupInfo = new StartupInfo { cb = Marshal.SizeOf<StartupInfo>(), lpDesktop = @"winsta0\default" };
                // With a null application name, the program is taken from the start of the command
                // line.
                if (!CreateProcessAsUser(primaryToken, null, commandLine, IntPtr.Zero, IntPtr.Zero, false, CreateUnicodeEnvironment, IntPtr.Zero, null, ref startupInfo, out var processInfo))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "CreateProcessAsUser failed");
                }

                logger.Information($"{LogPrefix} Started process {processInfo.dwProcessId} in session {sessionId}");
                // The process is not waited on and its exit code is not read, so its handles are
                // released right away.
                CloseHandle(processInfo.hThread);
                CloseHandle(processInfo.hProcess);
            }
            finally
            {
                CloseHandle(primaryToken);
                CloseHandle(userToken);
            }
        }

        /// <summary>
        /// The field order follows the Win32 STARTUPINFO layout. CharSet.Auto matches the
        /// CreateProcessAsUser import, so both marshal strings with the same width.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct StartupInfo
        {
            public int cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
            public short wShowWindow, cbReserved2;
            public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct ProcessInformation
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public int dwProcessId;
            public int dwThreadId;
        }

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr phToken);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool DuplicateTokenEx(IntPtr hExistingToken, uint dwDesiredAccess, IntPtr lpTokenAttributes, int impersonationLevel, int tokenType, out IntPtr phNewToken);

        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool CreateProcessAsUser(IntPtr hToken, string lpApplicationName, string lpCommandLine, IntPtr lpProcessAttributes, IntPtr lpThreadAttributes, bool bInheritHandles, uint dwCreationFlags, IntPtr lpEnvironment, string lpCurrentDirectory, ref StartupInfo lpStartupInfo, out ProcessInformation lpProcessInformation);

        [DllImport("kernel32", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);
    }
}
