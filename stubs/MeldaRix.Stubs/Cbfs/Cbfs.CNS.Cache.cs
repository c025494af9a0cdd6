// Stand-in for the product's sync engine and drive (MeldaRix.Client.Windows.Cbfs.CNS.Cache), which is not in this repo.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MeldaRix.Client.Windows.Cbfs.CNS.Cache
{
    public interface IDeltaTokenDatabase : MeldaRix.Client.Windows.Cbfs.Database.IDatabase
    {
    }

    public class DeltaTokenDatabase : MeldaRix.Client.Windows.Cbfs.Database.FileDatabase, IDeltaTokenDatabase
    {
        public DeltaTokenDatabase(System.IO.Abstractions.IFileSystem fileSystem)
            : base(fileSystem, "deltatokens.db")
        {
        }
    }
}
