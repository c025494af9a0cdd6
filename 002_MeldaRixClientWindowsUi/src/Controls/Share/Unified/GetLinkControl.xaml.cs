/*
 * Lists share links in a scrolling items control and reports anything that may change its layout
 * through SubControlsLayoutChanged. When a GetLinkControlViewModel arrives as DataContext, the
 * control gives it a scroll-to-end callback and listens to its link list. Changes to that list and
 * visibility flips of the add-link button, send button and error message are all forwarded.
 * Unloaded stops listening to the list.
 */
using MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified;
using System;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace MeldaRix.Client.Windows.Ui.Controls.Share.Unified
{
    public partial class GetLinkControl : ScrollingControl
    {
        public event EventHandler SubControlsLayoutChanged;

        public GetLinkControl()
        {
            InitializeComponent();

            DataContextChanged += GetLinkControl_DataContextChanged;
        }

        protected override ScrollViewer GetScrollViewer()
        {
            // Looks the viewer up by name inside the LinksItemControl template. This yields null
            // before the template is applied, which ScrollToEnd and the base class both tolerate.
            return this.LinksItemControl.Template.FindName("LinkScrollViewer", this.LinksItemControl) as ScrollViewer;
        }

        private void GetLinkControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (DataContext is GetLinkControlViewModel viewModel)
            {
                // ??= keeps a callback the view model already has, so assigning the same view
                // model again does not replace it.
                viewModel.ScrollToEnd ??= () =>
                {
                    GetScrollViewer()?.ScrollToEnd();
                };

                viewModel.LinkControlViewModelList.CollectionChanged += LinkControlViewModelList_CollectionChanged;
            }
        }

        private void LinkControlViewModelList_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // The original sender and collection change args are passed on unchanged.
            this.SubControlsLayoutChanged?.Invoke(sender, e);
        }

        private void AddLinkButton_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            this.SubControlsLayoutChanged?.Invoke(sender, EventArgs.Empty);
        }

        private void SendSpecificButton_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            this.SubControlsLayoutChanged?.Invoke(sender, EventArgs.Empty);
        }

        private void ErrorOccurredMessage_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            this.SubControlsLayoutChanged?.Invoke(sender, EventArgs.Empty);
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            if (DataContext is GetLinkControlViewModel viewModel)
            {
                viewModel.LinkControlViewModelList.CollectionChanged -= LinkControlViewModelList_CollectionChanged;
            }
        }
    }
}
