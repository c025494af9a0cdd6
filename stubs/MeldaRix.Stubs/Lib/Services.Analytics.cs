// Stand-in for the product's analytics services (MeldaRix.Client.Services.Analytics), which are not in this repo.
using MeldaRix.Client.Services.Analytics.Events;

namespace MeldaRix.Client.Services.Analytics
{
    public interface IAnalyticsEvents
    {
        ILoginEvents Login { get; }
        IGpoEvents Gpo { get; }
        IDashboardEvents Dashboard { get; }
        IContextMenuEvents ContextMenu { get; }
        IWorkflowEvents Workflow { get; }
        IViewDetailsEvents Details { get; }
        IRequestEvents Request { get; }
        IShareEvents Share { get; }
        IX86Events X86 { get; }
        ICoEditingEvents CoEditing { get; }
        IVersionUpgradeEvents VersionUpgrade { get; }
        IOakwoodEvents OakwoodEvents { get; }
    }

    /// <summary>
    /// The share options that share events report.
    /// </summary>
    public interface IShareProperties
    {
    }
}
