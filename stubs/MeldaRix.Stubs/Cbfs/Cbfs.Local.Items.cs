// Stand-in for the product's sync engine and drive (MeldaRix.Client.Windows.Cbfs.Local.Items), which is not in this repo.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MeldaRix.Client.Windows.Cbfs.Local.Items
{
    public interface ILocalItemDatabase
    {
    }
}
