// Stand-in for the product's sync engine and drive (MeldaRix.Client.Windows.Cbfs.Refresh), which is not in this repo.
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MeldaRix.Client.Windows.Cbfs.Refresh
{
    public enum CallerIdentity
    {
        User,
        System,
    }

    public enum CallerAction
    {
        FolderRefresh,
        Favorite,
        ResolvePath,
        DeleteVersion,
        CheckInCheckOut,
        Copy,
    }

    /// <summary>Who asked for a refresh and why.</summary>
    public class RefreshContext
    {
        public RefreshContext(CallerIdentity callerIdentity, CallerAction callerAction)
        {
            CallerIdentity = callerIdentity;
            CallerAction = callerAction;
        }

        public CallerIdentity CallerIdentity { get; }

        public CallerAction CallerAction { get; }

        public override string ToString() => $"{CallerIdentity}/{CallerAction}";
    }

    /// <summary>How a refresh behaves when one is already running.</summary>
    public class RefreshBehavior
    {
        public enum InProgress
        {
            Wait,
            Return,
            Enqueue,
        }

        public RefreshContext? Context { get; set; }

        public InProgress IfRefreshInProgress { get; set; } = InProgress.Wait;

        public List<MeldaRix.Client.Windows.Models.Types.InternalPath> NotifyExplorerPaths { get; set; } = new List<MeldaRix.Client.Windows.Models.Types.InternalPath>();
    }

    /// <summary>Reloads folders of the drive from the server.</summary>
    public interface IRefreshService
    {
        Task Refresh(MeldaRix.Client.Windows.Models.App.FileSystemFolder folder, RefreshBehavior behavior);

        Task RefreshSingleChild(MeldaRix.Client.Windows.Models.App.FileSystemFolder parent, MeldaRix.Api.Client.Models.Item child, RefreshBehavior behavior);
    }
}
