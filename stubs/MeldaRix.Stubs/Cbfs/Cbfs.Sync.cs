// Stand-in for the product's sync engine and drive (MeldaRix.Client.Windows.Cbfs.Sync), which is not in this repo.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MeldaRix.Client.Windows.Cbfs.Sync
{
    public interface IForcedOfflineSyncDecider
    {
    }

    public enum SyncReason
    {
    }

    public interface ISyncService
    {
    }

    public class SyncRootSet
    {
    }

    public class SyncRoot
    {
    }
}
