// Stand-in for the product's sync engine and drive (MeldaRix.Client.Windows.Cbfs.Local.DirectoryEntries), which is not in this repo.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MeldaRix.Client.Windows.Cbfs.Local.DirectoryEntries
{
    public interface IDirectoryEntryDatabase : MeldaRix.Client.Windows.Cbfs.Database.IDatabase
    {
    }

    public class DirectoryEntryDatabase : MeldaRix.Client.Windows.Cbfs.Database.FileDatabase, IDirectoryEntryDatabase
    {
        public DirectoryEntryDatabase(System.IO.Abstractions.IFileSystem fileSystem)
            : base(fileSystem, "directoryentries.db")
        {
        }
    }
}
