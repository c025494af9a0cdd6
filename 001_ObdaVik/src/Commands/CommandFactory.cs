/*
 * Maps a CommandRequest's CommandType to a newly built command object, handing each command only
 * the services it needs from the four injected at construction. Each call creates a fresh
 * instance. InstallUpgrade additionally requires the request object to be an
 * InstallUpgradeRequest, which is passed on to the command. Any other type, or an InstallUpgrade
 * request of the wrong class, throws ArgumentException rather than returning null.
 */
using MeldaRix.Client.Windows.Models.Types.ServiceCommands;
using ObdaVik.Logger;
using ObdaVik.Services;
using Serilog;
using System;

namespace ObdaVik.Commands
{
    public class CommandFactory : ICommandFactory
    {
        private readonly ILogger logger;
        private readonly IInstallerService installerService;
        private readonly IUpdateService updateService;
        private readonly ILoggerService loggerService;

        public CommandFactory(ILogger logger, IInstallerService installerService, IUpdateService updateService, ILoggerService loggerService)
        {
            this.logger = logger;
            this.installerService = installerService;
            this.updateService = updateService;
            this.loggerService = loggerService;
        }

        public ICommand GetCommand(CommandRequest request)
        {
            switch (request.CommandType)
            {
                case CommandType.UninstallSync:
                    return new UninstallSyncCommand(logger, installerService);
                case CommandType.InstallUpgrade:
                    // The pattern match checks the runtime class and binds the typed variable that
                    // the command constructor receives.
                    if (!(request is InstallUpgradeRequest installUpgradeRequest))
                    {
                        throw new ArgumentException($"Invalid command object passed for {CommandType.InstallUpgrade} command type");
                    }

                    return new InstallUpgradeCommand(logger, updateService, installUpgradeRequest);
                case CommandType.CopyLogFiles:
                    return new CopyLogFilesCommand(logger, loggerService);
                default:
                    throw new ArgumentException($"Invalid command type passed: {request.CommandType}");
            }
        }
    }
}
