/*
 * Groups twelve analytics event categories behind one IAnalyticsEvents object, each received as a
 * Lazy and stored unchanged. Each property reads its Lazy's Value, so the category object is
 * produced on the first read and later reads return that same cached instance. The constructor
 * itself creates none of them, so building this object costs nothing until a category is actually
 * used.
 */
namespace MeldaRix.Client.Windows.Ui.Services.Analytics
{
    using System;
    using MeldaRix.Client.Services.Analytics;
    using MeldaRix.Client.Services.Analytics.Events;

    public class AnalyticsEvents : IAnalyticsEvents
    {
        /// <summary>
        /// Each field backs exactly one property below; a category never read during a session is
        /// never produced.
        /// </summary>
        private readonly Lazy<ILoginEvents> loginEvents;
        private readonly Lazy<IGpoEvents> gpoEvents;
        private readonly Lazy<IDashboardEvents> dashEvents;
        private readonly Lazy<IContextMenuEvents> contextMenuEvents;
        private readonly Lazy<IWorkflowEvents> workflowEvents;
        private readonly Lazy<IViewDetailsEvents> viewDetailsEvents;
        private readonly Lazy<IRequestEvents> requestEvents;
        private readonly Lazy<IShareEvents> shareEvents;
        private readonly Lazy<IX86Events> x86Events;
        private readonly Lazy<ICoEditingEvents> coEditingEvents;
        private readonly Lazy<IVersionUpgradeEvents> versionUpgradeEvents;
        private readonly Lazy<IOakwoodEvents> oakwoodEvents;

        /// <summary>
        /// Value runs the Lazy's factory on first access, so the first read of any property may be
        /// slower than the ones after it.
        /// </summary>
        public ILoginEvents Login => this.loginEvents.Value;

        public IDashboardEvents Dashboard => this.dashEvents.Value;

        public IGpoEvents Gpo => this.gpoEvents.Value;

        public IContextMenuEvents ContextMenu => this.contextMenuEvents.Value;

        public IWorkflowEvents Workflow => this.workflowEvents.Value;

        public IViewDetailsEvents Details => this.viewDetailsEvents.Value;

        public IRequestEvents Request => this.requestEvents.Value;

        public IShareEvents Share => this.shareEvents.Value;

        public IX86Events X86 => this.x86Events.Value;

        public ICoEditingEvents CoEditing => this.coEditingEvents.Value;
        public IVersionUpgradeEvents VersionUpgrade => this.versionUpgradeEvents.Value;
        public IOakwoodEvents OakwoodEvents => this.oakwoodEvents.Value;

        /// <summary>
        /// Parameter order puts dashboard before gpo, unlike the field order; assignments go by
        /// name, so only positional callers must follow this order. A null argument is stored as is
        /// and only fails with NullReferenceException when its property is first read.
        /// </summary>
        public AnalyticsEvents(Lazy<ILoginEvents> loginEvents, Lazy<IDashboardEvents> dashEvents, Lazy<IGpoEvents> gpoEvents, Lazy<IContextMenuEvents> contextMenuEvents, Lazy<IWorkflowEvents> workflowEvents, Lazy<IViewDetailsEvents> viewDetailsEvents, Lazy<IRequestEvents> requestEvents, Lazy<IShareEvents> shareEvents, Lazy<IX86Events> x86Events, Lazy<ICoEditingEvents> coEditingEvents, Lazy<IVersionUpgradeEvents> versionUpgradeEvents, Lazy<IOakwoodEvents> oakwoodEvents)
        {
            this.loginEvents = loginEvents;
            this.gpoEvents = gpoEvents;
            this.dashEvents = dashEvents;
            this.contextMenuEvents = contextMenuEvents;
            this.workflowEvents = workflowEvents;
            this.viewDetailsEvents = viewDetailsEvents;
            this.requestEvents = requestEvents;
            this.shareEvents = shareEvents;
            this.x86Events = x86Events;
            this.coEditingEvents = coEditingEvents;
            this.versionUpgradeEvents = versionUpgradeEvents;
            this.oakwoodEvents = oakwoodEvents;
        }
    }
}
