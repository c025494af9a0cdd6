/*
 * Contract for one service command: executes for a caller session over a named pipe, returning a
 * response.
 */
using System.IO;
using System.IO.Pipes;
using System.Threading.Tasks;
using MeldaRix.Client.Windows.Models.Types.ServiceCommands;

namespace ObdaVik.Commands
{
    public interface ICommand
    {
        Task<CommandResponse> Execute(uint callerSessionId, NamedPipeServerStream pipeServerStream, TextWriter writer);
    }
}
