/*
 * Opens a workflow-initiation window for a set of items, bound to an InitiateWorkflowViewModel
 * taken from the service locator. Both construction and ReplaceExistingItems load only the first
 * item, so each sequence passed must hold at least one. Loading runs after the constructor
 * returns, then attaches workflow options with a default due date and subscribes to WorkFinished.
 * Finishing the work and closing the window both reset this view model and the address book view
 * model.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Ui.ViewModels;
using MeldaRix.Client.Windows.Ui.Windows;
using MeldaRix.Api.Client.Models;

namespace MeldaRix.Client.Windows.Ui.Windows
{
    public partial class CreateWorkflowWindow : BaseWindow
    {
        private const int DefaultDueDateDays = 30;  //Default to 30 days from today

        #region FRAMEWORKELEMENT INITIALIZATION

        public CreateWorkflowWindow(IEnumerable<Item> selectedItems)
        {
            // Closing is hooked before the design-mode return, so the reset also runs when no view
            // model was loaded; the null check in the handler covers that case.
            this.Closing += WorkflowWindow_Closing;
            this.InitializeComponent();

            if (IsInDesignMode)
                return;

            this.WorkflowControl.Initialize();

            // This runs without being awaited, so the constructor returns before the view model is
            // set, and ViewModel is null until then.
            LoadViewModel(selectedItems).Forget();
        }

        private async Task LoadViewModel(IEnumerable<Item> selectedItems)
        {
            ViewModel = ServiceLocator.Current.GetInstance<InitiateWorkflowViewModel>();
            await ViewModel.LoadAsync(selectedItems.ToList()[0]);
            // Due keeps the current time of day. For example, a window opened at 10:00 gets a due
            // time of 10:00 thirty days later.
            ViewModel.WorkflowOptions = new WorkflowOptionsViewModel(
                ViewModel.AppService,
                Ioc.Messenger,
                Ioc.DispatcherService,
                Ioc.ServiceLocator.GetInstance<MeldaRix.Client.Services.IIdentityService>())
            {
                Due = DateTime.Now.AddDays(DefaultDueDateDays)
            };
            ViewModel.WorkFinished += this.ViewModel_WorkFinished;
        }

        private void ViewModel_WorkFinished(object sender, EventArgs e)
        {
            if (ViewModel != null)
            {
                ViewModel.Reset();
            }

            ServiceLocator.Current.GetInstance<AddressBookViewModel>().Reset();

            Close();
        }

        private void WorkflowWindow_Closing(object sender, CancelEventArgs e)
        {
            if(ViewModel != null)
            {
                ViewModel.Reset();
            }
            ServiceLocator.Current.GetInstance<AddressBookViewModel>().Reset();
        }

        #endregion

        #region INITIALIZATION

        protected InitiateWorkflowViewModel ViewModel
        {
            get { return this.DataContext as InitiateWorkflowViewModel; }
            set { this.DataContext = value; }
        }

        protected override Grid BaseLayoutRoot
        {
            get { return RootControl; }
        }

        protected override AnalyticsPage Page
        {
            get { return AnalyticsPage.CreateWorkflow; }
        }


        public async Task ReplaceExistingItems(IEnumerable<Item> newItems)
        {
            await ViewModel.LoadAsync(newItems.ToList()[0]);
        }
        #endregion
    }
}
