// Stand-in for the product's sync engine and drive (MeldaRix.Client.Windows.Cbfs.Capabilities), which is not in this repo.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MeldaRix.Client.Windows.Cbfs.Capabilities
{
    public interface ICapabilityDatabase : MeldaRix.Client.Windows.Cbfs.Database.IDatabase
    {
    }

    public class CapabilityDatabase : MeldaRix.Client.Windows.Cbfs.Database.FileDatabase, ICapabilityDatabase
    {
        public CapabilityDatabase(System.IO.Abstractions.IFileSystem fileSystem)
            : base(fileSystem, "capabilities.db")
        {
        }
    }
}
