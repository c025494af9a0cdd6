// Stand-in for the product's sync app model (MeldaRix.Client.Sync.AppModel), which is not in this repo.
using System;

namespace MeldaRix.Client.Sync.AppModel
{
    public interface ILocalUser
    {
    }

    public class LocalFile
    {
    }

    public interface IDatabase
    {
    }
}
