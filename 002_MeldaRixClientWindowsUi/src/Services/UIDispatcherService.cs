/*
 * Runs actions on one captured WPF dispatcher thread, inline when the caller is already on it and
 * queued otherwise. InitializeUiThread must run on the UI thread first, because every other entry
 * point throws until a dispatcher is stored. RunAsync turns the queued operation's completion into
 * true and its abortion into false.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Threading;
using MeldaRix.Client.Core.Services;

namespace MeldaRix.Client.Windows.Ui.Services
{
	public class UIDispatcherService : IUIDispatcherService
	{
		private Dispatcher dispatcher;

		public void InitializeUiThread()
		{
			// The first captured dispatcher is kept while its thread lives; once that thread has
			// ended, the calling thread's dispatcher replaces it.
			if (dispatcher != null && dispatcher.Thread.IsAlive)
			{
				return;
			}

			dispatcher = Dispatcher.CurrentDispatcher;
		}

		public void CheckBeginInvokeOnUI(Action action)
		{
			CheckIfInitialized();

			if (dispatcher.CheckAccess()) // CheckAccess returns true if you're on the dispatcher thread
			{
				action();
				return;
			}

			// The action is queued without waiting, so it runs later and its exceptions do not
			// reach this caller.
			dispatcher.BeginInvoke(action); // Otherwise invoke
		}

		public void CheckBeginInvokeOnUI(Action action, UiDispatcherPriority priority)
		{
			CheckIfInitialized();

			if (dispatcher.CheckAccess()) // CheckAccess returns true if you're on the dispatcher thread
			{
				action();
				return;
			}

			dispatcher.BeginInvoke(action, ToDispatcherPriority(priority)); // Otherwise invoke
		}

		public Task<bool> RunAsync(Action action)
		{
			if (action == null)
			{
				// A null action yields false even before initialization is checked.
				return Task.FromResult(false);
			}

			CheckIfInitialized();

			if(dispatcher.CheckAccess())
			{
				action(); // We are on the dispatcher already
				return Task.FromResult(true);
			}

			var invokeOperation = dispatcher.BeginInvoke(action); // BeginInvoke returns immediatelly
			
			// Come back to the async context
			var waiter = new TaskCompletionSource<bool>();
			// Because TrySetResult is used, whichever of a handler or the status check below runs
			// second has no effect.
			invokeOperation.Aborted += (s, e) => waiter.TrySetResult(false);
			invokeOperation.Completed += (s, e) => waiter.TrySetResult(true);

			// The operation may have finished before the handlers were attached
			if (invokeOperation.Status == DispatcherOperationStatus.Completed)
			{
				waiter.TrySetResult(true);
			}
			else if (invokeOperation.Status == DispatcherOperationStatus.Aborted)
			{
				waiter.TrySetResult(false);
			}

			return waiter.Task;
		}

		public bool IsInitialized()
		{
			return dispatcher != null;
		}

		private void CheckIfInitialized()
		{
			if (!IsInitialized())
			{
				throw new InvalidOperationException("Dispatcher not initialized");
			}
		}

		private DispatcherPriority ToDispatcherPriority(UiDispatcherPriority priority)
		{
			switch (priority)
			{
				case UiDispatcherPriority.Low:
					// Low maps to Background and High to Send, and any other value becomes Normal.
					return DispatcherPriority.Background;

				case UiDispatcherPriority.High:
					return DispatcherPriority.Send;

				default:
					return DispatcherPriority.Normal;
			}
		}
	}
}
