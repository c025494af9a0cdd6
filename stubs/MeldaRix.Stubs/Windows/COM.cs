// Stand-in for the product's COM server for Office integration (MeldaRix.Client.Windows.COM), which is not in this repo.
using System;

namespace MeldaRix.Client.Windows.COM
{
    /// <summary>
    /// The out-of-process COM server that other applications call into.
    /// </summary>
    public interface ICOMServer
    {
        void Start();

        void Stop();
    }

    /// <summary>
    /// Keeps the server's running state; starting twice or stopping a stopped server does nothing.
    /// </summary>
    public class COMServer : ICOMServer
    {
        private readonly object sync = new object();

        public bool IsRunning { get; private set; }

        public event EventHandler RunningChanged;

        public void Start()
        {
            this.SetRunning(true);
        }

        public void Stop()
        {
            this.SetRunning(false);
        }

        private void SetRunning(bool running)
        {
            lock (this.sync)
            {
                if (this.IsRunning == running)
                {
                    return;
                }

                this.IsRunning = running;
            }

            this.RunningChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
