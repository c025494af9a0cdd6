/*
 * Hosts the Windows service. StartService builds the logger from the logger settings, composes the
 * update service, installer service and command factory, and starts the pipe server without
 * awaiting it. StopService must run after StartService: it cancels the server, waits a bounded
 * time, and then disposes the update service and finally the logger.
 */
using System;
using System.IO;
using System.IO.Abstractions;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using MeldaRix.Client.Windows.Cbfs.Helpers;
using MeldaRix.Client.Windows.Models.Types.ServiceCommands;
using ObdaVik.Commands;
using ObdaVik.Helpers;
using ObdaVik.Logger;
using ObdaVik.Services;
using Serilog;

namespace ObdaVik
{
    /// <summary>
    /// The Windows service: composes the real classes and serves the local pipe until stopped.
    /// </summary>
    public class ObdaVikService : ServiceBase
    {
        private const string LogPrefix = "[ObdaVikService]";
        private readonly string pipeName;
        private readonly string registryKeyPath;
        private CancellationTokenSource cts;
        private Task serverTask;
        private IUpdateService updateService;
        private Serilog.Core.Logger logger;

        /// <summary>
        /// The defaults are the production pipe name and registry key, and other values can be
        /// passed in.
        /// </summary>
        public ObdaVikService(string pipeName = ServicePipe.Name, string registryKeyPath = UpdateServiceRegistryWrapper.DefaultKeyPath)
        {
            ServiceName = "ObdaVik";
            this.pipeName = pipeName;
            this.registryKeyPath = registryKeyPath;
        }

        public static void Main()
        {
            Run(new ObdaVikService());
        }

        protected override void OnStart(string[] args)
        {
            StartService();
        }

        protected override void OnStop()
        {
            StopService();
        }

        internal void StartService()
        {
            var fileSystem = new FileSystem();
            var loggerSettings = new LoggerSettings(new ConfigurationService(), fileSystem);
            // With shared set to true, Serilog's file sink lets several processes write the same
            // log file. Files roll over at the size limit, keeping at most the configured count.
            logger = new LoggerConfiguration()
                .MinimumLevel.Is(loggerSettings.LogLevel)
                .WriteTo.File(Path.Combine(loggerSettings.LogFolder, loggerSettings.LogFileNamePrefix + ".log"),
                    fileSizeLimitBytes: loggerSettings.MaxLogFileSizeBytes, rollOnFileSizeLimit: true,
                    retainedFileCountLimit: loggerSettings.MaxLogFileCount, shared: true)
                .CreateLogger();
            logger.Information($"{LogPrefix} Starting, log level {loggerSettings.LogLevel}");

            updateService = new UpdateService(logger, loggerSettings, new UpdateServiceRegistryWrapper(registryKeyPath), new VersionHelper(), fileSystem,
                new ProcessService(logger), new CleanUpService(logger), new NetSparkleFactory());
            var commandFactory = new CommandFactory(logger, new InstallerService(logger), updateService, new LoggerService(loggerSettings, fileSystem, logger));
            cts = new CancellationTokenSource();
            // The server task is kept so StopService can wait for it; any exception it ends with
            // surfaces only there.
            serverTask = new ServiceIpcServer(logger, commandFactory, pipeName).Run(cts.Token);
        }

        internal void StopService()
        {
            // Depends on StartService having run, since the token source, the task and the logger
            // are all set there.
            cts.Cancel();
            try
            {
                // Waits at most 10 seconds. A timeout just returns false and shutdown goes on,
                // while a faulted server task throws here and is logged.
                serverTask.Wait(TimeSpan.FromSeconds(10));
            }
            catch (Exception e)
            {
                logger.Error(e, $"{LogPrefix} Pipe server ended with an error");
            }

            // Disposed before the logger, because the update service logs through it.
            updateService.Dispose();
            logger.Information($"{LogPrefix} Stopped");
            logger.Dispose();
        }
    }
}
