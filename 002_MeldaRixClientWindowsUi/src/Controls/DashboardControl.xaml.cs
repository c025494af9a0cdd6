/*
 * Hosts the dashboard. The constructor takes the sync-migration service and the dashboard view
 * model from the service locator, makes the view model the DataContext, initializes it and passes
 * its error and recent-file sub view models to the child controls. Loaded attaches the
 * UpdateCommands and PropertyChanged handlers, initializes again, marks the view model visible and
 * selects the first tab; Unloaded detaches both handlers, hides the view model and resets it. Each
 * time the view model raises UpdateCommands, the overflow menu is rebuilt from the commands'
 * CanExecute results and the service's CanMigrate. DashboardErrorOverlay has no logic of its own
 * and only exposes dependency properties for markup to bind.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using MeldaRix.Client.Windows.Ui.Services.SyncMigration;
using MeldaRix.Client.Windows.Ui.ViewModels;
namespace MeldaRix.Client.Windows.Ui.Controls
{
    public partial class DashboardControl : UserControl
    {
        /// <summary>
        /// Set once in the constructor and read only by UpdateOverflowMenu, where it decides
        /// whether the transfer entry is added.
        /// </summary>
        readonly ISyncMigrationService syncMigrationService;

        public DashboardControl()
        {
            InitializeComponent();
            // Dependencies come from the service locator because the control has only a
            // parameterless constructor.
            syncMigrationService = Ioc.ServiceLocator.GetInstance<ISyncMigrationService>();
            // The setter writes DataContext, so bindings in the markup see this view model from
            // here on.
            ViewModel = Ioc.ServiceLocator.GetInstance<DashboardViewModel>();
            ViewModel.Init();
            // Runs after the view model is assigned and initialized, because the child controls
            // take its sub view models.
            ErrorsControl.Init(ViewModel.ErrorsViewModel);
            RecentFilesControl.Init(ViewModel.RecentFilesViewModel);
        }

        /// <summary>
        /// Has no backing field and lives in DataContext; if DataContext is replaced with another
        /// type, the cast yields null and the handlers below would throw.
        /// </summary>
        protected DashboardViewModel ViewModel
        {
            get { return DataContext as DashboardViewModel; }
            set { DataContext = value; }
        }

        private void DashboardControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Removing the handler before adding it leaves exactly one subscription when Loaded
            // fires more than once, so the menu is not rebuilt twice for each event.
            ViewModel.UpdateCommands -= UpdateOverflowMenu;
            ViewModel.UpdateCommands += UpdateOverflowMenu;
            // Init runs again on every load because Unloaded calls Reset on the same view model
            // instance.
            ViewModel.Init();
            ViewModel.IsVisible = true;
            // Makes the open-explorer button re-query CanExecute against the state that Init just
            // set.
            ViewModel.OpenFileExplorerCommand.RaiseCanExecuteChanged();
            TabControl.SelectedIndex = 0;

            ViewModel.PropertyChanged -= ViewModel_PropertyChanged;
            ViewModel.PropertyChanged += ViewModel_PropertyChanged;
        }

        private void DashboardControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // Mirrors Loaded, so an unloaded control keeps no handlers on the view model and
            // leaves it hidden and reset.
            ViewModel.UpdateCommands -= UpdateOverflowMenu;
            ViewModel.PropertyChanged -= ViewModel_PropertyChanged;
            ViewModel.IsVisible = false;
            ViewModel.Reset();
        }

        /// <summary>
        /// Prevent clicking on the UserControl from closing the parent flyout.
        /// </summary>
        private void ButtonBase_Click(object sender, RoutedEventArgs e)
        {
            // Click is a bubbling routed event, and marking it handled keeps it from reaching the
            // ancestors.
            e.Handled = true;
        }

        private void UpdateOverflowMenu(object sender, EventArgs e)
        {
            // The menu is cleared and rebuilt on every call. For example, if pause can run and
            // resume cannot, it shows Pause, then Settings, Help, Exit, a separator and Open in
            // web, plus Workflows or Transfer when those are allowed.
            MoreButton.SubCommands.Clear();

            // Pause and resume are checked separately, so the view model's CanExecute alone
            // decides whether one, both or neither appear.
            if (ViewModel.PauseSyncCommand.CanExecute())
            {
                MoreButton.SubCommands.Add(new MenuButton("PauseSyncButton", MeldaRix.Client.Windows.Ui.Resources.AppResources.Action_PauseSync, ViewModel.PauseSyncCommand, null));
            }

            if (ViewModel.ResumeSyncCommand.CanExecute())
            {
                MoreButton.SubCommands.Add(new MenuButton("ResumeSyncButton", MeldaRix.Client.Windows.Ui.Resources.AppResources.Action_ResumeSync, ViewModel.ResumeSyncCommand, null));
            }

            if (ViewModel.ViewWorkflowsCommand.CanExecute())
            {
                MoreButton.SubCommands.Add(new MenuButton("WorkflowsButton", MeldaRix.Client.Windows.Ui.Resources.AppResources.Action_ViewWorkflows, ViewModel.ViewWorkflowsCommand, null));
            }

            // Settings and Help are added unconditionally, without checking CanExecute.
            MoreButton.SubCommands.Add(new MenuButton("SettingsButton", MeldaRix.Client.Windows.Ui.Resources.AppResources.Title_Settings, ViewModel.OpenSettingsWindowCommand, null));
            MoreButton.SubCommands.Add(new MenuButton("HelpButton", MeldaRix.Client.Windows.Ui.Resources.AppResources.Title_Help, ViewModel.OpenHelpWindowCommand, null));
            // Whether the transfer entry appears depends on the migration service, not on the view
            // model.
            if (syncMigrationService.CanMigrate())
            {
                MoreButton.SubCommands.Add(new MenuButton("SyncTransferButton", MeldaRix.Client.Windows.Ui.Resources.AppResources.Action_TransferSyncDataMenu, ViewModel.ContextMenuTransferSyncDataCommand, null));
            }
            MoreButton.SubCommands.Add(new MenuButton("ExitButton", MeldaRix.Client.Windows.Ui.Resources.AppResources.NotifyIcon_Exit, ViewModel.ExitAppCommand, null));
            // The separator places the web-app entry last, apart from Exit.
            MoreButton.SubCommands.Add(new CommandSeparator());
            MoreButton.SubCommands.Add(new MenuButton("OpenInWebButton", MeldaRix.Client.Windows.Ui.Resources.AppResources.Action_OpenInWebApp, ViewModel.OpenWebAppCommand, null));
        }

        private void OfflineBetaInfoControl_Dismissed(object sender, EventArgs e)
        {
            // On dismissal, the banner's Visibility gets a one-way binding to
            // ShouldShowOfflineBetaBanner, with true becoming Visible and false becoming
            // Collapsed, and this replaces any value it had before.
            var binding = new Binding("ShouldShowOfflineBetaBanner") { Source = ViewModel, Mode = BindingMode.OneWay, Converter = new System.Windows.Controls.BooleanToVisibilityConverter() };

            BindingOperations.SetBinding(OfflineBetaInfoControl, Control.VisibilityProperty, binding);
            // Called after the binding is in place, so a change notification raised while the
            // dismissal is handled reaches the banner.
            this.ViewModel.HandleOfflineBetaBannerDismissed();
        }

        private void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            // Reacts only when the errors tab is turned off, moving the selection back to the
            // first tab so it does not stay on the disabled tab.
            if (propertyChangedEventArgs.PropertyName == nameof(ViewModel.EnableErrorsTab) && !ViewModel.EnableErrorsTab)
            {
                TabControl.SelectedIndex = 0;
            }
        }
    }

    /// <summary>
    /// Carries a title, a message, an action command with its caption, highlight text with its own
    /// command, and two flags, all as dependency properties that markup can bind.
    /// </summary>
    public class DashboardErrorOverlay : UserControl
    {

        public static readonly DependencyProperty TitleTextProperty =
            DependencyProperty.Register("TitleText", typeof(string), typeof(DashboardErrorOverlay), new PropertyMetadata(null));

        public static readonly DependencyProperty MessageTextProperty =
            DependencyProperty.Register("MessageText", typeof(string), typeof(DashboardErrorOverlay), new PropertyMetadata(null));
       
        public static readonly DependencyProperty CommandProperty =
            DependencyProperty.Register("Command", typeof(ICommand), typeof(DashboardErrorOverlay), new PropertyMetadata(null));

        public static readonly DependencyProperty CommandTextProperty =
            DependencyProperty.Register("CommandText", typeof(string), typeof(DashboardErrorOverlay), new PropertyMetadata(null));    
        
        /// <summary>
        /// ShowActionButton and HasHyperlink default to true, so they stay on unless set to false;
        /// the string and command properties default to null.
        /// </summary>
        public static readonly DependencyProperty ShowActionButtonProperty =
          DependencyProperty.Register("ShowActionButton", typeof(bool), typeof(DashboardErrorOverlay), new PropertyMetadata(true));

        public static readonly DependencyProperty HighlightTextProperty =
            DependencyProperty.Register("HighlightText", typeof(string), typeof(DashboardErrorOverlay), new PropertyMetadata(null));

        public static readonly DependencyProperty HighlightTextCommandProperty =
            DependencyProperty.Register("HighlightTextCommand", typeof(ICommand), typeof(DashboardErrorOverlay), new PropertyMetadata(null));

        public static readonly DependencyProperty HasHyperlinkProperty =
           DependencyProperty.Register("HasHyperlink", typeof(bool), typeof(DashboardErrorOverlay), new PropertyMetadata(true));

        public DashboardErrorOverlay()
        {
        }

        public string TitleText
        {
            set { SetValue(TitleTextProperty, value); }
            get { return (string)GetValue(TitleTextProperty); }
        }
        public string MessageText
        {
            set { SetValue(MessageTextProperty, value); }
            get { return (string)GetValue(MessageTextProperty); }
        }
        public ICommand Command
        {
            set { SetValue(CommandProperty, value); }
            get { return (ICommand)GetValue(CommandProperty); }
        }
        public string CommandText
        {
            set { SetValue(CommandTextProperty, value); }
            get { return (string)GetValue(CommandTextProperty); }
        }
        public bool ShowActionButton
        {
            set { SetValue(ShowActionButtonProperty, value); }
            get { return (bool)GetValue(ShowActionButtonProperty); }
        }
        public string HighlightText
        {
            set { SetValue(HighlightTextProperty, value); }
            get { return (string)GetValue(HighlightTextProperty); }
        }

        public ICommand HighlightTextCommand
        {
            set { SetValue(HighlightTextCommandProperty, value); }
            get { return (ICommand)GetValue(HighlightTextCommandProperty); }
        }
        public bool HasHyperlink
        {
            set { SetValue(HasHyperlinkProperty, value); }
            get { return (bool)GetValue(HasHyperlinkProperty); }
        }
    }
}
