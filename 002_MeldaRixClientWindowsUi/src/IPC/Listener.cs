using System;
using System.Collections.Generic;
using System.Security.Principal;
using System.Text;
using System.Threading;

using MeldaRix.Client.Windows.Ui.ContextMenu;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Windows.Ui.Interop;
using MeldaRix.Client.Windows.Ui.Exceptions;
using MeldaRix.Client.Windows.Ui.Enums;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Core.Services.Connection;
using MeldaRix.Client.Windows.Cbfs.Conflict;

namespace MeldaRix.Client.Windows.Ui.IPC
{
	/// <summary>
	/// listens for connections from the CBFS 6 windows service
	/// and hands every accepted connection to its own client worker thread
	/// </summary>
	internal class Listener : IDisposable
	{
		/// <summary>
		/// Listener coordinates three threads: the caller of Start and Dispose, the accept loop in
		/// ThreadMain, and one worker thread per accepted connection.
		/// </summary>
		private static readonly string LogTag = "[Listener]";
		private volatile bool stopListeners;     //Signal flag to ask thread to stop
		private volatile bool isListenerRunning; //Thread state indicator
		private int listenerHandle;
		private Thread listener;
		private readonly object clientThreadsLock = new object();
		private AutoResetEvent listeningEvent;
		private AutoResetEvent listenFailedEvent;
		private readonly IContextMenuActionHandler contextMenuActionHandler;
		private Dictionary<int, Thread> clientThreads;
		private readonly ILogger logger;
		private readonly IReportingService reportingService;
		private readonly IConnectionService connectionService;
		private readonly Lazy<IAutoConflictResolutionService> autoConflictResolutionLazy;
		private readonly Lazy<IContextMenuActionService> actionServiceLazy;
		private bool disposed = false;

		/// <summary>
		/// Initializes a new instance of the <see cref="Listener" /> class
		/// Listener listens for connections from the CBFS 6 Windows service
		/// </summary>
		/// <exception cref="IpcException">Unable to initialize IPC</exception>
		public Listener(ILogger logger, IReportingService reportingService, IContextMenuActionHandler contextMenuActionHandler, IConnectionService connectionService, Lazy<IAutoConflictResolutionService> autoConflictResolutionLazy, Lazy<IContextMenuActionService> actionServiceLazy)
		{
			// The native IPC library is initialized once per instance here and uninitialized in
			// Dispose, so every successful construction must be paired with Dispose.
			SfResult res = WindowsIpc.WinIpcInitialize();
			if (res != 0) //Failed: throw exception
			{
				throw new IpcException(res, "Unable to initialize IPC");
			}

			//Create AutoReset Events
			listeningEvent = new AutoResetEvent(false);
			listenFailedEvent = new AutoResetEvent(false);

			// Maps each connection handle to its worker thread. It is always read or changed under
			// clientThreadsLock, because the accept loop adds entries while RemoveClientWorker and
			// Dispose run on other threads.
			clientThreads = new Dictionary<int, Thread>();
			this.logger = logger;
			this.reportingService = reportingService;
			this.contextMenuActionHandler = contextMenuActionHandler;
			this.connectionService = connectionService;
			this.autoConflictResolutionLazy = autoConflictResolutionLazy;
			this.actionServiceLazy = actionServiceLazy;
		}

