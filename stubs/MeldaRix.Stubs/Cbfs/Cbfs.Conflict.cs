// Stand-in for the product's sync engine and drive (MeldaRix.Client.Windows.Cbfs.Conflict), which is not in this repo.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MeldaRix.Client.Windows.Cbfs.Conflict
{
    public interface IConflictDetectionService
    {
    }

    public interface IAutoConflictResolutionService
    {
    }

    public interface IConflictResolutionService
    {
    }

    public class ConflictedActionCollectionChangedEventArgs
    {
    }

    public class ConflictDetectionEventArgs
    {
    }

    public enum FileConflictType
    {
    }

    public enum FileConflictResolutionType
    {
    }

    public interface IConflictedFilesDatabase
    {
    }
}
