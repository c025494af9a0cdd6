// Stand-in for the product's sync engine and drive (MeldaRix.Client.Windows.Cbfs.Messages), which is not in this repo.
using System;

namespace MeldaRix.Client.Windows.Cbfs.Messages
{
    public enum DriveMountFailureReason
    {
        Unknown,
        Forced,
        AccessDenied,
        DriveLetterInUse,
    }

    public enum ConnectorAuthResult
    {
        Skipped,
        Success,
        Failed,
    }

    /// <summary>The drive is mounted.</summary>
    public class DriveMountedMessage
    {
    }

    /// <summary>The drive could not be mounted.</summary>
    public class DriveMountFailureMessage
    {
        public DriveMountFailureMessage(DriveMountFailureReason failureReason, string mountPoint)
        {
            FailureReason = failureReason;
            MountPoint = mountPoint;
        }

        public DriveMountFailureReason FailureReason { get; }

        public string MountPoint { get; }
    }

    /// <summary>A change on the drive could not be sent to the server.</summary>
    public abstract class OperationFailedNotificationMessage
    {
        protected OperationFailedNotificationMessage(string itemName, string? reason)
        {
            ItemName = itemName;
            Reason = reason;
        }

        public string ItemName { get; }

        public string? Reason { get; }

        /// <summary>Whether the local copy was moved to the recovery folder.</summary>
        public bool MovedToRecoveryFolder { get; set; }
    }

    public class MoveFailedNotificationMessage : OperationFailedNotificationMessage
    {
        public MoveFailedNotificationMessage(string itemName, string? reason = null)
            : base(itemName, reason)
        {
        }
    }

    public class RenameFailedNotificationMessage : OperationFailedNotificationMessage
    {
        public RenameFailedNotificationMessage(string itemName, string? reason = null)
            : base(itemName, reason)
        {
        }
    }

    public class DeleteFailedNotificationMessage : OperationFailedNotificationMessage
    {
        public DeleteFailedNotificationMessage(string itemName, string? reason = null)
            : base(itemName, reason)
        {
        }
    }

    /// <summary>Space on disk was freed (cache cleared or databases compacted).</summary>
    public class SpaceFreedNotificationMessage
    {
        public long BytesFreed { get; set; }
    }

    /// <summary>The connector sign-in window closed with this result.</summary>
    public class ConnectorAuthCompleteMessage
    {
        public ConnectorAuthCompleteMessage(ConnectorAuthResult result)
        {
            Result = result;
        }

        public ConnectorAuthResult Result { get; }
    }

    /// <summary>A connector folder asks the user to sign in.</summary>
    public class ConnectorAuthMessage
    {
        public ConnectorAuthMessage(ConnectorAuth.ConnectorAuthParams connectorAuthParams, bool forceAuth)
        {
            ConnectorAuthParams = connectorAuthParams;
            ForceAuth = forceAuth;
        }

        public ConnectorAuth.ConnectorAuthParams ConnectorAuthParams { get; }

        public bool ForceAuth { get; }
    }
}
