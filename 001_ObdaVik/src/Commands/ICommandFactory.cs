/*
 * Picks the command object that will execute a given request.
 */
using MeldaRix.Client.Windows.Models.Types.ServiceCommands;

namespace ObdaVik.Commands
{
    public interface ICommandFactory
    {
        ICommand GetCommand(CommandRequest request);
    }
}