		/// <summary>
		/// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Releases unmanaged and - optionally - managed resources.
		/// </summary>
		/// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
		protected virtual void Dispose(bool disposing)
		{
			if (!disposed)
			{
				SfResult res;
				if (isListenerRunning)
				{
					// Request thread exit:
					stopListeners = true;

					// Kill listeners - causes failure in WinIpcListen with User cancelled error:
					res = WindowsIpc.WinIpcDestroy(listenerHandle);
					if (res != 0)
					{
						logger.Trace(LogTag + " Dispose: Failed to destroy listener MeldaRix.Client.Windows.Ipc.dll. Result = " + res);
					}

					// take a snapshot of the clientThreads handles, and kill any that are open
					// killing the ClientListeners will cause the ClientListen method to fail
					// within the WinIpcReceive call and with an user cancelled error. this will
					// force the ClientListen method to exit its listening loop and the Thread
					// will end with the method termination:
					Dictionary<int, Thread> clientThreadsCopy = null;
					// The copy is made under the lock and the joins run outside it.
					// RemoveClientWorker calls from other threads then neither change the
					// collection being enumerated nor wait on the lock for a whole Join.
					lock (clientThreadsLock)
					{
						clientThreadsCopy = new Dictionary<int, Thread>(clientThreads);
					}

					foreach (int handle in clientThreadsCopy.Keys)
					{
						// Kill listeners - causes failure in WinIpcListen with User cancelled error:
						WindowsIpc.WinIpcDestroy(handle);

						// wait up to 2 seconds for the thread to close gracefully, ELSE, keep moving on
						// with the rest of the NotifyIcon / application shutdown
						clientThreadsCopy[handle].Join(2000);
					}

					// wait up to 2 seconds for the thread to close gracefully, ELSE, keep moving on
					// with the rest of the NotifyIcon / application shutdown
					listener.Join(2000);

					// remove all Dictionary Key\Value pairs
					lock (clientThreadsLock)
					{
						clientThreads.Clear();
					}
				}

				// This runs even when no listener was started, because the constructor always
				// initializes the library.
				res = WindowsIpc.WinIpcUninitialize();
				if (res != 0)
				{
					logger.Trace(LogTag + " Dispose: Failed to uninitialize MeldaRix.Client.Windows.Ipc.dll. Result = " + res);
				}

				disposed = true;
			}
		}

		/// <summary>
		/// Finalizes an instance of the <see cref="Listener" /> class.
		/// </summary>
		~Listener()
		{
			Dispose(false);
		}

		/// <summary>
		/// Creates and binds the IPC endpoint and starts the listener thread
		/// </summary>
		/// <returns>the result of the start-up</returns>
		public SfResult Start()
		{
			string logPrefix = LogTag + " Start:";
			SfResult res = WindowsIpc.WinIpcCreate(out listenerHandle);
			if (res != 0)
			{
				logger.Error(logPrefix + " Failed to create MeldaRix.Client.Windows.Ipc.dll. Result = " + res);
				return res;
			}

			UTF8Encoding encoding = new UTF8Encoding();
			// The name and the SDDL are passed as explicitly null-terminated UTF-8 byte arrays for
			// the native side.
			res = WindowsIpc.WinIpcBind(listenerHandle, encoding.GetBytes("SFWindowsIPC\0"), 1, encoding.GetBytes(GetEngineIpcDacl()));
			if (res != 0)
			{
				logger.Error(logPrefix + " Failed to bind MeldaRix.Client.Windows.Ipc.dll. Result = " + res);
				return res;
			}

			// The thread is started only after create and bind succeed, so ThreadMain always works
			// on a bound handle.
			listener = new Thread(new ThreadStart(ThreadMain));
			listener.Start();

			// wait up to 2 seconds for the listener thread to report that it is listening
			int signaled = WaitHandle.WaitAny(new WaitHandle[] { listeningEvent, listenFailedEvent }, 2000, false);
			if (signaled == WaitHandle.WaitTimeout || signaled == 1)
			{
				logger.Error(logPrefix + " Listener thread failed to start.");
				return SfResult.SfError_BadArgument;
			}

			return res;
		}

		/// <summary>
		/// Removes the thread of a client connection that has ended
		/// </summary>
		/// <param name="connectionHandle">the handle of the client connection</param>
		public void RemoveClientWorker(int connectionHandle)
		{
			// Called when a connection has ended. A handle that is already gone is ignored,
			// because Dictionary.Remove returns false instead of throwing.
			lock (clientThreadsLock)
			{
				clientThreads.Remove(connectionHandle);
			}
		}

