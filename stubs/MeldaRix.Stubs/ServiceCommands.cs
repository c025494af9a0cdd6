// Stand-in for the product's shared Windows models (MeldaRix.Client.Windows.Models), which are not in this repo:
// the commands that the desktop client sends to the service over its local pipe.
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace MeldaRix.Client.Windows.Models.Types.ServiceCommands
{
    public enum CommandType
    {
        UninstallSync,
        InstallUpgrade,
        CopyLogFiles
    }

    public enum CommandResult
    {
        Success,
        Error
    }

    public class CommandRequest
    {
        public CommandType CommandType { get; set; }
    }

    public class UninstallSyncRequest : CommandRequest
    {
        public UninstallSyncRequest()
        {
            CommandType = CommandType.UninstallSync;
        }
    }

    public class InstallUpgradeRequest : CommandRequest
    {
        public InstallUpgradeRequest()
        {
            CommandType = CommandType.InstallUpgrade;
        }

        [JsonConverter(typeof(VersionConverter))]
        public Version CanaryVersion { get; set; }
    }

    public class CopyLogFilesRequest : CommandRequest
    {
        public CopyLogFilesRequest()
        {
            CommandType = CommandType.CopyLogFiles;
        }
    }

    public class CommandResponse
    {
        public CommandResponse()
        {
            Result = CommandResult.Success;
        }

        public CommandResponse(Exception exception)
        {
            Result = CommandResult.Error;
            ErrorMessage = exception?.Message;
            Exception = exception;
        }

        public CommandResult Result { get; set; }

        public string ErrorMessage { get; set; }

        public Exception Exception { get; set; }

        /// <summary>
        /// Free text for the caller, e.g. the exit codes of an uninstall.
        /// </summary>
        public string Message { get; set; }
    }

    /// <summary>
    /// The pipe format both ends share: one JSON line for the request; the service answers with any number of
    /// progress lines and then one line that starts with <see cref="ResponsePrefix"/> followed by the JSON response.
    /// </summary>
    public static class ServicePipe
    {
        public const string Name = "MeldaRixService";

        public const string ResponsePrefix = "RESPONSE ";

        public static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.Auto,
            SerializationBinder = new CommandTypesBinder(),
            Formatting = Formatting.None
        };

        /// <summary>
        /// Lets only the command types of this namespace and exceptions be named in the JSON.
        /// </summary>
        private class CommandTypesBinder : DefaultSerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                var type = base.BindToType(assemblyName, typeName);
                if (type.Namespace == typeof(ServicePipe).Namespace || typeof(Exception).IsAssignableFrom(type))
                {
                    return type;
                }

                throw new JsonSerializationException($"Type {typeName} is not allowed on the service pipe");
            }
        }
    }
}
