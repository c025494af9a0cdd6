// Stand-in for the product's sync engine and drive (MeldaRix.Client.Windows.Cbfs.Local.Items), which is not in this repo.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MeldaRix.Client.Windows.Cbfs.Local.Items
{
    public interface ILocalItemDatabase : MeldaRix.Client.Windows.Cbfs.Database.IDatabase
    {
    }

    public class LocalItemDatabase : MeldaRix.Client.Windows.Cbfs.Database.FileDatabase, ILocalItemDatabase
    {
        public LocalItemDatabase(System.IO.Abstractions.IFileSystem fileSystem)
            : base(fileSystem, "localitems.db")
        {
        }
    }
}
