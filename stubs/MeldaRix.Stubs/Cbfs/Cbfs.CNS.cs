// Stand-in for the product's sync engine and drive (MeldaRix.Client.Windows.Cbfs.CNS), which is not in this repo.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MeldaRix.Client.Windows.Cbfs.CNS
{
    /// <summary>Receives the change notifications of the server while started.</summary>
    public interface ICnsEventReceiver
    {
        bool IsStarted { get; }

        void Start();

        void Stop();
    }

    /// <summary>Keeps whether notifications are being received.</summary>
    public class CnsEventReceiver : ICnsEventReceiver
    {
        public bool IsStarted { get; private set; }

        public void Start() => IsStarted = true;

        public void Stop() => IsStarted = false;
    }
}
