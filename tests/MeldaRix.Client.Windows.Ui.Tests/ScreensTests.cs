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
        private readonly ScreensHelper screens = new ScreensHelper();

        private SharingHelper App => screens.App;

        private InitiateWorkflowViewModel NewWorkflow(File file, bool workflowsEnabled)
        {
            App.Client.Store.Account.Preferences.EnableDocumentApprovalWorkflow = workflowsEnabled;
            var viewModel = screens.Build<InitiateWorkflowViewModel>();
            viewModel.LoadAsync(file).GetAwaiter().GetResult();
            viewModel.WorkflowOptions = new WorkflowOptionsViewModel(viewModel.AppService, App.Get<IMessenger>(), screens.Ui, App.Get<IIdentityService>()) { Due = DateTime.Now.AddDays(7), Message = "Please review" };
            viewModel.Contacts.Add(new ContactViewModel("r", viewModel.AppService, App.Get<IMessenger>(), screens.Ui, App.Get<IIdentityService>()) { Email = "reviewer@example.com", FirstName = "Rae" });
            return viewModel;
        }

        [Fact]
        public async Task WorkflowStartedOnAFileIsListedAmongTheInitiatedWorkflows()
        {
            var file = App.Add<File>("contract.docx");
            var viewModel = NewWorkflow(file, true);
            var finished = new TaskCompletionSource<bool>();
            viewModel.WorkFinished += (s, e) => finished.TrySetResult(true);
            WorkflowStartedMessage started = null;
            App.Get<IMessenger>().Register<WorkflowStartedMessage>(this, m => started = m);

            Assert.True(viewModel.StartWorkflowCommand.CanExecute(null));
            viewModel.StartWorkflowCommand.Execute(null);
            await finished.Task;
            App.Get<IMessenger>().Unregister(this);

            Assert.NotNull(started);
            Assert.Equal("contract.docx", started.Workflow.Name);
            Assert.Equal("reviewer@example.com", started.Workflow.Participants.Single().Principal.Email);
            var list = new WorkflowsViewModel(viewModel.AppService, App.Get<IMessenger>(), App.Get<IViewModelService>(), screens.Ui, App.Get<IIdentityService>());
            await list.LoadAsync();
            Assert.Contains(list.Workflows, w => w.Workflow.url == started.Workflow.url);
        }

        [Fact]
        public void WorkflowCannotStartWhenTheAccountHasWorkflowsOffOrNoReviewerIsPicked()
        {
            var file = App.Add<File>("draft.docx");
            Assert.False(NewWorkflow(file, false).StartWorkflowCommand.CanExecute(null));

            var noReviewer = NewWorkflow(file, true);
            noReviewer.Contacts.Clear();
            Assert.False(noReviewer.StartWorkflowCommand.CanExecute(null));
        }

        [Fact]
        public async Task RecentFilesListsTheFilesLastUploaded()
        {
            var request = new MeldaRix.Api.Client.Transfers.UploadSpecificationRequest { Parent = App.Root.url, FileName = "notes.txt" };
            App.Client.Store.AddUploadedFile(request, new byte[] { 1, 2, 3 });
            var viewModel = screens.Build<RecentFilesViewModel>();

            await viewModel.Load();

            Assert.True(viewModel.IsLoaded);
            Assert.Equal("notes.txt", viewModel.RecentFiles.First().Item.FileName);
        }
    }
}
