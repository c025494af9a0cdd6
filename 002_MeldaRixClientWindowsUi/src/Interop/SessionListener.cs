using System.Runtime.InteropServices;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Windows.Cbfs.Interop;
using MeldaRix.Client.Windows.Ui.Enums;

namespace MeldaRix.Client.Windows.Ui.Interop
{
	/// <summary>
	/// Processes session listener events and passes them off to the registered callback handler
	/// </summary>
	internal class SessionListener
	{
		private static readonly string LogTag = "[SessionListener]";
		private readonly ILogger logger;
		private SessionEventHandler handler;
		private readonly Kernel32.HandlerRoutine handlerRoutine;

		/// <summary>
		/// Initializes a new instance of the <see cref="SessionListener" /> class
		/// </summary>
		public SessionListener(ILogger logger)
		{
			this.logger = logger;
			// The delegate is kept in a field so the garbage collector cannot collect it while its
			// native function pointer is registered. The same delegate is used both to register
			// and to remove the handler.
			handlerRoutine = new Kernel32.HandlerRoutine(ConsoleCtrlCheck);
		}

		/// <summary>
		/// Sets the <see cref="SessionEventHandler" /> to be used when a console 
		/// event is handled by windows
		/// </summary>
		/// <param name="handler"><see cref="SessionEventHandler" /></param>
		/// <returns>true if success; otherwise false</returns>
		public bool SetHandler(SessionEventHandler handler)
		{
			// A null handler unregisters the console control routine instead of registering one.
			if (handler != null)
			{
				//Assign to, so we keep alive and assume ownership
				this.handler = handler;
				return Kernel32.SetConsoleCtrlHandler(Marshal.GetFunctionPointerForDelegate(handlerRoutine), true);
			}

			this.handler = null;

			return Kernel32.SetConsoleCtrlHandler(Marshal.GetFunctionPointerForDelegate(handlerRoutine), false);
		}

		private bool ConsoleCtrlCheck(Kernel32.CtrlTypes ctrlType)
		{
			// Control types not listed here reach no handler and only fall through to the return.
			switch (ctrlType)
			{
				case Kernel32.CtrlTypes.CTRL_C_EVENT:
					logger.Trace(LogTag + " ConsoleCtrlCheck: CTRL+C received!");
					handler(SessionEvents.AppTerminate);
					break;
				case Kernel32.CtrlTypes.CTRL_BREAK_EVENT:
					logger.Trace(LogTag + " ConsoleCtrlCheck: CTRL+BREAK received!");
					handler(SessionEvents.AppTerminate);
					break;
				case Kernel32.CtrlTypes.CTRL_CLOSE_EVENT:
					logger.Trace(LogTag + " ConsoleCtrlCheck: Program being closed!");
					handler(SessionEvents.AppTerminate);
					break;
				case Kernel32.CtrlTypes.CTRL_LOGOFF_EVENT:
					logger.Trace(LogTag + " ConsoleCtrlCheck: User is logging off!");
					handler(SessionEvents.Logoff);
					break;
				case Kernel32.CtrlTypes.CTRL_SHUTDOWN_EVENT:
					logger.Trace(LogTag + " ConsoleCtrlCheck: User is shutting down!");
					handler(SessionEvents.Shutdown);
					break;
			}

			// Returning false passes the event on to the next registered handler, so the default
			// handling still runs after the callback.
			return false;
		}
	}
}
