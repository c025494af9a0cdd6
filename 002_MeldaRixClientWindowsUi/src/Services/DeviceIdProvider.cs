/*
 * Holds the device id in memory and persists it in one of two places: a binary-serialized file in
 * the roaming storage directory when running under XenApp, otherwise through the auth registry
 * wrapper. The constructor builds the file path and loads the id at once, and the DeviceId setter
 * writes back only on change. File reads and writes run under a roaming file lock. Serialization,
 * cryptographic and lock failures are logged as warnings, and other exceptions go to the reporting
 * service, so a failed load leaves the id null and a failed save just leaves the stored value as
 * it was.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Abstractions;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using GalaSoft.MvvmLight.Ioc;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Windows.Cbfs.Auth;
using MeldaRix.Client.Windows.Cbfs.Extensions;
using MeldaRix.Client.Windows.Ui.Exceptions;
using MeldaRix.Client.Windows.Ui.Helpers;
using MeldaRix.Client.Services;

namespace MeldaRix.Client.Windows.Ui.Services
{
    public class DeviceIdProvider : IDeviceIdProvider
    {
        private readonly IFileSystem fileSystem;
        private readonly ILogger logger;
        private readonly IAuthRegistryWrapper registryHelper;
        private readonly IReportingService reportingService;

        private const string DefaultDeviceIdFile = "deviceid.cfg";
        private static readonly string LogTag = "[DeviceIdProvider]";

        private readonly string deviceIdPath;

        private string deviceId;

        /// <summary>
        /// Used by the container; passing null for the file name makes the other constructor fall
        /// back to "deviceid.cfg".
        /// </summary>
        [PreferredConstructor]
        public DeviceIdProvider
            (IFileSystem fileSystem,
            ILogger logger,
            ISettingsProvider settingsProvider,
            IAuthRegistryWrapper registryHelper,
            IReportingService reportingService)
            : this(null, fileSystem, logger, settingsProvider, registryHelper, reportingService)
        {
        }

        public DeviceIdProvider
            (string deviceIdFile,
            IFileSystem fileSystem,
            ILogger logger,
            ISettingsProvider settingsProvider,
            IAuthRegistryWrapper registryHelper,
            IReportingService reportingService)
        {
            var fileName = deviceIdFile ?? DefaultDeviceIdFile;
            this.fileSystem = fileSystem;
            this.logger = logger;
            this.registryHelper = registryHelper;
            this.reportingService = reportingService;

            deviceIdPath = Path.Combine(settingsProvider.RoamingStorageRootDirectoryPath, fileName);

            // Loading happens during construction, so the stored id is read as soon as the
            // provider is created; any load failure leaves deviceId null rather than throwing.
            Load();
        }

        public string DeviceId
        {
            get { return deviceId; }
            set
            {
                // Assigning the current value writes nothing, so repeated sets don't touch the
                // file or registry.
                if (deviceId != value)
                {
                    deviceId = value;
                    Save(value);
                }
            }
        }

        private void Save(string deviceId)
        {
            // Load uses the same XenApp check, so the id is always read back from the place it was
            // written in the same environment.
            if (RuntimeEnvironment.IsXenApp)
            {
                // SaveToFile serializes the deviceId field rather than the parameter; both hold
                // the same value here because the setter assigns the field before calling Save.
                SaveToFile();
                return;
            }

            registryHelper.SetDeviceId(deviceId);
        }

        private void Load()
        {
            deviceId = RuntimeEnvironment.IsXenApp ? LoadDeviceIdFileFromPath() : registryHelper.GetDeviceId();
        }

        private void SaveToFile()
        {
            try
            {
                using (Helpers.RoamingFileLock.Acquire(deviceIdPath, fileSystem))
                {
                    // FileMode.Create truncates an existing file, so the new id fully replaces the
                    // old content.
                    using (Stream fileStream = fileSystem.File.Open(deviceIdPath, FileMode.Create, FileAccess.ReadWrite))
                    {
                        BinaryFormatter formatter = new BinaryFormatter();
                        formatter.Serialize(fileStream, deviceId);
                    }
                }
            }
            catch (Exception ex) when (ex.IsOfType<SerializationException>() || ex.IsOfType<CryptographicException>() ||
                                       ex.IsOfType<RoamingFileLockException>())
            {
                logger.Warn($"{LogTag} Save - {ex.GetType().Name} for device id path {deviceIdPath}: {ex.Message}");
            }
            catch (Exception ex)
            {
                // Unexpected failures are reported instead of rethrown, so a failed save never
                // propagates out of the DeviceId setter.
                reportingService.HandledException(ex);
            }
        }

        private string LoadDeviceIdFileFromPath()
        {
            string deviceIdFromFile = null;

            try
            {
                if (fileSystem.File.Exists(deviceIdPath))
                {
                    using (Helpers.RoamingFileLock.Acquire(deviceIdPath, fileSystem))
                    {
                        using (Stream fileStream = fileSystem.File.Open(deviceIdPath, FileMode.Open, FileAccess.Read))
                        {
                            // An empty file yields null without attempting deserialization, which
                            // would otherwise fail on a zero-length stream.
                            if (fileStream.Length > 0)
                            {
                                // NoTypesBinder turns any type lookup into a
                                // SerializationException, which the first catch below logs as a
                                // warning, so the method then returns null.
                                BinaryFormatter formatter = new BinaryFormatter { Binder = new NoTypesBinder() };
                                deviceIdFromFile = (string)formatter.Deserialize(fileStream);
                            }
                        }
                    }
                }
                else
                {
                    // A missing file is a normal first-run case, so it is logged at info level and
                    // the method returns null.
                    logger.Info($"{LogTag} {deviceIdPath} does not exist");
                }
            }
            catch (Exception ex) when (ex.IsOfType<SerializationException>() || ex.IsOfType<CryptographicException>() ||
                                       ex.IsOfType<RoamingFileLockException>())
            {
                logger.Warn($"{LogTag} LoadDeviceIdFileFromPath - {ex.GetType().Name} for device id path {deviceIdPath}: {ex.Message}");
            }
            catch (Exception ex)
            {
                reportingService.HandledException(ex);
            }

            return deviceIdFromFile;
        }

        /// <summary>
        /// Rejects every type name it is asked to bind, keeping deserialization of the device id
        /// file from creating objects of arbitrary types.
        /// </summary>
        private sealed class NoTypesBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                throw new SerializationException($"Unexpected type {typeName} in device id file");
            }
        }
    }
}
