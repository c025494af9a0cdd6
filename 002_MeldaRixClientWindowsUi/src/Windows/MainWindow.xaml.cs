/*
 * Keeps Windows from ending a XenApp session while runnable remote actions or known-folder
 * restoration are pending. Only under XenApp does the window hook its message loop and watch the
 * action queue; folder-restore events arrive in every environment but are ignored while there is
 * no hook. Init must be called after construction to supply services and subscribe to events. When
 * work is pending, a shutdown block reason is registered and blockingEvent is reset; when both
 * flags clear, the reason is destroyed and the event set. WM_QUERYENDSESSION is refused while
 * blocked, and WM_ENDSESSION keeps the dispatcher running until the event is set.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Core;
using MeldaRix.Client.Windows.Cbfs.RemoteAction;
using Hardcodet.Wpf.TaskbarNotification;
using System.Runtime.InteropServices;
using System.Windows.Automation.Peers;
using MeldaRix.Client.Windows.Cbfs.Services.KnownFolderRedirection;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Windows.Ui.Resources;

namespace MeldaRix.Client.Windows.Ui.Windows
{
	public partial class MainWindow : Window
	{
		private const string LogTag = "[MainWindow]";

		private HwndSource handleSource;
		/// <summary>
		/// Set once a session end has been refused; after that, clearing the block closes the
		/// window and OnClosed waits on blockingEvent.
		/// </summary>
		private bool isBlockingShutdown;
		/// <summary>
		/// True while a block reason is registered with Windows.
		/// </summary>
		private bool shouldBlockShutdown;
		private bool actionsPending;
		private bool folderRedirectionPending;

		[DllImport("user32.dll", SetLastError = true)]
		public static extern bool ShutdownBlockReasonCreate(IntPtr hWnd, [MarshalAs(UnmanagedType.LPWStr)] string pwszReason);

		[DllImport("user32.dll")]
		public static extern bool ShutdownBlockReasonDestroy(IntPtr hWnd);
		
		// Window messages
		private const int WM_QUERYENDSESSION = 0x0011;
		private const int WM_ENDSESSION = 0x0016;

		private readonly WindowInteropHelper interopHelper;
		/// <summary>
		/// Signaled whenever no block is registered; it starts signaled so waits return at once.
		/// </summary>
		private readonly ManualResetEvent blockingEvent;


		public MainWindow()
		{
			InitializeComponent();

			this.Title = Globals.AppTitle;

			blockingEvent = new ManualResetEvent(initialState: true);

			if (RuntimeEnvironment.IsXenApp)
			{
				// Attached before EnsureHandle below, which creates the window handle and raises
				// SourceInitialized.
				SourceInitialized += OnSourceInitialized;
			}

			interopHelper = new WindowInteropHelper(this);
			interopHelper.EnsureHandle();
		}

		private IRemoteActionQueue actionQueue;
		private ILogger logger;
		private IKnownFolderService knownFolderService;
		private IUIDispatcherService dispatcherService;
		
		public void Init(IRemoteActionQueue actionQueue, ILogger logger, IKnownFolderService knownFolderService, IUIDispatcherService dispatcherService)
		{
			this.actionQueue = actionQueue;
			this.knownFolderService = knownFolderService;
			// Subscribed in every environment; the handler does nothing unless the XenApp hook
			// source exists.
			this.knownFolderService.RestoreFoldersStateChange += KnownFolderRestoreStateChange;
			if (RuntimeEnvironment.IsXenApp)
			{
				this.actionQueue.StateChanged += ActionQueueStateChanged;
			}

			this.dispatcherService = dispatcherService;
			this.logger = logger;
			logger.Info($"{LogTag}Initialized MainWindow");
		}

		protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
		{
			logger?.Info($"{LogTag} Received window closing event");
			e.Cancel = false;
			base.OnClosing(e);
		}

		protected override void OnClosed(EventArgs e)
		{
			logger?.Info($"{LogTag} Received window closed event");
			if (RuntimeEnvironment.IsXenApp && isBlockingShutdown)
			{
				logger?.Info($"{LogTag} OnClosed blocking");
				// Blocks the closing thread until RemoveShutdownBlockReason sets the event.
				blockingEvent.WaitOne();
				logger?.Info($"{LogTag} OnClosed after waiting");
			}
			handleSource?.RemoveHook(WindowProc_MainWindow);
			base.OnClosed(e);
		}

		private void OnSourceInitialized(object sender, EventArgs eventArgs)
		{
			this.InitHandleSource();
		}

		private void InitHandleSource()
		{
			// The hook is added only once, even if this runs again.
			if (handleSource != null)
			{
				return;
			}
			handleSource = HwndSource.FromHwnd(this.interopHelper.Handle);
			handleSource?.AddHook(WindowProc_MainWindow);
		}

		private void KnownFolderRestoreStateChange(object sender, bool foldersBeingRestored)
		{
			if (handleSource == null)
			{
				return;
			}
			logger.Info($"KnownFolderRestoreStateChange called {foldersBeingRestored}");
			// State updates and the Win32 block calls run on the UI thread.
			dispatcherService.CheckBeginInvokeOnUI(() =>
			{
				try
				{
					folderRedirectionPending = foldersBeingRestored;
					this.UpdateShutdownBlockEvent();
				}
				catch (Exception ex)
				{
					logger.Error(ex, "Exception in KnownFolderRestoreStateChange");
				}
			});
		}

		private void ActionQueueStateChanged(object sender, QueueState queueState)
		{
			if (handleSource == null)
			{
				return;
			}

			dispatcherService.CheckBeginInvokeOnUI(() =>
			{
				try
				{
					// A queue state that includes HasRunnableActions together with other flags
					// still counts as pending.
					actionsPending = (queueState & QueueState.HasRunnableActions) != 0;
					this.UpdateShutdownBlockEvent();
				}
				catch (Exception ex)
				{
					logger.Error(ex, "Exception in PendingActionsCountChanged");
				}
			});
		}

		private void UpdateShutdownBlockEvent()
		{
			// A reason is added only when going from unblocked to pending; if creation fails,
			// shouldBlockShutdown stays false and the next state change tries again.
			if (!shouldBlockShutdown && (actionsPending || folderRedirectionPending))
			{
				shouldBlockShutdown = AddShutdownBlockReason();
				return;
			}

			if (shouldBlockShutdown && !actionsPending && !folderRedirectionPending)
			{
				RemoveShutdownBlockReason();
			}
		}

		private bool AddShutdownBlockReason()
		{
			// When both kinds of work are pending, the upload message is shown.
			var reasonMessage = actionsPending
				? AppResources.ShutdownBlockReason_PendingUploads
				: AppResources.ShutdownBlockReason_RevertRedirection;

			bool r = ShutdownBlockReasonCreate(handleSource.Handle, reasonMessage);
			if (r)
			{
				logger.Info($"{LogTag} Created a blocking reason for '{reasonMessage}'");
				blockingEvent.Reset();
				return r;
			}

			logger.Error($"{LogTag} Unable to create blocking reason for '{reasonMessage}': {Marshal.GetLastWin32Error()}");
			return r;
		}

		private void RemoveShutdownBlockReason()
		{
			bool r = ShutdownBlockReasonDestroy(handleSource.Handle);
			if (r)
			{
				logger.Info($"{LogTag} Blocking reason destroyed");
				shouldBlockShutdown = false;
				blockingEvent.Set();
				// If Windows was already refused, closing now lets the session end, since OnClosed
				// finds the event set.
				if (isBlockingShutdown)
				{
					Close();
				}
				return;
			}

			logger.Error($"{LogTag} Blocking reason not destroyed: {Marshal.GetLastWin32Error()}");
		}

		private IntPtr WindowProc_MainWindow(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
		{
			try
			{
				if (msg == WM_QUERYENDSESSION)
				{
					logger?.Info($"{LogTag}Preparing to end session.");
					if (this.shouldBlockShutdown)
					{
						isBlockingShutdown = true;
						logger?.Info($"{LogTag}Session needs to block until pending actions are completed.");
					}
					handled = true;
					// Returning zero to WM_QUERYENDSESSION refuses the session end, and one allows
					// it; isBlockingShutdown is never set back to false.
					return isBlockingShutdown ? IntPtr.Zero : new IntPtr(1);
				}
				if (msg == WM_ENDSESSION)
				{
					logger?.Info($"{LogTag}Ending session before waiting");
					// Keeps the UI thread processing dispatched work until the pending work clears.
					// The event is set from RemoveShutdownBlockReason.
					var frame = new DispatcherFrame();
					// The one-shot thread-pool wait stops the nested frame once blockingEvent is
					// set; if nothing is blocking, the event is already set and the frame ends
					// almost at once.
					var registration = ThreadPool.RegisterWaitForSingleObject(blockingEvent, (state, timedOut) => frame.Continue = false, null, Timeout.Infinite, true);
					Dispatcher.PushFrame(frame);
					registration.Unregister(null);
					logger?.Info($"{LogTag}Ending session after waiting");
					handled = true;
				}
			}
			catch (Exception ex)
			{
				logger?.Error(ex, $"{LogTag}Error during processing message");
				// On an exception, the message goes on to default handling.
				handled = false;
			}
			return IntPtr.Zero;
		}
	}
}
