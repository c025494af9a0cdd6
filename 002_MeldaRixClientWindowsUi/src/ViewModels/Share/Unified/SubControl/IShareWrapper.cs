using MeldaRix.Api.Client.Models;

namespace MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified.SubControl {
    /// <summary>
    /// Wraps a share together with the version id of the item it points to.
    /// </summary>
    public interface IShareWrapper {
        Api.Client.Models.Share Share { get; }

        // For "Send a Copy": the share item view id (version Id) in this case is different from the source item view id (version Id)
        string? ItemVersionId { get; }
    }
}
