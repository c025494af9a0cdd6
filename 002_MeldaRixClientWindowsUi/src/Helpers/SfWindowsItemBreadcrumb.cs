/*
 * Declares a fixed set of named breadcrumb instances for item actions. Each instance is built
 * once, when the type is initialised, by passing Create a string formatted from BreadcrumbFormat
 * with Base as the first argument and an action name as the second.
 */
using MeldaRix.Client.Core;

namespace MeldaRix.Client.Windows.Ui.Helpers
{
    /// <summary>
    /// Defines the set of breadcrumbs for <see cref="MeldaRix.Api.Client.SfWindowsItemVM"/>
    /// Some of these breadcrumbs should be repeated in <see cref="Extensions.SfWindowsItemVmExtensions"/>
    /// </summary>
    public class SfWindowsItemBreadcrumb : BreadcrumbBase
    {
        /// <summary>
        /// Base name of the breadcrumb
        /// </summary>
        public const string Base = "SfWindowsItemVM";
        /// <summary>
        /// All ten fields below follow this pattern, so their strings differ only in the action
        /// name, and a change to Base or BreadcrumbFormat changes every one of them.
        /// </summary>
        public static readonly SfWindowsItemBreadcrumb EditNote = Create<SfWindowsItemBreadcrumb>(string.Format(BreadcrumbFormat, Base, "EditNote"));
        public static readonly SfWindowsItemBreadcrumb ShareLink = Create<SfWindowsItemBreadcrumb>(string.Format(BreadcrumbFormat, Base, "ShareLink"));
        public static readonly SfWindowsItemBreadcrumb ViewOnline = Create<SfWindowsItemBreadcrumb>(string.Format(BreadcrumbFormat, Base, "ViewOnline"));
        public static readonly SfWindowsItemBreadcrumb Request = Create<SfWindowsItemBreadcrumb>(string.Format(BreadcrumbFormat, Base, "Request"));
        public static readonly SfWindowsItemBreadcrumb RequestLink = Create<SfWindowsItemBreadcrumb>(string.Format(BreadcrumbFormat, Base, "RequestLink"));
        public static readonly SfWindowsItemBreadcrumb Send = Create<SfWindowsItemBreadcrumb>(string.Format(BreadcrumbFormat, Base, "Send"));
        public static readonly SfWindowsItemBreadcrumb CheckOutStart = Create<SfWindowsItemBreadcrumb>(string.Format(BreadcrumbFormat, Base, "CheckOutStart"));
        public static readonly SfWindowsItemBreadcrumb WorkflowStart = Create<SfWindowsItemBreadcrumb>(string.Format(BreadcrumbFormat, Base, "WorkflowStart"));
        public static readonly SfWindowsItemBreadcrumb ShareEmailApp = Create<SfWindowsItemBreadcrumb>(string.Format(BreadcrumbFormat, Base, "ShareEmailApp"));
        public static readonly SfWindowsItemBreadcrumb RequestEmailApp = Create<SfWindowsItemBreadcrumb>(string.Format(BreadcrumbFormat, Base, "RequestEmailApp"));
    }
}
