/*
 * Shows a drag-and-drop overlay (adorner) on top of the selected-items list of an
 * UploadExternalFilesViewModel while that list is empty, and hides it once items are present. The
 * constructor builds the adorner and a DragDropTarget over DropContainer. The DataContextChanged,
 * Loaded and Unloaded handlers keep one SelectedItemsChanged subscription on the current view
 * model, and each change toggles the overlay through the target's ManualShow flag. Files come in
 * either by dropping or through a WinForms open-file dialog, and the chosen paths are passed to
 * the view model's AddPaths. The browse button shows the overlay on its first three clicks,
 * counted in saved UI settings, and opens the dialog after that.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Commands;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Windows.Ui.Controls.DragDrop;
using MeldaRix.Client.Windows.Ui.Enums;
using MeldaRix.Client.Windows.Ui.Helpers;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Ui.Services;
using MeldaRix.Client.Windows.Ui.ViewModels;
using Forms = System.Windows.Forms;

namespace MeldaRix.Client.Windows.Ui.Controls.Share
{
    public partial class ShareDropControl
    {
        public static readonly DependencyProperty ListPaddingProperty = DependencyProperty.Register("ListPadding",
            typeof(Thickness), typeof(ShareDropControl));

        public static readonly DependencyProperty OrientationProperty = DependencyProperty.Register("Orientation",
            typeof(Orientation), typeof(ShareDropControl), new PropertyMetadata(Orientation.Vertical));

        public static readonly DependencyProperty AdornerStyleProperty =
            DependencyProperty.Register("AdornerStyle", typeof(Style), typeof(ShareDropControl),
                new PropertyMetadata(null, AdornerStyle_Changed));

        public static readonly DependencyProperty ShowListSeparatorProperty =
            DependencyProperty.Register("ShowListSeparator", typeof(bool), typeof(ShareDropControl),
                new PropertyMetadata(false));

        public static readonly DependencyProperty ShareTypeProperty = DependencyProperty.Register("ShareActionType",
            typeof(ShareActionType), typeof(ShareDropControl), new PropertyMetadata(ShareActionType.Email));

        public static readonly DependencyProperty AdornerMarginProperty = DependencyProperty.Register("AdornerMargin", typeof(Thickness), typeof(ShareDropControl), new PropertyMetadata(new Thickness(30)));

        /// <summary>
        /// Wraps DropContainer together with dropAdorner, and its ManualShow flag is set before
        /// each Show or Hide call in this class.
        /// </summary>
        private readonly DragDropTarget dropTarget;
        private readonly DragDropAdorner dropAdorner;
        /// <summary>
        /// Resolved through the service locator on first use, so nothing is looked up until a
        /// selection change has to be marshalled to the UI thread.
        /// </summary>
        private readonly Lazy<IUIDispatcherService> dispatcherService;

        public ShareDropControl()
        {
            this.DataContextChanged += this.ShareDropControl_DataContextChanged;
            this.Loaded += this.ShareDropControl_Loaded;
            this.Unloaded += this.ShareDropControl_Unloaded;

            this.InitializeComponent();

            this.dispatcherService = new Lazy<IUIDispatcherService>(() => ServiceLocator.Current.GetInstance<IUIDispatcherService>());

            // The default look comes from the "ShareDragDropAdorner" resource, and
            // AdornerStyle_Changed falls back to this same key. Clicking the adorner's command
            // opens the file dialog.
            this.dropAdorner = new DragDropAdorner
            {
                Style = this.FindResource("ShareDragDropAdorner") as Style, ClickCommand = new AsyncRelayCommand(this.ShowFileDialog),
            };

            this.dropAdorner.MouseLeftButtonDown += this.DropTarget_MouseLeftButtonDown;
            // Binds to this control's own Orientation property so the adorner follows whatever
            // layout the host sets.
            this.dropAdorner.SetBinding(DragDropAdorner.OrientationProperty, new Binding("Orientation")
            {
                Source = this,
            });

            this.dropTarget = new DragDropTarget(this.DropContainer, this.dropAdorner, true) { DroppableResolutionMode = DroppableResolutionMode.Simple };
            // The overlay is visible from the start, before any view model has reported its
            // selection.
            this.dropTarget.Show();

            // Defaults to true and becomes the dialog's Multiselect setting in ShowFileDialog.
            this.SupportsMultipleItems = true;
        }

        public bool SupportsMultipleItems { get; set; }

        /// <summary>
        /// WPF can raise Loaded more than once, so the handler is removed before it is added to
        /// keep a single subscription. The adorner's Padding is copied from AdornerMargin here.
        /// </summary>
        private void ShareDropControl_Loaded(object sender, RoutedEventArgs e)
        {
            this.dropAdorner.Padding = this.AdornerMargin;
            if (this.DataContext is UploadExternalFilesViewModel vm)
            {
                vm.SelectedItemsChanged -= this.SelectedItemsChanged;
                vm.SelectedItemsChanged += this.SelectedItemsChanged;
            }
        }

        private void ShareDropControl_Unloaded(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is UploadExternalFilesViewModel vm)
            {
                vm.SelectedItemsChanged -= this.SelectedItemsChanged;
            }
        }

        /// <summary>
        /// Moves the SelectedItemsChanged subscription from the old view model to the new one, and
        /// binds the adorner's ShowCommand to the new model's CanUploadToDestination.
        /// </summary>
        private void ShareDropControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue is UploadExternalFilesViewModel oldVm)
            {
                oldVm.SelectedItemsChanged -= this.SelectedItemsChanged;
            }

            if (e.NewValue is UploadExternalFilesViewModel vm)
            {
                vm.SelectedItemsChanged -= this.SelectedItemsChanged;
                vm.SelectedItemsChanged += this.SelectedItemsChanged;

                var binding = new Binding(nameof(UploadExternalFilesViewModel.CanUploadToDestination))
                {
                    Source = vm
                };

                this.dropAdorner.SetBinding(DragDropAdorner.ShowCommandProperty, binding);
            }
        }

        /// <summary>
        /// The collection event may arrive off the UI thread, so the work is marshalled first. The
        /// view model is taken from sender, not DataContext. For example, removing the last item
        /// makes Count 0, so ManualShow becomes true and the overlay is shown with the opaque
        /// brush. Adding the first item sets ManualShow to false and hides it.
        /// </summary>
        private void SelectedItemsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            this.dispatcherService.Value.CheckBeginInvokeOnUI(() =>
            {
                this.dropTarget.ManualShow = ((UploadExternalFilesViewModel)sender).SelectedItems.Count == 0;
                if (this.dropTarget.ManualShow)
                {
                    this.ShowDropAdorner();
                }
                else
                {
                    this.dropTarget.Hide();
                }
            });
        }

        /// <summary>
        /// Shows the overlay only when the list is empty. When items exist, ManualShow is cleared
        /// but the overlay is not hidden, so whatever is currently shown stays as it is.
        /// </summary>
        public void ShowDragDropAdorner()
        {
            this.dropTarget.ManualShow = this.ViewModel.SelectedItems.Count == 0;
            if (this.dropTarget.ManualShow)
            {
                this.ShowDropAdorner();
            }
        }

        public void HideDragDropAdorner()
        {
            this.dropTarget.Hide();
        }

        /// <summary>
        /// With items in the list, a translucent brush lets the list show through. With an empty
        /// list, the plain brush is used. The browse button calls this path even when items are
        /// present.
        /// </summary>
        private void ShowDropAdorner()
        {
            if (this.ViewModel.SelectedItems.Any())
            {
                this.dropAdorner.Background = this.FindResource("DragDropTranslucentBackgroundBrush") as SolidColorBrush;
            }
            else
            {
                this.dropAdorner.Background = this.FindResource("DragDropBackgroundBrush") as SolidColorBrush;
            }

            this.dropTarget.Show();
        }

        /// <summary>
        /// Casts directly, so it assumes DataContext is an UploadExternalFilesViewModel. Any other
        /// type throws, and a missing DataContext gives null.
        /// </summary>
        private UploadExternalFilesViewModel ViewModel
        {
            get => (UploadExternalFilesViewModel)this.DataContext;
            set => this.DataContext = value;
        }

        private void DropTarget_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // If we have no data in the drag and drop control that is blocking the selected item list we don't want to hide it.
            if (this.DataContext is UploadExternalFilesViewModel vm && vm.SelectedItems.Count == 0)
            {
                return;
            }

            // ManualShow is cleared so the overlay stays hidden until a selection change or the
            // browse button shows it again.
            this.dropTarget.ManualShow = false;
            this.dropTarget.Hide();
        }

        /// <summary>
        /// The count is saved in UI settings and survives restarts, and TryGetValue leaves it at 0
        /// when the key is missing. Clicks with count 0, 1 and 2 show the overlay and store 1, 2
        /// and 3. From the fourth click on, the count is 3 and the dialog opens directly.
        /// </summary>
        private async void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            SettingsProvider.UISettings.TryGetValue("ShareUploadButtonCount", out int count);
            if (count < 3)
            {
                this.dropTarget.ManualShow = true;
                this.ShowDropAdorner();
                SettingsProvider.UISettings["ShareUploadButtonCount"] = ++count;
                SettingsProvider.UISettings.Save();
            }
            else
            {
                this.dropTarget.ManualShow = false;
                await this.ShowFileDialog();
            }
        }

        /// <summary>
        /// The WinForms dialog is modal. AddPaths runs only when the user confirms with OK, and
        /// FileNames holds one entry when Multiselect is off.
        /// </summary>
        private async Task ShowFileDialog()
        {
            var fileDialog = new Forms.OpenFileDialog
            {
                Multiselect = this.SupportsMultipleItems,
                Filter = AppResources.ExecuteUploadCommand_All_files,
                Title = AppResources.ExecuteUploadCommand_Select_Files,
                CheckFileExists = true,
                CheckPathExists = true,
                ValidateNames = true
            };

            if (fileDialog.ShowDialog() == Forms.DialogResult.OK)
            {
                await this.ViewModel.AddPaths(fileDialog.FileNames);
            }
        }

        public Thickness ListPadding
        {
            get => (Thickness)this.GetValue(ListPaddingProperty);
            set => this.SetValue(ListPaddingProperty, value);
        }

        /// <summary>
        /// Gets or sets the orientation of the drop control.
        /// </summary>
        public Orientation Orientation
        {
            get => (Orientation)this.GetValue(OrientationProperty);
            set => this.SetValue(OrientationProperty, value);
        }

        /// <summary>
        /// Gets or sets AdornerStyle.
        /// </summary>
        public Style AdornerStyle
        {
            get => (Style)this.GetValue(AdornerStyleProperty);
            set => this.SetValue(AdornerStyleProperty, value);
        }

        private static void AdornerStyle_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = (ShareDropControl)d;
            // A null AdornerStyle restores the default resource style. Unlike the Loaded handler,
            // this sets the control's own Padding rather than the adorner's.
            control.dropAdorner.Style = control.AdornerStyle ?? control.FindResource("ShareDragDropAdorner") as Style;
            control.Padding = control.AdornerMargin;
        }

        public bool ShowListSeparator
        {
            get => (bool)this.GetValue(ShowListSeparatorProperty);
            set => this.SetValue(ShowListSeparatorProperty, value);
        }

        public ShareActionType ShareActionType
        {
            get => (ShareActionType)this.GetValue(ShareTypeProperty);
            set => this.SetValue(ShareTypeProperty, value);
        }

        /// <summary>
        /// Hides the overlay without touching ManualShow, so the next selection change can show it
        /// again.
        /// </summary>
        private void SelectedItemsList_OnHideDragDrop(object sender, EventArgs e)
        {
            this.dropTarget.Hide();
        }

        /// <summary>
        /// Gets or sets the AdornerMargin.
        /// </summary>
        public Thickness AdornerMargin
        {
            get => (Thickness)this.GetValue(AdornerMarginProperty);
            set => this.SetValue(AdornerMarginProperty, value);
        }
    }
}
