/*
 * Creates a process from a command line in a given session.
 */
namespace ObdaVik.Services
{
    public interface IProcessService
    {
        void CreateProcessInSession(uint sessionId, string commandLine);
    }
}
