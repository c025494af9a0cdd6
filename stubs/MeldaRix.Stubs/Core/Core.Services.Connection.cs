// Stand-in for the product's shared client core library (MeldaRix.Client.Core.Services.Connection), which is not in this repo.
#nullable enable
using System;

namespace MeldaRix.Client.Core.Services.Connection
{
    /// <summary>What the current connection allows.</summary>
    [Flags]
    public enum ConnectionCapability
    {
        None = 0,
        ExecuteReadRequests = 1,
        ExecuteModifyRequests = 2,
        FileDownloadRequests = 4,
        FileUploadRequests = 8,
        All = ExecuteReadRequests | ExecuteModifyRequests | FileDownloadRequests | FileUploadRequests
    }

    /// <summary>Kinds of network link.</summary>
    [Flags]
    public enum ConnectionType
    {
        None = 0,
        Lan = 1,
        Wifi = 2,
        Cellular = 4
    }

    /// <summary>Raised when the connection state changes.</summary>
    public class ConnectionChangedEventArgs : EventArgs
    {
        public bool IsConnected { get; set; }

        public ConnectionCapability ConnectionCapabilities { get; set; }
    }

    /// <summary>The capabilities that apply online and offline.</summary>
    public interface IDefaultConnectionCapabilities
    {
        ConnectionCapability Online { get; }

        ConnectionCapability Offline { get; }
    }

    /// <summary>Plain capability set: everything online, nothing offline.</summary>
    public class DefaultConnectionCapabilities : IDefaultConnectionCapabilities
    {
        public ConnectionCapability Online { get; set; } = ConnectionCapability.All;

        public ConnectionCapability Offline { get; set; } = ConnectionCapability.None;
    }

    /// <summary>Watches the network and reports the connection state.</summary>
    public interface IConnectionService
    {
        event EventHandler<ConnectionChangedEventArgs> ConnectionChanged;

        ConnectionCapability ConnectionCapabilities { get; set; }

        bool SimulateOfflineMode { get; set; }

        void Start();

        bool ConnectionCapabilityAvailable(ConnectionCapability connectionCapability);

        void EvaluateConnectionState();

        bool IsConnected();

        bool IsConnectionTypeAvailable(ConnectionType type);

        bool UserAllowsForConnectionCapability(ConnectionCapability requiredCapability, object user);

        void Reset();
    }

    /// <summary>Whether the signed-in user's account can be reached.</summary>
    public interface IUserConnectionService
    {
        bool IsUserConnected { get; }

        void Initialize();
    }
}
