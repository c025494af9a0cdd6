/*
 * Shows the user's workflows as either a full column list or a compact list, depending on window
 * width, with Initiated and Shared tabs, paging on scroll, and column sorting. Loaded builds a new
 * view model through LoadAsync and hooks the tab header; Unloaded unhooks it and resets the view
 * model. Every reload detaches the scroll listeners first and reattaches them afterwards, so
 * paging only runs once a load has finished. UpdateState picks a visual state from the item count
 * and IsCompact. SetCurrentSortAdorner keeps one sort arrow on the active column header and one on
 * the matching popup button.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using MeldaRix.Client.Core.Actions;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Ui.Controls;
using MeldaRix.Client.Windows.Ui.Extensions;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Ui.Resources;

namespace MeldaRix.Client.Windows.Ui.Windows
{
    public partial class WorkflowsWindow : BaseWindow
    {
        /// <summary>
        /// Remembered so the arrows from the last sort can be taken off before new ones go on.
        /// </summary>
        private GridViewColumnHeader previousSortColumn = null;
        private BetterButton previousSortPopupButton = null;
        private SortAdorner listViewSortAdorner = null;
        private SortAdorner listViewSortPopupAdorner = null;
        /// <summary>
        /// Found in the full list's visual tree on Loaded and stays null until then, which is why
        /// the listener methods check it.
        /// </summary>
        private ScrollViewer fullListScroller = null;

        /// <summary>
        /// WPF calls IsCompact_Changed only when the value actually changes, so repeated size
        /// changes on the same side of the threshold do nothing.
        /// </summary>
        public static readonly DependencyProperty IsCompactProperty =
            DependencyProperty.Register("IsCompact", typeof(bool), typeof(WorkflowsWindow),
                new PropertyMetadata(false, IsCompact_Changed));

        public WorkflowsWindow()
        {
            InitializeComponent();

            SizeChanged += Window_SizeChanged;

            Loaded += WorkflowsWindow_Loaded;
            Unloaded += WorkflowsWindow_Unloaded;
        }

        private void WorkflowsWindow_Unloaded(object sender, RoutedEventArgs e)
        {
            WorkflowsHeader.TabChanged -= WorkflowHeader_TabChanged;

            ViewModel?.Reset();
        }

        private void WorkflowsWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Must run before the scroller lookup below, because the full list has to be set up
            // before its visual children can be searched.
            GridView.Initialize(FullList);
            fullListScroller = FullList.FindVisualChild<ScrollViewer>();

            WorkflowsHeader.TabChanged += WorkflowHeader_TabChanged;

            LoadAsync().Forget();
        }

        public bool IsCompact
        {
            get { return (bool)GetValue(IsCompactProperty); }
            set { SetValue(IsCompactProperty, value); }
        }

        private static void IsCompact_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var window = (WorkflowsWindow)d;
            window.UpdateState();
            window.CompactList.Load().Forget();
        }

        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // For example, if CompactModeWidth is 600, a width of 599 switches to compact mode and
            // a width of 600 switches back to the full list.
            IsCompact = e.NewSize.Width < Globals.CompactModeWidth;
        }

        /// <summary>
        /// The tab is switched from the header's event, and there is no guard against overlapping
        /// loads if tabs change quickly.
        /// </summary>
        private async void WorkflowHeader_TabChanged(object sender, DashboardView e)
        {
            // Detached while the list is replaced, so scroll events from the reset and refill
            // cannot request extra pages.
            RemoveScrollListeners();
            ScrollToTop();

            switch (e)
            {
                case DashboardView.Initiated:
                    EmptyPrompt.Text = AppResources.Workflows_NoneInitiated;
                    AnalyticsService.SendTrackEvent(AnalyticsService.Events.Workflow.ViewInitiated);
                    await ViewModel.LoadInitiatedCommand.ExecuteAsync();
                    break;
                case DashboardView.Shared:
                    EmptyPrompt.Text = AppResources.Workflows_NoneShared;
                    AnalyticsService.SendTrackEvent(AnalyticsService.Events.Workflow.ViewShared);
                    await ViewModel.LoadSharedCommand.ExecuteAsync();
                    break;
            }
            // Checked after the load, so the offline message overrides the tab-specific empty
            // text.
            if (!AppService.UserConnectionService.IsUserConnected)
            {
                EmptyPrompt.Text = AppResources.Workflows_OfflineError;
            }
            AddScrollListeners();
            UpdateState();
        }

        /// <summary>
        /// Requests the next page once the bottom of the viewport comes within five items of the
        /// end of the loaded list.
        /// </summary>
        private void Scroller_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            double itemHeight = (double)System.Windows.Application.Current.Resources["WorkflowItemHeight"];

            var scroller = (ScrollViewer)sender;

            // Pixel position of the viewport's bottom edge, assuming every row has the
            // WorkflowItemHeight resource height.
            var beforeLast = scroller.VerticalOffset + scroller.ViewportHeight;

            // Example: with item height 40, offset 800 and viewport 400, 1200 / 40 = 30; with 35
            // workflows loaded, 30 >= 30, so the next page is fetched.
            if ((beforeLast / itemHeight) >= ViewModel.Workflows.Count - 5)
            {
                ViewModel.GetNextPage().Forget();
            }
        }

        protected WorkflowsViewModel ViewModel
        {
            get { return DataContext as WorkflowsViewModel; }
            set { DataContext = value; }
        }

        private void FullList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Copies the list's multi-selection into the view model; only the full list feeds
            // this.
            ViewModel.SelectedWorkflows.SyncWith(FullList.SelectedItems.OfType<WorkflowViewModel>());
        }

        private async void List_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            WorkflowViewModel vm;

            // The visible list is the one the user double-clicked, so its selection is used.
            if (FullList.Visibility == Visibility.Visible)
            {
                vm = FullList.SelectedItem as WorkflowViewModel;
            }
            else
            {
                vm = CompactList.SelectedItem as WorkflowViewModel;
            }

            if (vm == null)
            {
                return;
            }

            ViewModel.IsBusy = true;
            try
            {
                // Asks the server for the workflow's view link and opens it with the shell's
                // default handler.
                var link = await AppService.MeldaRixClient.Workflows.GetLink(vm.Workflow.url).ExecuteAsync();
                Process.Start(link.Link);
            }
            catch (Exception ex) when (!ex.IsConnectionError())
            {
                AppService.LoggingService.Error(ex, "Could not get approvals view link");
            }
            catch (Exception)
            {
                // Connection errors are not logged; the link simply isn't opened.
            }
            finally
            {
                // Reached after success and after any error, so IsBusy is always cleared.
                ViewModel.IsBusy = false;
            }
        }

        /// <summary>
        /// Resolved on first use and shared by all instances of the window.
        /// </summary>
        private static readonly Lazy<IAppService> AppServiceLazy = new Lazy<IAppService>(() =>
            Ioc.ServiceLocator.GetInstance<IAppService>());

        private static IAppService AppService => AppServiceLazy.Value;

        protected override AnalyticsPage Page
        {
            get { return AnalyticsPage.InitiatedWorkflows; }
        }

        protected override Grid BaseLayoutRoot
        {
            get { return RootLayout; }
        }

        /// <summary>
        /// Column headers carry their sort field in Tag, and headers without a Tag are not
        /// sortable.
        /// </summary>
        private async void GridViewColumnHeader_Click(object sender, RoutedEventArgs e)
        {
            var column = (GridViewColumnHeader)sender;

            if (column?.Tag == null)
            {
                return;
            }
            var sortBy = (string)column.Tag;

            ScrollToTop();
            await ViewModel.SortAsync(sortBy);

            // Updated after the sort finishes, so SetCurrentSortAdorner reads the view model's new
            // field and direction.
            SetCurrentSortAdorner(column);
        }

        private void ShowSortButton_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            SortPopup.IsOpen = true;
        }

        private void SortButton_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            SortPopup.IsOpen = false;

            // The Due button sorts by "Due", and every other button sorts by "LastStatusUpdate";
            // the sort is applied by simulating a click on the header with that tag.
            var sort = sender == SortDueButton ? "Due" : "LastStatusUpdate";
            var item = FullList.GetVisualChildren<GridViewColumnHeader>().First(i => i.Tag is string s && s == sort);
            GridViewColumnHeader_Click(item, null);
        }

        // Re-adds the sort adorner so it stays on top of the popup button's text.
        private void SortButton_Loaded(object sender, RoutedEventArgs e)
        {
            if (previousSortPopupButton == sender)
            {
                var layer = AdornerLayer.GetAdornerLayer(previousSortPopupButton);
                if (layer != null)
                {
                    layer.Remove(listViewSortPopupAdorner);
                    layer.Add(listViewSortPopupAdorner);
                }
            }
        }

        /// <summary>
        /// Shows the offline text up front, in case the load returns nothing.
        /// </summary>
        private async System.Threading.Tasks.Task LoadAsync()
        {
            if (!AppService.UserConnectionService.IsUserConnected)
            {
                EmptyPrompt.Text = AppResources.Workflows_OfflineError;
            }


            RemoveScrollListeners();

            // Each load replaces the DataContext with a new view model, so earlier state such as
            // the sort order does not carry over.
            ViewModel = new WorkflowsViewModel(AppService, Ioc.Messenger, Ioc.ViewModelService,
                Ioc.DispatcherService, Ioc.ServiceLocator.GetInstance<IIdentityService>());
            await ViewModel.LoadAsync();

            SetCurrentSortAdorner();
            AddScrollListeners();
            UpdateState();
        }

        private void RemoveScrollListeners()
        {
            if (fullListScroller != null)
            {
                fullListScroller.ScrollChanged -= Scroller_ScrollChanged;
            }

            CompactList.ScrollChanged -= Scroller_ScrollChanged;
        }

        private void AddScrollListeners()
        {
            if (fullListScroller != null)
            {
                // Removing first makes this idempotent, so calling it twice never attaches the
                // handler twice.
                fullListScroller.ScrollChanged -= Scroller_ScrollChanged;
                fullListScroller.ScrollChanged += Scroller_ScrollChanged;
            }

            CompactList.ScrollChanged -= Scroller_ScrollChanged;
            CompactList.ScrollChanged += Scroller_ScrollChanged;
        }

        private void ScrollToTop()
        {
            fullListScroller.ScrollToTop();
        }

        /// <summary>
        /// Returns early before the first view model exists; with items, the mode chooses between
        /// the compact and full views, and with none the empty state is shown.
        /// </summary>
        private void UpdateState()
        {
            if (ViewModel == null)
            {
                return;
            }

            if (ViewModel.Workflows.Count > 0)
            {
                VisualStateManager.GoToElementState(Container, IsCompact ? ShowingCompactListView.Name : ShowingFullListView.Name, true);
            }
            else
            {
                VisualStateManager.GoToElementState(Container, ShowingNoWorkflows.Name, true);
            }
        }

        /// <summary>
        /// With no column passed, the header is found by the view model's sort field, which falls
        /// back to "LastStatusUpdate" and ascending when there is no view model.
        /// </summary>
        private void SetCurrentSortAdorner(GridViewColumnHeader column = null)
        {
            var sortBy = ViewModel?.SortField ?? "LastStatusUpdate";
            var sortAscending = ViewModel == null || ViewModel.SortAscending;

            if (column == null)
            {
                column = FullList.GetVisualChildren<GridViewColumnHeader>()
                    .First(i => i.Tag is string s && s == sortBy);

                if (column == null)
                {
                    return;
                }
            }

            // Old arrows are removed first so only one header and one popup button show a
            // direction.
            if (previousSortColumn != null)
            {
                AdornerLayer.GetAdornerLayer(previousSortColumn).Remove(listViewSortAdorner);
            }

            if (previousSortPopupButton != null)
            {
                var layer = AdornerLayer.GetAdornerLayer(previousSortPopupButton);
                if (layer != null)
                {
                    layer.Remove(listViewSortPopupAdorner);
                }
            }

            listViewSortAdorner = new SortAdorner(column, column.FindVisualChild<TextBlock>(), sortAscending ? System.ComponentModel.ListSortDirection.Ascending : System.ComponentModel.ListSortDirection.Descending);
            AdornerLayer.GetAdornerLayer(column).Add(listViewSortAdorner);

            // Any sort field other than "Due" is shown on the Modified button.
            var previousButton = sortBy == "Due" ? SortDueButton : SortModifiedButton;

            listViewSortPopupAdorner = new SortAdorner(previousButton, previousButton.FindVisualChild<TextBlock>(), listViewSortAdorner.Direction);
            // The popup button may have no adorner layer yet; in that case no arrow is added here,
            // and SortButton_Loaded re-adds it once the button loads.
            AdornerLayer.GetAdornerLayer(previousButton)?.Add(listViewSortPopupAdorner);


            // Stored so the next call, and SortButton_Loaded, can find the adorners that are
            // currently shown.
            previousSortColumn = column;
            previousSortPopupButton = previousButton;
        }
    }
}
