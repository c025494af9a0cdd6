// Stand-in for the product's sync engine and drive (MeldaRix.Client.Windows.Cbfs.Local.DirectoryEntries), which is not in this repo.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MeldaRix.Client.Windows.Cbfs.Local.DirectoryEntries
{
    public interface IDirectoryEntryDatabase
    {
    }
}
