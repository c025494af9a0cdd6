// Stand-in for the product's sync engine and drive (MeldaRix.Client.Windows.Cbfs.Local.ScopedUpdates), which is not in this repo.
namespace MeldaRix.Client.Windows.Cbfs.Local.ScopedUpdates
{
    /// <summary>A change to one part of a local item's state.</summary>
    public abstract class ScopedUpdate
    {
        protected ScopedUpdate(object localId, object item)
        {
            LocalId = localId;
            Item = item;
        }

        public object LocalId { get; }

        public object Item { get; }
    }

    /// <summary>The item's check-out (lock) state changed.</summary>
    public class FileLockInfoUpdate : ScopedUpdate
    {
        public FileLockInfoUpdate(object localId, object item)
            : base(localId, item)
        {
        }
    }

    /// <summary>The item's favourite state changed.</summary>
    public class FavoriteInfoUpdate : ScopedUpdate
    {
        public FavoriteInfoUpdate(object localId, object item)
            : base(localId, item)
        {
        }
    }
}
