/*
 * Gathers the item, the active and passive recipients, and the options needed to start a workflow,
 * then creates the workflow through the action service. LoadAsync sets the item and fetches the
 * capabilities of its parent. GetContactList searches contacts and marks the ones already chosen.
 * StartWorkflowCommand is enabled only while CanExecuteStartWorkflowCommand passes, and that check
 * runs again when the busy flag, address validity, item, recipients or options change. When a
 * workflow is created it posts WorkflowStartedMessage, and WorkFinished is raised after every run.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Extensions;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Commands;
using MeldaRix.Client.Core;
using MeldaRix.Client.Core.Diagnostics;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.Services.Capabilities;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.ViewModels.Extensions;
using MeldaRix.Client.Windows.Ui.Messages;

namespace MeldaRix.Client.Windows.Ui.ViewModels
{
    public class InitiateWorkflowViewModel : SFViewModelBase
    {
        private readonly ICapabilityService capabilityService;
        private Item selectedItem;
        private readonly MeldaRix.Client.ViewModels.Services.IContactService contactService;
        /// <summary>
        /// Stays null until LoadAsync fills it. CanCreateWorkflow reads it inside the command
        /// check.
        /// </summary>
        internal IItemCapabilities Capabilities;
        private ObservableCollection<ContactViewModel> contacts;

        private bool hasInvalidAddress;
        private bool hasInvalidDistributionGroup;
        private bool hasUnsupportedViewOnlyFileTypes;
        private WorkflowOptionsViewModel workflowOptions;

        public Item SelectedItem
        {
            get { return selectedItem; }
            // Compares references only. The change notification it raises makes the
            // PropertyChanged handler re-query the command.
            set
            {
                if (selectedItem == value)
                {
                    return;
                }

                selectedItem = value;
                OnPropertyChanged("SelectedItem");
            }
        }

        /// <summary>
        /// Raised at the end of ExecuteStartWorkflowCommand, including runs where no workflow
        /// result came back.
        /// </summary>
        public event EventHandler WorkFinished;

        /// <summary>
        /// True for any user whose roles do not include Client. GetContactList returns null when
        /// this is false.
        /// </summary>
        public bool CanAccessAddressBook
        {
            get { return !IdentityService.AppUser.Roles.Contains(UserRole.Client); }
        }

        public ObservableCollection<ContactViewModel> Contacts
        {
            get { return contacts; }
            // Detaches the handler from the old collection before the swap. Removing it from the
            // new value before adding it stops a double subscription when the same collection is
            // assigned again. The command is recalculated only when Set reports a real change.
            set
            {
                if (Contacts != null)
                {
                    contacts.CollectionChanged -= Contacts_CollectionChanged;
                }

                if (value != null)
                {
                    value.CollectionChanged -= Contacts_CollectionChanged;
                    value.CollectionChanged += Contacts_CollectionChanged;
                }

                if (Set(ref contacts, value))
                {
                    UpdateCommandCanExecute();
                }
            }
        }

        /// <summary>
        /// Created once and never replaced. It has no CollectionChanged handler, so edits to it do
        /// not re-evaluate the command.
        /// </summary>
        public ObservableCollection<ContactViewModel> CcContacts { get; }

        public InitiateWorkflowViewModel(IAppService appService,
            IMessenger messenger,
            IUIDispatcherService dispatcherService,
            IIdentityService identityService,
            ICapabilityService capabilityService,
            MeldaRix.Client.ViewModels.Services.IContactService contactService)
            : base(appService, messenger, dispatcherService, identityService)
        {
            // Runs before the handler and the command exist. UpdateCommandCanExecute tolerates the
            // still-null command through the ?. operator.
            Contacts = new ObservableCollection<ContactViewModel>();
            CcContacts = new ObservableCollection<ContactViewModel>();

            // Only the five listed properties re-query CanExecute. HasInvalidDistributionGroup,
            // IsWorkflow and HasUnsupportedViewOnlyFileTypes do not.
            PropertyChanged += (sender, args) =>
            {
                switch (args.PropertyName)
                {
                    case "IsBusy":
                        StartWorkflowCommand?.RaiseCanExecuteChanged();
                        break;

                    case "HasInvalidAddress":
                        StartWorkflowCommand?.RaiseCanExecuteChanged();
                        break;

                    case "SelectedItem":
                        StartWorkflowCommand?.RaiseCanExecuteChanged();
                        break;

                    case "Contacts":
                        StartWorkflowCommand?.RaiseCanExecuteChanged();
                        break;

                    case "WorkflowOptions":
                        StartWorkflowCommand?.RaiseCanExecuteChanged();
                        break;
                    default:
                        break;
                }
            };

            this.capabilityService = capabilityService;
            this.contactService = contactService;
            StartWorkflowCommand = new RelayCommand(ExecuteStartWorkflowCommand,
                CanExecuteStartWorkflowCommand);
        }

        /// <summary>
        /// IsBusy is set first, so the command stays disabled while capabilities load. A null item
        /// sends a null parent to the capability service. The method ends by replacing Contacts
        /// with an empty collection, which discards earlier active recipients but leaves CcContacts
        /// untouched.
        /// </summary>
        public async Task LoadAsync(Item item)
        {
            IsBusy = true;
            SelectedItem = item;
            var caps = await capabilityService.GetCapabilitiesAsync(SelectedItem?.Parent, false);

            Capabilities = caps;
            IsBusy = false;
            IsLoaded = true;
            Contacts = new ObservableCollection<ContactViewModel>();
        }

        /// <summary>
        /// The clearing runs through the UI dispatcher. The handler is detached first so
        /// Contacts.Clear does not trigger UpdateCommandCanExecute. It is not reattached here; the
        /// next assignment to Contacts, such as in LoadAsync, attaches it again.
        /// </summary>
        public override void Reset()
        {
            base.Reset();
            HasUnsupportedViewOnlyFileTypes = false;
            DispatcherService.CheckBeginInvokeOnUI(() =>
            {
                Contacts.CollectionChanged -= Contacts_CollectionChanged;

                SelectedItem = null;
                Contacts.Clear();
                CcContacts.Clear();
            });
        }

        /// <summary>
        /// Pages through contacts with skip and top, which default to 0 and 50. allContacts is set
        /// only inside the wrapped action, so the method returns null whenever that action does not
        /// complete.
        /// </summary>
        [Interceptor]
        public async Task<IEnumerable<ContactViewModel>> FilterContacts(string contactFilter, int skip = 0, int top = 50)
        {
            List<ContactViewModel> allContacts = null;
            await SafeActionExecute(async () =>
            {
                var items = await contactService.GetAllContactsAsync(contactFilter, skip, top);
                allContacts = items.ToList();
            }, ShareBaseBreadcrumb.FilterContacts);
            return allContacts;
        }

        /// <summary>
        /// Each result has IsAdded set true when its ViewModelId matches an entry in Contacts or
        /// CcContacts. For example, a contact already in CcContacts comes back marked as added.
        /// Once WorkflowOptions is set, distribution groups are filtered out after this marking,
        /// through a lazy Where.
        /// </summary>
        public async Task<IEnumerable<ContactViewModel>> GetContactList(string partialName)
        {
            if (Contacts == null || !CanAccessAddressBook)
            {
                return null;
            }

            var results = await FilterContacts(partialName);
            if (results == null)
            {
                return null;
            }

            foreach (var vm in results)
            {
                if (Contacts.Any(contact => contact.ViewModelId() == vm.ViewModelId()) ||
                    CcContacts.Any(contact => contact.ViewModelId() == vm.ViewModelId()))
                {
                    vm.IsAdded = true;
                }
                else
                {
                    vm.IsAdded = false;
                }
            }

            return IsWorkflow ? results.Where(c => !c.Contact.IsDistributionGroup()) : results;
        }

        /// <summary>
        /// Only resets the flag to false. It runs on every recipient change through
        /// UpdateCommandCanExecute.
        /// </summary>
        public void ValidateRecipients()
        {
            HasInvalidDistributionGroup = false;
        }

        private void Contacts_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            UpdateCommandCanExecute();
        }

        /// <summary>
        /// Runs on the UI thread through the dispatcher, so the validation reset and the
        /// CanExecuteChanged event both happen there.
        /// </summary>
        private void UpdateCommandCanExecute()
        {
            DispatcherService.CheckBeginInvokeOnUI(() =>
            {
                ValidateRecipients();
                StartWorkflowCommand?.RaiseCanExecuteChanged();
            });
        }

        /// <summary>
        /// True as soon as WorkflowOptions is assigned. The WorkflowOptions setter raises an
        /// "IsWorkflow" change for bindings.
        /// </summary>
        private bool IsWorkflow => WorkflowOptions != null;

        public bool HasInvalidAddress
        {
            get { return hasInvalidAddress; }
            set
            {
                if (hasInvalidAddress == value)
                {
                    return;
                }

                hasInvalidAddress = value;
                OnPropertyChanged("HasInvalidAddress");
            }
        }

        public bool HasInvalidDistributionGroup
        {
            get { return hasInvalidDistributionGroup; }
            private set
            {
                if (hasInvalidDistributionGroup == value)
                {
                    return;
                }

                hasInvalidDistributionGroup = value;
                OnPropertyChanged("HasInvalidDistributionGroup");
            }
        }

        public bool HasUnsupportedViewOnlyFileTypes
        {
            get { return hasUnsupportedViewOnlyFileTypes; }
            set
            {
                if (hasUnsupportedViewOnlyFileTypes == value)
                {
                    return;
                }

                hasUnsupportedViewOnlyFileTypes = value;
                OnPropertyChanged(nameof(HasUnsupportedViewOnlyFileTypes));
            }
        }

        public WorkflowOptionsViewModel WorkflowOptions
        {
            get { return workflowOptions; }
            // CanExecuteStartWorkflowCommand reads WorkflowOptions.DueDateIsValid once the earlier
            // checks pass. This must therefore be set before an item is selected with recipients
            // present.
            set
            {
                if (workflowOptions == value)
                {
                    return;
                }

                workflowOptions = value;
                OnPropertyChanged("IsWorkflow");
                OnPropertyChanged("WorkflowOptions");
            }
        }

        public RelayCommand StartWorkflowCommand { get; }

        /// <summary>
        /// Contacts become Active participants and CcContacts become Passive ones, with actives
        /// first in the list. Only Approval and Feedback send an analytics event; any other type
        /// sends none. A missing Due becomes its type's default value. SelectedItem is passed as
        /// File, which gives null when the item is not a File.
        /// </summary>
        protected virtual async void ExecuteStartWorkflowCommand()
        {
            IsBusy = true;
            HasUnsupportedViewOnlyFileTypes = false;

            var participants = Contacts.Select(i => i.ToWorkflowParticipant(WorkflowRole.Active))
                .Concat(CcContacts.Select(i => i.ToWorkflowParticipant(WorkflowRole.Passive)))
                .ToList();
            AppService.ReportingService.LeaveBreadcrumb(SendExternalFilesBreadcrumb.StartWorkflow.Breadcrumb);
            switch (WorkflowOptions.WorkflowType)
            {
                case WorkflowType.Approval:
                    AnalyticsService.SendTrackEvent(AnalyticsService.Events.Workflow.Approval(WorkflowOptions.Due.GetValueOrDefault(), WorkflowOptions.RestartOnNewVersion));
                    break;
                case WorkflowType.Feedback:
                    AnalyticsService.SendTrackEvent(AnalyticsService.Events.Workflow.Feedback(WorkflowOptions.Due.GetValueOrDefault()));
                    break;
            };
            var result = await ActionService.WorkflowActions.CreateWorkflowAsync(WorkflowOptions.WorkflowType,
                SelectedItem as File,
                participants,
                WorkflowOptions.Due.GetValueOrDefault(),
                WorkflowOptions.Message,
                WorkflowOptions.RestartOnNewVersion);

            // The exception is handed over first. The message is posted only when a result exists,
            // and it carries both parts of the result tuple.
            HandleActionResult(result.Exception, SendExternalFilesBreadcrumb.StartWorkflow);

            if (result.Result != null)
            {
                MessengerInstance.Send(new WorkflowStartedMessage(result.Result.Item1, result.Result.Item2));
            }
            IsBusy = false;
            WorkFinished?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The &amp;&amp; chain short-circuits, so the SelectedItem null check guards the
        /// SelectedItem.Parent read at the end, and Contacts is null-checked before Count.
        /// </summary>
        protected virtual bool CanExecuteStartWorkflowCommand()
        {
            return !IsBusy &&
                   !HasInvalidAddress &&
                   SelectedItem != null &&
                   Contacts != null &&
                   Contacts.Count > 0 &&
                   WorkflowOptions.DueDateIsValid &&
                   ActionService.WorkflowActions.CanCreateWorkflow(Capabilities, SelectedItem, SelectedItem.Parent);
        }
    }

    public class SendExternalFilesBreadcrumb : BreadcrumbBase
    {
        private const string Base = "SendExternalFilesVM";
        public SendExternalFilesBreadcrumb()
        {
        
        }

        /// <summary>
        /// Produces the breadcrumb name "SendExternalFilesVM.StartWorkflow", built from Base and
        /// the field name.
        /// </summary>
        public static readonly SendExternalFilesBreadcrumb StartWorkflow = Create<SendExternalFilesBreadcrumb>($"{Base}.{nameof(StartWorkflow)}");
    }
}
