// Stand-in for the product's sync engine and drive (MeldaRix.Client.Windows.Cbfs.Database), which is not in this repo.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MeldaRix.Client.Windows.Cbfs.Database
{
    public interface IDatabase
    {
    }

    public interface IDbPathProvider
    {
    }

    public interface ISFWindowsDatabaseManager
    {
    }

    public class BaseDatabase
    {
    }

    public interface IHashHelper
    {
    }

    public enum PinLockType
    {
    }
}