		private void ThreadMain()
		{
			string logPrefix = LogTag + " ThreadMain:";
			isListenerRunning = true;
			stopListeners = false;

			while (!stopListeners)
			{
				SfResult res = WindowsIpc.WinIpcListen(listenerHandle);
				if (res != 0)
				{
					logger.Error(logPrefix + " Failed to listen libSfIpc.dll. Result = " + res);
					listenFailedEvent.Set();
					break;
				}

				logger.Trace(logPrefix + " Server started listening.");
				listeningEvent.Set();
				isListenerRunning = true;

				logger.Trace(logPrefix + " Waiting for client...");
				int connectionHandle = 0;
				res = WindowsIpc.WinIpcAccept(listenerHandle, out connectionHandle);
				if (res != 0)
				{
					logger.Error(logPrefix + " Failed to accept libSfIpc.dll. Result = " + res);
				}

				// Cancelled or not-found results end the loop, because Dispose destroys the
				// listener handle to produce exactly these results.
				if (res == SfResult.SfError_IpcCancelled || res == SfResult.SfError_IpcNotFound)
				{
					break;
				}

				if (res == 0)
				{
					logger.Trace(logPrefix + " Client connected.");
					ClientWorker worker = new ClientWorker(connectionHandle, this, logger, reportingService, contextMenuActionHandler, connectionService, autoConflictResolutionLazy, actionServiceLazy);
					Thread clientThread = new Thread(new ThreadStart(worker.ThreadMain));
					lock (clientThreadsLock)
					{
						// Connection handles must be unique among live workers, because
						// Dictionary.Add throws on a duplicate key. The thread starts after it is added,
						// and under the lock, so Dispose never joins a thread that has not started.
						clientThreads.Add(connectionHandle, clientThread);
						clientThread.Start();
					}
				}
				else
				{
					// Other accept failures wait 500 ms before retrying, so a repeating error does
					// not spin the thread.
					Thread.Sleep(500);
				}
			}
		}

		/// <summary>
		/// The SID of the user the client runs as. Mono has no Windows SIDs (WindowsIdentity.User is
		/// not implemented there): the DACL then names the owner (OW); the IPC stand-in under Mono
		/// reads no DACL and keeps its socket to its user.
		/// </summary>
		private static string CurrentUserSid()
		{
			using (WindowsIdentity wi = WindowsIdentity.GetCurrent())
			{
				try
				{
					return wi.User.ToString();
				}
				catch (NotImplementedException)
				{
					return "OW";
				}
			}
		}

		/// <summary>
		/// Builds the IPC DACL (SDDL) that grants access to interactive users
		/// and to the current user
		/// </summary>
		/// <returns>the Service's ACL</returns>
		private string GetServiceIpcDacl()
		{
			string retVal = string.Empty;
			string myUserSid = string.Empty;


			myUserSid = CurrentUserSid();

			// "D:P" starts a protected DACL, so entries inherited from a parent do not apply.
			retVal = "D:P";
			retVal += "(A;;0x0012019B;;;IU)";
			retVal += "(A;;FRFW;;;" + myUserSid + ")";

			// The mandatory-label SACL entry is only added on version 6 and later, where integrity
			// levels exist.
			if (Environment.OSVersion.Version.Major >= 6)
			{
				retVal += "S:(ML;;NW;;;LW)";
			}

			retVal += "\0";

			logger.Trace(LogTag + " GetServiceIpcDacl: IPC DACL (SDDL): " + retVal);

			return retVal;
		}

		/// <summary>
		/// Gets the engine ipc dacl.
		/// </summary>
		/// <returns>the Engine's ACL</returns>
		private string GetEngineIpcDacl()
		{
			string retVal = string.Empty;
			string myUserSid = string.Empty;

			myUserSid = CurrentUserSid();

			retVal = "D:P";
			// Unlike the service variant, this DACL names SY instead of IU, so the IPC endpoint is
			// opened to the local system account and the current user.
			retVal += "(A;;0x0012019B;;;SY)";
			retVal += "(A;;FRFW;;;" + myUserSid + ")";

			if (Environment.OSVersion.Version.Major >= 6)
			{
				retVal += "S:(ML;;NW;;;LW)";
			}

			retVal += "\0";

			logger.Trace(LogTag + " GetEngineIpcDacl: IPC DACL (SDDL): " + retVal);

			return retVal;
		}
	}
}
