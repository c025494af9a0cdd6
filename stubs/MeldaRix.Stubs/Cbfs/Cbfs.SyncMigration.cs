// Stand-in for the product's sync engine and drive (MeldaRix.Client.Windows.Cbfs.SyncMigration), which is not in this repo.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MeldaRix.Client.Windows.Cbfs.SyncMigration
{
    public interface ISyncUninstaller
    {
    }

    public interface ISyncRootManager
    {
    }

    public interface ISyncItemsMigrator
    {
    }

    public class SyncItemMigrationProgress
    {
    }

    public enum UninstallResult
    {
    }

    public interface ISyncMigrationItemService
    {
    }

    public interface IEligibilityValidatorService
    {
    }

    public interface ISyncRootFolderFetcher
    {
    }

    public interface ISyncItemInfoProvider
    {
    }

    public interface IAncestorBuilder
    {
    }
}
