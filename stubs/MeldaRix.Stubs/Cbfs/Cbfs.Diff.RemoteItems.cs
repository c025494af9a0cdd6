// Stand-in for the product's sync engine and drive (MeldaRix.Client.Windows.Cbfs.Diff.RemoteItems), which is not in this repo.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MeldaRix.Client.Windows.Cbfs.Diff.RemoteItems
{
    public interface IRemoteItemDatabase : MeldaRix.Client.Windows.Cbfs.Database.IDatabase
    {
    }

    public class RemoteItemDatabase : MeldaRix.Client.Windows.Cbfs.Database.FileDatabase, IRemoteItemDatabase
    {
        public RemoteItemDatabase(System.IO.Abstractions.IFileSystem fileSystem)
            : base(fileSystem, "remoteitems.db")
        {
        }
    }
}
