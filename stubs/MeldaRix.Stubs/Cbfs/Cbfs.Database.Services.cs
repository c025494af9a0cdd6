// Stand-in for the product's sync engine and drive (MeldaRix.Client.Windows.Cbfs.Database.Vacuum): compacting the user's database files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace MeldaRix.Client.Windows.Cbfs.Database.Vacuum
{
    /// <summary>Compacts the SQLite files in the signed-in user's database folder with VACUUM.</summary>
    public class DbVacuumService : IDbVacuumService
    {
        private readonly ISFWindowsDatabaseManager databaseManager;

        public DbVacuumService(ISFWindowsDatabaseManager databaseManager)
        {
            this.databaseManager = databaseManager;
        }

        public Progress<float> ProgressInFraction { get; } = new Progress<float>();

        /// <summary>Manual compaction needs a database folder with database files in it.</summary>
        public bool IsManualVacuumSupported() => DatabaseFiles().Any();

        public Task<IEnumerable<string>> GetDbNamesToVacuumAsync(CancellationToken cancellationToken)
        {
            return Task.Run(() => (IEnumerable<string>)DatabaseFiles().Select(Path.GetFileName).ToList(), cancellationToken);
        }

        public Task<long> VacuumDatabases(IEnumerable<string> dbFileNames, CancellationToken cancellationToken)
        {
            var names = dbFileNames.ToList();
            return Task.Run(() =>
            {
                string folder = databaseManager.GetCurrentUserDatabasePath();
                long freed = 0;
                for (int i = 0; i < names.Count; i++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    string path = Path.Combine(folder, Path.GetFileName(names[i]));
                    if (System.IO.File.Exists(path))
                    {
                        long before = new FileInfo(path).Length;
                        using (var connection = new global::SQLite.SQLiteConnection(path))
                        {
                            connection.Execute("VACUUM");
                        }

                        freed += before - new FileInfo(path).Length;
                    }

                    ((IProgress<float>)ProgressInFraction).Report((float)(i + 1) / names.Count);
                }

                return Math.Max(0, freed);
            }, cancellationToken);
        }

        private IEnumerable<string> DatabaseFiles()
        {
            string folder = databaseManager.GetCurrentUserDatabasePath();
            return string.IsNullOrEmpty(folder) || !Directory.Exists(folder)
                ? Enumerable.Empty<string>()
                : Directory.EnumerateFiles(folder, "*.db");
        }
    }
}
