/*
 * Interprets one IPC request. The constructor parses the whole request into a JObject and rethrows
 * parse errors so the caller can reply with an error. Run then reads the "command" field:
 * GetAllowedActions and ResolvePath are answered here, and any other command is forwarded with its
 * local paths to the context-menu action handler. The typed helpers shown here report an absent or
 * unconvertible field by returning false rather than throwing. All Run calls, across every
 * instance, are serialized by one static lock, and each branch returns a JSON string built by
 * JsonResponseSerializer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Core.Services.Connection;
using MeldaRix.Client.Windows.Cbfs.Conflict;
using MeldaRix.Client.Windows.Models.Enums;
using MeldaRix.Client.Windows.Models.Types;
using MeldaRix.Client.Windows.Ui.ContextMenu;
using MeldaRix.Client.Windows.Ui.Enums;
using MeldaRix.Client.Windows.Ui.Services;
using Newtonsoft.Json.Linq;

namespace MeldaRix.Client.Windows.Ui.IPC
{
    partial class JsonHandler
    {
        readonly ILogger logger;
        static readonly string LogTag = "[JsonHandler]";
        /// <summary>
        /// Built once and reused as the reply for requests that have no usable command or path.
        /// </summary>
        static readonly string InvalidProtocolJson = JsonResponseSerializer.FromResult(SfResult.SfError_InvalidProtocol);

        readonly IContextMenuActionHandler contextMenuActionHandler;
        readonly IConnectionService connectionService;
        readonly Lazy<IAutoConflictResolutionService> autoConflictResolutionLazy;
        readonly Lazy<IContextMenuActionService> actionServiceLazy;

        /// <summary>
        /// The parsed request; it is set once in the constructor and is only read afterwards.
        /// </summary>
        readonly JObject jsonObject;

        // Interop constants
        const string LocalPathKey = "localPath";
        /// <summary>
        /// In the default command branch, localPaths takes precedence over localPath.
        /// </summary>
        const string LocalPathsKey = "localPaths";
        const string FileUriKey = "fileUri";

        const string SimulateOfflineModeKey = "simulateOfflineMode";
        const string SetAutoConflictResolutionTypeKey = "fileConflictResolutionType";

        /// <summary>
        /// Parsing happens in the constructor, so a JsonHandler never exists without a parsed
        /// request; a parse failure propagates out of new.
        /// </summary>
        public JsonHandler(string jsonString, ILogger logger, IContextMenuActionHandler contextMenuActionHandler, IConnectionService connectionService, Lazy<IAutoConflictResolutionService> autoConflictResolutionLazy, Lazy<IContextMenuActionService> actionServiceLazy)
        {
            this.logger = logger;
            jsonObject = ParseJson(jsonString);
            this.contextMenuActionHandler = contextMenuActionHandler;
            this.connectionService = connectionService;
            this.autoConflictResolutionLazy = autoConflictResolutionLazy;
            this.actionServiceLazy = actionServiceLazy;
        }

        /// <summary>
        /// RunLock is held for the whole command, including the blocking wait on the action
        /// handler, so a slow command delays every other connection's request.
        /// </summary>
        public string Run()
        {
            lock (RunLock)
            {
                // Get the command to run first.
                if (!TryGetString("command", out string command))
                {
                    logger.Trace(LogTag + " Run: Invalid JSON Protocol. Command key error.");
                    return InvalidProtocolJson;
                }

                logger.Trace(LogTag + " Starting IpcCommand: " + command);

                string jsonResult;
                switch (command)
                {
                    case "GetAllowedActions":
                        jsonResult = GetAllowedActions();
                        break;
                    case "ResolvePath":
                        jsonResult = ResolvePath();
                        break;
                    default:
                        // We should have a local path regardless of the command (list or single)
                        MountPointPath localPath = default;
                        // When localPaths can be read, localPath is never looked at, because ||
                        // stops at the first true.
                        if (TryGetLocalPathList(out List<MountPointPath> localPathList)
                            || TryGetLocalPath(out localPath))
                        {
                            // A non-empty list is used as is; otherwise the single localPath is
                            // wrapped, e.g. {"command":"X","localPath":"C:\\f"} runs X on a
                            // one-element list holding C:\f.
                            List<MountPointPath> localPaths = localPathList?.Any() == true ? localPathList : new List<MountPointPath> { localPath };
                            // The async handler is waited on synchronously, and its exceptions
                            // leave Run and reach the caller's catch.
                            jsonResult = contextMenuActionHandler.ExecuteCommandFromExplorer(command, localPaths).GetAwaiter().GetResult();
                        }
                        else
                        {
                            jsonResult = InvalidProtocolJson;
                        }
                        break;
                }

                return jsonResult;
            }

        }

        /// <summary>
        /// The string is wrapped as given, without any check; the method returns false only when
        /// TryGetString fails.
        /// </summary>
        bool TryGetLocalPath(out MountPointPath localPath)
        {
            if (TryGetString(LocalPathKey, out string localPathString))
            {
                localPath = new MountPointPath(localPathString);
                return true;
            }

            localPath = default;
            return false;
        }

        /// <summary>
        /// A string that the Uri constructor rejects, such as a relative path, is logged at trace
        /// level and reported as false with a null value.
        /// </summary>
        bool TryGetUri(string key, out Uri value)
        {
            if (TryGetString(key, out string uriString))
            {
                try
                {
                    value = new Uri(uriString);
                    return true;
                }
                catch (Exception e)
                {
                    logger.Trace(e, LogTag + " Unable to parse uri from string: " + uriString);
                }
            }
            value = null;
            return false;
        }

        /// <summary>
        /// The explicit JToken conversion throws when the key is missing or its value cannot
        /// convert; in that case the method returns false and value is 0.
        /// </summary>
        bool TryGetInt32(string key, out int value)
        {
            value = 0;
            try
            {
                value = (int)jsonObject[key];
            }
            catch (Exception e)
            {
                logger.Trace(e, LogTag + " TryGetInt32: Error retrieving '" + key + "' from Json object.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Works like TryGetInt32; on failure value is false, so only the return value tells a
        /// missing key apart from an explicit false.
        /// </summary>
        bool TryGetBool(string key, out bool value)
        {
            value = false;
            try
            {
                value = (bool)jsonObject[key];
            }
            catch (Exception e)
            {
                logger.Trace(e, LogTag + " TryGetBool: Error retrieving '" + key + "' from Json object.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// The out list is never null: it is empty on failure, so callers can test Count or Any
        /// without a null check.
        /// </summary>
        bool TryGetLocalPathList(out List<MountPointPath> localPaths)
        {
            if (TryGetStringList(LocalPathsKey, out List<string> localPathStrings))
            {
                localPaths = localPathStrings.Select(p => new MountPointPath(p)).ToList();
                return true;
            }

            localPaths = new List<MountPointPath>();
            return false;
        }

        /// <summary>
        /// Returns false without logging when the key is absent. A value that cannot be read as a
        /// list of strings throws, is logged at trace level, and also returns false with an empty
        /// list.
        /// </summary>
        bool TryGetStringList(string key, out List<string> values)
        {
            values = new List<string>();
            try
            {
                if (!jsonObject.ContainsKey(key))
                {
                    return false;
                }
                values = new List<string>(jsonObject[key].Values<string>());
            }
            catch (Exception e)
            {
                logger.Trace(e, LogTag + " TryGetStringList: Key not found in Json object.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// The raw text is logged before the exception is rethrown unchanged, so it still reaches
        /// the constructor's caller.
        /// </summary>
        JObject ParseJson(string jsonString)
        {
            try
            {
                return JObject.Parse(jsonString);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Unable to parse: " + jsonString);
                throw;
            }
        }

        /// <summary>
        /// Requires localPaths: a missing or unreadable key gives InvalidProtocol, an empty array
        /// gives MissingPath, and only a non-empty list reaches the action service. For example,
        /// {"command":"GetAllowedActions","localPaths":[]} gives MissingPath with Unspecified.
        /// </summary>
        string GetAllowedActions()
        {
            if (!TryGetLocalPathList(out List<MountPointPath> localPaths))
            {
                return JsonResponseSerializer.FromAllowedAction(SfResult.SfError_InvalidProtocol, ContextMenuAction.Unspecified);
            }

            if (localPaths.Count == 0)
            {
                return JsonResponseSerializer.FromAllowedAction(SfResult.SfError_MissingPath, ContextMenuAction.Unspecified);
            }

            // .Result blocks the thread; a fault surfaces as an AggregateException that leaves
            // Run, and the caller turns it into a BadArgument reply.
            ContextMenuAction allowedActions = actionServiceLazy.Value.GetAllowedActions(localPaths).Result;
            logger.Trace($"{LogTag} Allowed actions: {allowedActions}.");

            return JsonResponseSerializer.FromAllowedAction(SfResult.SfSuccess, allowedActions);
        }

        /// <summary>
        /// Any failure, whether a missing or invalid fileUri or an exception from the service,
        /// gives UnableToResolvePath with an empty path. fileUri is declared outside the try so the
        /// catch can log it.
        /// </summary>
        string ResolvePath()
        {
            Uri fileUri = null;
            try
            {
                if (TryGetUri(FileUriKey, out fileUri))
                {
                    string path = actionServiceLazy.Value.ResolvePath(fileUri);
                    return JsonResponseSerializer.FromPath(SfResult.SfSuccess, path);
                }

                logger.Error($"{LogTag} Expected key '{FileUriKey}' missing from payload: {jsonObject}");
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"{LogTag} Unable to resolve path for uri: '{fileUri}', message: {ex.Message}");
            }

            return JsonResponseSerializer.FromPath(SfResult.SfError_UnableToResolvePath, string.Empty);
        }

        string SimulateOfflineMode()
        {
            bool simulateOfflineMode = false;
            try
            {
                if (TryGetBool(SimulateOfflineModeKey, out simulateOfflineMode))
                {
                    ((ConnectionService)(connectionService)).SimulateOfflineMode = simulateOfflineMode;
                }
                else
                {
                    logger.Error(LogTag + " Could not set value of simulate offline");
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, LogTag + " Unable to simulate offline mode, message: " + ex.Message);
            }
            return JsonResponseSerializer.FromPath(SfResult.SfError_UnableToSimulateOfflineMode, string.Empty);
        }

        string SetAutoConflictResolutionType()
        {
            try
            {
                if (TryGetString(SetAutoConflictResolutionTypeKey, out string conflictResolutionTypeString) && Enum.TryParse(conflictResolutionTypeString, out FileConflictResolutionType conflictResolutionType))
                {
                    logger.Info($"{LogTag} AutoConflictReolutionType is set to {conflictResolutionType}");
                    autoConflictResolutionLazy.Value.ConfiguredResolutionType = conflictResolutionType;
                }
                else
                {
                    logger.Error(LogTag + " Failed to set AutoConflictReolutionType");
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, LogTag + " Unable to set AutoConflictReolutionType, message: " + ex.Message);
            }
            return JsonResponseSerializer.FromPath(SfResult.SfError_UnableToSetAutoConflictResolutionType, string.Empty);
        }

        #region Run Serialization Hack

        // run is not thread-safe due to usage of JSONObject - this is a temporary fix until all access is wrapped behind a manager class
        // ideally a JSONManager class would be introduced that takes over parsing the JSON and responding with the appropriate result
        // That will be a lot of changes with some timing dependencies, so this is the simpler solution for now
        static readonly object RunLock = new();

        #endregion
    }
}
