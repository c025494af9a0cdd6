/*
 * Extends IDatabase with one async call that returns a list of ILocalUser.
 */
using MeldaRix.Client.Sync.AppModel;
using MeldaRix.Client.Windows.Cbfs.Database;

using System.Collections.Generic;
using System.Threading.Tasks;

namespace MeldaRix.Client.Windows.Ui.Users
{
    public interface IGlobalDatabase : IDatabase
    {
        Task<List<ILocalUser>> GetAllAsync();
    }
}
