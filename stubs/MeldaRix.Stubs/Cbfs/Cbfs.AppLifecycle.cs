// Stand-in for the product's sync engine and drive (MeldaRix.Client.Windows.Cbfs.AppLifecycle), which is not in this repo.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MeldaRix.Client.Windows.Cbfs.AppLifecycle
{
    public interface IAppEventNotifier
    {
    }

    public class SessionCancelEventArgs
    {
    }

    public class ExceptionEventArgs
    {
    }

    public class ClientApp
    {
    }
}
