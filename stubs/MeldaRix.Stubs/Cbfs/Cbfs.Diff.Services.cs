// Stand-in for the product's sync engine and drive (MeldaRix.Client.Windows.Cbfs.Diff): the last known server state of the drive's items.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using MeldaRix.Client.Windows.Cbfs.Database;
using MeldaRix.Client.Windows.Cbfs.Mount;
using MeldaRix.Client.Windows.Models.Types;
using Newtonsoft.Json;

namespace MeldaRix.Client.Windows.Cbfs.Diff
{
    /// <summary>
    /// Keeps the last known server state by drive path in memory and writes it, after each change,
    /// to a JSON file in the user's database folder, from which it is loaded again.
    /// </summary>
    public class LastKnownRemoteItemService : ILastKnownRemoteItemService
    {
        private const string FileName = "lastknownremoteitems.json";
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Auto };
        private readonly ISFWindowsDatabaseManager databaseManager;
        private readonly IMountPointService mountPointService;
        private readonly object gate = new object();
        private Dictionary<string, object> items = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public LastKnownRemoteItemService(ISFWindowsDatabaseManager databaseManager, IMountPointService mountPointService)
        {
            this.databaseManager = databaseManager;
            this.mountPointService = mountPointService;
        }

        public Task LoadCacheFromDisk()
        {
            return Task.Run(() =>
            {
                string file = CacheFile();
                var loaded = System.IO.File.Exists(file)
                    ? JsonConvert.DeserializeObject<Dictionary<string, object>>(System.IO.File.ReadAllText(file), Settings)
                    : null;
                lock (gate)
                {
                    items = new Dictionary<string, object>(loaded ?? new Dictionary<string, object>(), StringComparer.OrdinalIgnoreCase);
                }
            });
        }

        public Task ClearCache()
        {
            lock (gate)
            {
                items.Clear();
                string file = CacheFile();
                if (System.IO.File.Exists(file))
                {
                    System.IO.File.Delete(file);
                }
            }

            return Task.CompletedTask;
        }

        public void EnqueueAddOrUpdate<T>(InternalPath path, T item)
            where T : class
        {
            lock (gate)
            {
                items[path.Value] = item;
                Save();
            }
        }

        public void EnqueueAddOrUpdate<T>(InternalPath path, T item, Func<T, T> update)
            where T : class
        {
            lock (gate)
            {
                items[path.Value] = items.TryGetValue(path.Value, out object known) && known is T current ? update(current) : item;
                Save();
            }
        }

        private void Save()
        {
            string file = CacheFile();
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            System.IO.File.WriteAllText(file, JsonConvert.SerializeObject(items, Settings));
        }

        private string CacheFile() => Path.Combine(databaseManager.GetCurrentUserDatabasePath(), FileName);
    }
}
