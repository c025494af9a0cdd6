// Stand-in for the product's sync engine and drive (MeldaRix.Client.Windows.Cbfs.Helpers), which is not in this repo.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MeldaRix.Client.Windows.Cbfs.Helpers
{
    public interface IMeldaRixRegistryWrapper
    {
    }

    public interface IEnvironmentHelper
    {
    }

    public interface IProcessHelper
    {
    }

    public interface IPathHelper
    {
    }

    public interface IFileSystemHelper
    {
    }

    public interface IRegistryHelper
    {
    }

    public interface IOfficeSettingsProvider
    {
    }

    public interface IFileRecoveryHelper
    {
    }

    public interface IExplorerRegistryWrapper
    {
    }
}
