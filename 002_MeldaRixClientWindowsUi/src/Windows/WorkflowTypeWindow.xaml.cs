/*
 * Lets the user choose between the Approval and Feedback workflow types and hands the choice back
 * through Result. The constructor preselects the radio button matching the type passed in, and
 * Save copies whichever radio is checked into Result before closing. If the window is closed any
 * other way, Result keeps the initial type.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MeldaRix.Client.Core.Services.Analytics;

namespace MeldaRix.Client.Windows.Ui.Windows
{
    public partial class WorkflowTypeWindow : BaseWindow
    {
        protected override Grid BaseLayoutRoot
        {
            get { return LayoutRoot; }
        }

        /// <summary>
        /// Starts as the initial type and changes only in Save_Click, so callers read it after the
        /// window closes.
        /// </summary>
        public Api.Client.Models.WorkflowType Result { get; private set; }

        public WorkflowTypeWindow(Api.Client.Models.WorkflowType initialType)
        {
            InitializeComponent();

            this.Result = initialType;

            // Any other enum value leaves both radios unchecked.
            switch (initialType) {
                case Api.Client.Models.WorkflowType.Approval:
                    GetApprovalRadio.IsChecked = true;
                    break;
                case Api.Client.Models.WorkflowType.Feedback:
                    CollectFeedbackRadio.IsChecked = true;
                    break;
            }
        }

        /// <summary>
        /// Lets a click anywhere on the option's area select it, not only a click on the radio
        /// itself.
        /// </summary>
        private void Approval_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            GetApprovalRadio.IsChecked = true;
        }

        private void Feedback_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            CollectFeedbackRadio.IsChecked = true;
        }

        protected override AnalyticsPage Page
        {
            get { return AnalyticsPage.None; }
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // If neither radio is checked, Result keeps its initial value.
            if (GetApprovalRadio.IsChecked.GetValueOrDefault()) {
                this.Result = Api.Client.Models.WorkflowType.Approval;
            }
            else if (CollectFeedbackRadio.IsChecked.GetValueOrDefault()) {
                this.Result = Api.Client.Models.WorkflowType.Feedback;
            }

            this.Close();
        }
    }
}
