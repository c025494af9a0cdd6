/*
 * Removes installer packages or installer logs from a given folder.
 */
using System.IO.Abstractions;

namespace ObdaVik.Services
{
    public interface ICleanUpService
    {
        void CleanInstallerPackages(IDirectoryInfo folder);

        void CleanInstallerLogs(IDirectoryInfo folder);
    }
}
