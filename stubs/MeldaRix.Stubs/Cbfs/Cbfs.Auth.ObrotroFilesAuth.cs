// Stand-in for the product's sync engine and drive (MeldaRix.Client.Windows.Cbfs.Auth.ObrotroFilesAuth), which is not in this repo.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MeldaRix.Client.Windows.Cbfs.Auth.ObrotroFilesAuth
{
    public interface ILoginService
    {
    }

    public class MeldaRixCredentials
    {
    }

    public interface IMeldaRixCredentialsProvider
    {
    }

    public interface ICredentialsForSFClients
    {
    }

    public class CreateSessionFinishedEventArgs
    {
    }
}
