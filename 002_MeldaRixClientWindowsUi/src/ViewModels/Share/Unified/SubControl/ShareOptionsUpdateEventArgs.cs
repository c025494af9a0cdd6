using System;
using MeldaRix.Client.Core.Models;
using MeldaRix.Client.Windows.Ui.Services.Share;

namespace MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified.SubControl
{
    /// <summary>
    /// Event payloads carrying share option changes between the sub-controls and their host.
    /// </summary>
    public class ShareOptionsUpdateEventArgs : EventArgs
    {
        public bool OptionsUpdated { get; set; }
        public ShareOptions UpdatedOptions { get; set; }
    }

    public class AccessLevelWarningUpdateEventArgs : EventArgs
    {
        public bool RequireRecipientLogin { get; set; }
        public Api.Client.Models.ShareAccessRight ShareAccessRight { get; set; }
    }

    public class EffectiveLinkToLatestEventArgs : EventArgs
    {
        public bool EffectiveLinkToLatest { get; set; }
    }

    public class SelectedExpirationOptionEventArgs : EventArgs
    {
        public ShareExpiration SelectedExpirationOption { get; set; }
    }
}
