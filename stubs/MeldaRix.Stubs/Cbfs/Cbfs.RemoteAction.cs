// Stand-in for the product's sync engine and drive (MeldaRix.Client.Windows.Cbfs.RemoteAction), which is not in this repo.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MeldaRix.Client.Windows.Cbfs.RemoteAction
{
    public interface IRemoteAction
    {
    }

    public interface IRemoteActionQueue
    {
    }

    public class FailedAction
    {
    }

    public enum FailedActionType
    {
    }

    public enum ItemType
    {
    }

    public enum QueueState
    {
    }

    public interface IFailedActionService
    {
    }

    public interface IPendingActionDatabase
    {
    }
}
