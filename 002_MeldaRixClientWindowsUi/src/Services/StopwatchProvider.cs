/*
 * Adapts System.Diagnostics.Stopwatch to IStopwatch by passing every member through to one private
 * instance. That instance starts stopped with zero elapsed time, and Restart zeroes the time and
 * starts it in one call.
 */
using System.Diagnostics;
using MeldaRix.Api.Client.Logging;

namespace MeldaRix.Client.Windows.Ui.Services
{
	public class StopwatchProvider : IStopwatch
	{
		private readonly Stopwatch interalStopwatch;

		public StopwatchProvider()
		{
			interalStopwatch = new Stopwatch();
		}

		public void Start()
		{
			interalStopwatch.Start();
		}

		public void Stop()
		{
			interalStopwatch.Stop();
		}

		public void Reset()
		{
			interalStopwatch.Reset();
		}

		public void Restart()
		{
			interalStopwatch.Restart();
		}

		public long ElapsedMilliseconds => interalStopwatch.ElapsedMilliseconds;

		public bool IsRunning => interalStopwatch.IsRunning;

		public System.TimeSpan Elapsed => interalStopwatch.Elapsed;
	}
}
