/*
 * A two-tab header that reports which dashboard view is chosen, raising TabChanged only when a
 * click moves the selection to the other tab.
 */
namespace MeldaRix.Client.Windows.Ui.Controls
{
    using System;
    using global::MeldaRix.Client.Core.Actions;

    /// <summary>
    /// Interaction logic for WorkflowsHeader.xaml
    /// </summary>
    public partial class WorkflowsHeader
    {
        public event EventHandler<DashboardView> TabChanged;

        private DashboardView CurrentTab
        {
            get
            {
                {
                    // Any state other than InitiatedByMe being selected counts as Shared.
                    return InitiatedByMe.IsSelected ? DashboardView.Initiated : DashboardView.Shared;
                }
            }
        }

        public WorkflowsHeader()
        {
            InitializeComponent();
        }

        private void TabItem_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The tab is captured before the selection changes, so clicking the tab that is
            // already selected raises nothing.
            DashboardView currentTab = CurrentTab;
            InitiatedByMe.IsSelected = sender == InitiatedByMe;
            SharedWithMe.IsSelected = sender == SharedWithMe;
            if (currentTab != CurrentTab)
            {
                TabChanged?.Invoke(this, CurrentTab);
            }
        }
    }
}
