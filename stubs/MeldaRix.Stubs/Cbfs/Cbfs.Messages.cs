// Stand-in for the product's sync engine and drive (MeldaRix.Client.Windows.Cbfs.Messages), which is not in this repo.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MeldaRix.Client.Windows.Cbfs.Messages
{
    public class DriveMountedMessage
    {
    }

    public class DriveMountFailureMessage
    {
    }

    public enum DriveMountFailure
    {
    }

    public class MoveFailedNotificationMessage
    {
    }

    public class RenameFailedNotificationMessage
    {
    }

    public class DeleteFailedNotificationMessage
    {
    }

    public class SpaceFreedNotificationMessage
    {
    }

    public class LogoutMessage
    {
    }

    public class CredentialStatusMessage
    {
    }

    public class ConnectorAuthMessage
    {
    }

    public enum ConnectorAuthResult
    {
    }
}
