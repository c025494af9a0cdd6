// Stand-in for the product's sync engine and drive (MeldaRix.Client.Windows.Cbfs.Database.Vacuum): compacting the user's database files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MeldaRix.Client.Services;
using MeldaRix.Client.Sync.AppModel;
using MeldaRix.Client.Sync.Services;

namespace MeldaRix.Client.Windows.Cbfs.Database.Vacuum
{
    /// <summary>
    /// Compacts the SQLite files in the signed-in user's database folder with VACUUM; before sign-in (the vacuum at
    /// start), in the last signed-in user's.
    /// </summary>
    public class DbVacuumService : IDbVacuumService
    {
        private readonly IIdentityService identityService;
        private readonly ILocalUserService localUserService;
        private readonly IDbPathProvider dbPathProvider;

        public DbVacuumService(IIdentityService identityService, ILocalUserService localUserService, IDbPathProvider dbPathProvider)
        {
            this.identityService = identityService;
            this.localUserService = localUserService;
            this.dbPathProvider = dbPathProvider;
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
                string? folder = DatabaseFolder();
                long freed = 0;
                for (int i = 0; i < names.Count; i++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    string path = Path.Combine(folder ?? string.Empty, Path.GetFileName(names[i]));
                    if (folder != null && System.IO.File.Exists(path))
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

        private string? DatabaseFolder()
        {
            ILocalUser user = identityService.LocalUser ?? localUserService.GetLastLoggedInUserAsync().GetAwaiter().GetResult();
            return string.IsNullOrEmpty(user?.UserDBGuid) ? null : Path.Combine(dbPathProvider.DbFolderPath, user.UserDBGuid);
        }

        private IEnumerable<string> DatabaseFiles()
        {
            string? folder = DatabaseFolder();
            return string.IsNullOrEmpty(folder) || !Directory.Exists(folder)
                ? Enumerable.Empty<string>()
                : Directory.EnumerateFiles(folder, "*.db");
        }
    }
}
