/*
 * Tests the workflow and recent-files view models, built through ScreensHelper with its dispatcher
 * running on the test's thread. NewWorkflow prepares an InitiateWorkflowViewModel for a file with
 * options and one reviewer. StartWorkflow runs its start command, waits for WorkFinished and
 * returns the WorkflowStartedMessage captured from the messenger. The listing test then loads a
 * WorkflowsViewModel and checks the order of the two started workflows under the default order and
 * two named sorts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Services;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Ui.Messages;
using MeldaRix.Client.Windows.Ui.ViewModels;
using Xunit;
using File = MeldaRix.Api.Client.Models.File;

namespace MeldaRix.Client.Windows.Ui.Tests
{
    /// <summary>The screens that start and list workflows and list the recent files.</summary>
    public class ScreensTests
    {
        /// <summary>
        /// xUnit creates a new instance of the class for each test, so each test gets its own app
        /// and dispatcher.
        /// </summary>
        private readonly ScreensHelper screens = new ScreensHelper();

        private SharingHelper App => screens.App;

        private InitiateWorkflowViewModel NewWorkflow(File file, bool workflowsEnabled)
        {
            // The preference is set before the view model is built and loaded, and whether the
            // start command can run follows it.
            App.Client.Store.Account.Preferences.EnableDocumentApprovalWorkflow = workflowsEnabled;
            var viewModel = screens.Build<InitiateWorkflowViewModel>();
            viewModel.LoadAsync(file).GetAwaiter().GetResult();
            // Due seven days ahead with a message; StartWorkflow then replaces Due.
            viewModel.WorkflowOptions = new WorkflowOptionsViewModel(viewModel.AppService, App.Get<IMessenger>(), screens.Ui, App.Get<IIdentityService>()) { Due = DateTime.Now.AddDays(7), Message = "Please review" };
            // One contact with an email serves as the reviewer; clearing Contacts leaves none.
            viewModel.Contacts.Add(new ContactViewModel("r", viewModel.AppService, App.Get<IMessenger>(), screens.Ui, App.Get<IIdentityService>()) { Email = "reviewer@example.com", FirstName = "Rae" });
            return viewModel;
        }

        /// <summary>Starts a workflow on the file and waits for it on this thread, the UI thread.</summary>
        private WorkflowStartedMessage StartWorkflow(File file, DateTime due)
        {
            var viewModel = NewWorkflow(file, true);
            viewModel.WorkflowOptions.Due = due;
            var finished = new TaskCompletionSource<bool>();
            // TrySetResult tolerates WorkFinished being raised more than once.
            viewModel.WorkFinished += (s, e) => finished.TrySetResult(true);
            WorkflowStartedMessage started = null;
            // The last message received wins; the test instance is the registration token.
            App.Get<IMessenger>().Register<WorkflowStartedMessage>(this, m => started = m);

            Assert.True(viewModel.StartWorkflowCommand.CanExecute(null));
            viewModel.StartWorkflowCommand.Execute(null);
            // Fails if the work does not finish within ten seconds.
            Assert.True(finished.Task.Wait(10000));
            // Unregistering keeps handlers from piling up when StartWorkflow is called again.
            App.Get<IMessenger>().Unregister(this);
            return started;
        }

        [Fact]
        public async Task WorkflowsStartedOnFilesAreListedWithTheirDueDateAndMessageInTheOrderAsked()
        {
            var soonDue = DateTime.Now.AddDays(3);
            var soon = StartWorkflow(App.Add<File>("contract.docx"), soonDue);
            // budget.xlsx is started second and falls due later: 9 days against 3.
            var late = StartWorkflow(App.Add<File>("budget.xlsx"), DateTime.Now.AddDays(9));

            Assert.NotNull(soon);
            Assert.Equal("contract.docx", soon.Workflow.Name);
            Assert.Equal("reviewer@example.com", soon.Workflow.Participants.Single().Principal.Email);
            var list = new WorkflowsViewModel(App.Get<IAppService>(), App.Get<IMessenger>(), App.Get<IViewModelService>(), screens.Ui, App.Get<IIdentityService>());
            // Filters to the two workflows started here, so other entries in the list don't affect
            // the order checked.
            string[] Listed() => list.Workflows.Where(w => w.Workflow.url == soon.Workflow.url || w.Workflow.url == late.Workflow.url).Select(w => w.FileName).ToArray();
            await list.LoadAsync();
            var listed = list.Workflows.Single(w => w.Workflow.url == soon.Workflow.url);
            Assert.Equal(soonDue, listed.DueDate);
            Assert.NotNull(listed.LastStatusUpdate);
            Assert.Equal("Please review", listed.Workflow.Message);
            // Newest status change first, then by due date, then oldest status change first.
            Assert.Equal(new[] { "budget.xlsx", "contract.docx" }, Listed());
            await list.SortAsync("Due");
            // Sorted by due date, contract.docx (3 days) comes before budget.xlsx (9 days).
            Assert.Equal(new[] { "contract.docx", "budget.xlsx" }, Listed());
            await list.SortAsync("LastStatusUpdate");
            // Oldest status change first puts contract.docx, started first, ahead.
            Assert.Equal(new[] { "contract.docx", "budget.xlsx" }, Listed());
        }

        [Fact]
        public void WorkflowCannotStartWhenTheAccountHasWorkflowsOffOrNoReviewerIsPicked()
        {
            var file = App.Add<File>("draft.docx");
            Assert.False(NewWorkflow(file, false).StartWorkflowCommand.CanExecute(null));

            var noReviewer = NewWorkflow(file, true);
            // With no contact left, no reviewer is picked and the command cannot execute.
            noReviewer.Contacts.Clear();
            Assert.False(noReviewer.StartWorkflowCommand.CanExecute(null));
        }

        [Fact]
        public async Task RecentFilesListsTheFilesLastUploaded()
        {
            var request = new MeldaRix.Api.Client.Transfers.UploadSpecificationRequest { Parent = App.Root.url, FileName = "notes.txt" };
            // The store records an upload under the root, which Load must list first among the
            // recent files.
            App.Client.Store.AddUploadedFile(request, new byte[] { 1, 2, 3 });
            var viewModel = screens.Build<RecentFilesViewModel>();

            await viewModel.Load();

            Assert.True(viewModel.IsLoaded);
            Assert.Equal("notes.txt", viewModel.RecentFiles.First().Item.FileName);
        }
    }
}
