/*
 * Base for controls that let the user drag their list with the left mouse button and that report
 * the scroll position to a ScrollingViewModelBase. Subclasses supply the scroll viewer.
 */
using MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MeldaRix.Client.Windows.Ui.Controls.Share.Unified
{
    public abstract class ScrollingControl : UserControl
    {
        protected Point lastMousePosition;

        protected abstract ScrollViewer GetScrollViewer();

        protected void ItemsControl_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            var itemsControl = sender as ItemsControl;
            if (itemsControl != null)
            {
                var position = e.GetPosition(itemsControl);

                if (e.LeftButton == MouseButtonState.Pressed)
                {
                    var scrollViewer = GetScrollViewer();
                    if (scrollViewer != null)
                    {
                        // Content follows the pointer: if the last Y was 100 and is now 80, the
                        // offset grows by 20.
                        scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset + (lastMousePosition.Y - position.Y));
                    }
                }

                // Stored on every move, pressed or not, so the first drag step measures from where
                // the pointer really was.
                lastMousePosition = position;
            }
        }

        protected void ScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            var scrollViewer = sender as ScrollViewer;

            if (scrollViewer != null && this.DataContext is ScrollingViewModelBase viewModel)
            {
                // Sends both the offset and the scrollable height. Nothing runs if the view model
                // has no command.
                viewModel.OnScrollChangedCommand?.Execute(new ScrollingViewModelBase.OnScrollChangedParameters()
                {
                    VerticalOffset = scrollViewer.VerticalOffset,
                    ScrollableHeight = scrollViewer.ScrollableHeight
                });
            }
        }
    }
}
