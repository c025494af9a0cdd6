/*
 * Derives the database folder as a "db" subfolder of the metadata cache root, computing the path
 * once on first read and reusing it afterwards.
 */
using System;
using System.IO;
using MeldaRix.Client.Windows.Cbfs.Configuration;
using MeldaRix.Client.Windows.Cbfs.Database;

namespace MeldaRix.Client.Windows.Ui.Services
{
    public class DbPathProvider : IDbPathProvider
    {
        private const string DbFolderName = "db";

        private readonly Lazy<string> dbFolderPathLazy;
        private readonly ICacheRootPathProvider cacheRootPathProvider;

        public DbPathProvider(ICacheRootPathProvider cacheRootPathProvider)
        {
            this.cacheRootPathProvider = cacheRootPathProvider;
            // The root path is read on first DbFolderPath access, not here, so the root provider
            // must be ready by then; later root changes are never seen.
            dbFolderPathLazy = new Lazy<string>(GetDbFolderPath);
        }

        public string DbFolderPath => dbFolderPathLazy.Value;

        private string GetDbFolderPath()
        {
            return Path.Combine(cacheRootPathProvider.MetadataCacheRootPath, DbFolderName);
        }
    }
}
