/*
 * Extends ListView with a ScrollAtEnd event, BetterListItem containers, and mouse handling for
 * double-clicks and clicks on empty space. The ScrollChanged subscription is added on Loaded and
 * removed on Unloaded, using a ScrollViewer found once and then cached. A click that lands on no
 * item clears the selection and focuses the list.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using MeldaRix.Client.Windows.Ui.Extensions;

namespace MeldaRix.Client.Windows.Ui.Controls
{
    public class BetterListView : ListView
    {
        private ScrollViewer scrollViewer;
        private ItemsPresenter itemsPresenter;

        public event EventHandler<ScrollChangedEventArgs> ScrollAtEnd;

        public BetterListView()
        {
            Loaded += OnLoaded;
            Unloaded += OnUnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs routedEventArgs)
        {
            if (ScrollViewer != null)
            {
                ScrollViewer.ScrollChanged += OnScrollChanged;
            }
        }

        private void OnUnLoaded(object sender, RoutedEventArgs routedEventArgs)
        {
            if (ScrollViewer != null)
            {
                ScrollViewer.ScrollChanged -= OnScrollChanged;
            }
        }

        /// <summary>
        /// ScrollAtEnd is raised whenever the vertical offset equals ScrollableHeight after any
        /// scroll change. Example: with ScrollableHeight 400, an offset of 400 raises it. When the
        /// content fits, both values are 0, so every scroll change raises it.
        /// </summary>
        private void OnScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            var scrollViewer = (ScrollViewer)sender;
            if (scrollViewer.VerticalOffset == scrollViewer.ScrollableHeight)
            {
                ScrollAtEnd?.Invoke(this, e);
            }
        }

        /// <summary>
        /// A double-click on a scroll bar part is marked handled before the base call raises
        /// MouseDoubleClick. Handlers that skip handled events then ignore it.
        /// </summary>
        protected override void OnMouseDoubleClick(MouseButtonEventArgs e)
        {
            var testresult = VisualTreeHelper.HitTest(this, e.GetPosition(this));
            if (testresult == null) { return; }

            if (IsScrollBar(testresult.VisualHit))
            {
                e.Handled = true;
            }

            base.OnMouseDoubleClick(e);
        }

        /// <summary>
        /// Mouse-ups whose source is the list itself are ignored. The selection is only cleared
        /// when the source lies outside every item container.
        /// </summary>
        protected override void OnMouseUp(MouseButtonEventArgs e)
        {
            if ((Equals(e.OriginalSource, this)))
            {
                return;
            }

            if (this.GetItemUnderMouse(e) == null)
            {
                ClearSelection();
                Keyboard.Focus(this);
            }
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new BetterListItem();
        }

        /// <summary>
        /// Items that are already BetterListItem instances are used as their own containers. Every
        /// other item gets a new BetterListItem.
        /// </summary>
        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            return (item is BetterListItem);
        }

        /// <summary>
        /// A Rectangle whose visual parent is a Thumb or RepeatButton counts as part of a scroll
        /// bar. Any other element does not.
        /// </summary>
        private static bool IsScrollBar(DependencyObject obj)
        {
            var rect = obj as Rectangle;
            if (rect != null)
            {
                var parent = VisualTreeHelper.GetParent(obj);
                return parent is Thumb || parent is RepeatButton;
            }

            return false;
        }

        private void ClearSelection()
        {
            if (this.SelectionMode == SelectionMode.Single)
            {
                this.SelectedItem = null;
            }
            else
            {
                this.SelectedItems.Clear();
            }
        }

        private ScrollViewer ScrollViewer
        {
            get
            {
                return scrollViewer ?? (scrollViewer = this.FindVisualChild<ScrollViewer>(1));
            }
        }

        private ItemsPresenter ItemsPresenter
        {
            get
            {
                return itemsPresenter ?? (itemsPresenter = this.FindVisualChild<ItemsPresenter>(1));
            }
        }

        /// <summary>
        /// The method climbs logical parents until it reaches a Visual, then maps that to its item
        /// container. It returns that container's DataContext, or null if there is no Visual
        /// ancestor or no container.
        /// </summary>
        private object GetItemUnderMouse(RoutedEventArgs e)
        {
            var dependencyObject = e.OriginalSource as DependencyObject;
            if (dependencyObject == null) { return null; }

            while (true)
            {
                while (!(dependencyObject is Visual))
                {
                    dependencyObject = LogicalTreeHelper.GetParent(dependencyObject);
                    if (dependencyObject == null) { return null; }
                }

                var listViewItem = this.ContainerFromElement((Visual)dependencyObject) as ListViewItem;
                return listViewItem?.DataContext;
            }
        }
    }
}
