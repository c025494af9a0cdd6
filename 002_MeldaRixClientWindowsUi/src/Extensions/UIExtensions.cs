/*
 * Extension helpers for WPF elements: type checks, searches up and down the visual and logical
 * trees, bounds and hit tests, item container lookup, resource-reference inspection and rendering
 * an element to a bitmap. The tree helpers recurse through VisualTreeHelper or
 * FrameworkElement.Parent and return null, default or false once the top or the leaves are reached
 * without a match. GetBitmapRepresentation temporarily forces the element's transform, opacity and
 * layout, renders it and puts the properties back. AnimatedTransition calls it twice to capture
 * before and after snapshots, then animates those images in an adorner laid over the hidden live
 * element.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using System.Windows.Threading;
using MeldaRix.Client.Windows.Ui.Controls;
using MeldaRix.Client.Windows.Ui.Enums;
using MeldaRix.Client.Windows.Ui.Windows;

namespace MeldaRix.Client.Windows.Ui.Extensions
{
    public static class UIExtensions
    {
        /// <summary>
        /// Unlike the as operator, this throws InvalidCastException instead of returning null when
        /// val is not a T; a null val also throws, because null is never a T.
        /// </summary>
        public static T Cast<T>(this DependencyObject val) where T : class
        {
            if(val is T)
            {
                return val as T;
            }

            throw new InvalidCastException();
        }

        /// <summary>
        /// childOccurance is 1-based: 1 returns the first match in depth-first order, 2 the second,
        /// and so on. Zero or a negative value never matches, because the count is already 1 when
        /// it is first compared, so the result is null.
        /// </summary>
        public static T FindVisualChild<T>(this DependencyObject obj, int childOccurance = 1) where T : DependencyObject
        {
            int delay = 0;
            return FindVisualChild<T>(obj, childOccurance, ref delay);
        }

        /// <summary>
        /// Searches depth first in child order, and the ref count is shared across the whole
        /// recursion. A child that is a T is counted, but its own descendants are not searched. For
        /// example, with children A (a T) and B (a panel holding C, a T), an occurrence of 2 counts
        /// A, descends into B and returns C.
        /// </summary>
        private static T FindVisualChild<T>(DependencyObject obj, int childOccurance, ref int delay) where T : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(obj, i);

                if (child is T)
                {
                    delay++;
                    if (delay == childOccurance)
                    {
                        return (T)child;
                    }
                }
                else
                {
                    T childOfChild = FindVisualChild<T>(child, childOccurance, ref delay);
                    if (childOfChild != null)
                    {
                        return childOfChild;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Lazily yields every descendant of type T in depth-first pre-order. Unlike
        /// FindVisualChild, it also searches below matching children, so nested T elements are all
        /// returned.
        /// </summary>
        public static IEnumerable<T> GetVisualChildren<T>(this DependencyObject parent) where T : DependencyObject
        {
            var childrenCount = VisualTreeHelper.GetChildrenCount(parent);

            for (var childNumber = 0; childNumber < childrenCount; ++childNumber)
            {
                var child = VisualTreeHelper.GetChild(parent, childNumber);
             
                if (child is T)
                {
                    yield return (T)child;            
                }
             
                foreach (var item in GetVisualChildren<T>(child))
                {
                    yield return item;
                }
            }
        }

        /// <summary>
        /// Returns the nearest visual ancestor of type T, never val itself, or default(T) (null for
        /// reference types) once the root is passed.
        /// </summary>
        public static T GetVisualParent<T>(this DependencyObject val)
        {
            DependencyObject dependencyObject = VisualTreeHelper.GetParent(val);
            if(dependencyObject != null)
            {
                if (dependencyObject is T t)
                {
                    return t;
                }

                return dependencyObject.GetVisualParent<T>();
            }

            return default(T);
        }

        /// <summary>
        /// Compares each visual ancestor by reference; val itself is not compared, so calling this
        /// with val as its own parent returns false.
        /// </summary>
        public static bool HasVisualParent(this DependencyObject val, DependencyObject visualParent)
        {
            DependencyObject dependencyObject = VisualTreeHelper.GetParent(val);
            if(dependencyObject != null)
            {
                if(dependencyObject == visualParent)
                {
                    return true;
                }

                return dependencyObject.HasVisualParent(visualParent);
            }

            return false;
        }

        /// <summary>
        /// Walks the logical Parent chain, not the visual tree, and stops at the first parent that
        /// is not a FrameworkElement. Passing null returns true once the chain reaches a
        /// FrameworkElement with no parent.
        /// </summary>
        public static bool HasParent(this FrameworkElement val, DependencyObject parent)
        {
            if(val.Parent == parent)
            {
                return true;
            }

            if(val.Parent is FrameworkElement frameworkElement)
            {
                return frameworkElement.HasParent(parent);
            }

            return false;
        }

        /// <summary>
        /// True only if otherElement is a visual descendant and both corners of its bounds, mapped
        /// into val's coordinates, fall within val's actual size, edges included. For example, in a
        /// 100x100 val, a 20x20 child at (90,10) has its bottom-right corner at (110,30), so the
        /// result is false.
        /// </summary>
        public static bool ContainsElement(this FrameworkElement val, FrameworkElement otherElement)
        {
            if(otherElement == null || !val.IsAncestorOf(otherElement))
            {
                return false;
            }

            var bounds = otherElement.TransformToAncestor(val).TransformBounds(new Rect(0.0, 0.0, otherElement.ActualWidth, otherElement.ActualHeight));
            var boundsTop = new Rect(0.0, 0.0, val.ActualWidth, val.ActualHeight);
            return boundsTop.Contains(bounds.TopLeft) && boundsTop.Contains(bounds.BottomRight);
        }

        /// <summary>
        /// Tests the click point, taken relative to val, against val's RenderSize with every edge
        /// included; a null args gives false.
        /// </summary>
        public static bool IsMousePointInside(this UIElement val, MouseButtonEventArgs args)
        {
            if(args != null)
            {
                Point pointMouse = args.GetPosition(val);
                if (pointMouse.X >= 0 && pointMouse.X <= val.RenderSize.Width && pointMouse.Y >= 0 && pointMouse.Y <= val.RenderSize.Height)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns null for an index out of range. Without createContainerIfNeeded, a virtualized
        /// item that has no realized container also returns null. With it, the generator starts at
        /// the item's position, and one container is generated and prepared on the spot.
        /// </summary>
        public static ListBoxItem GetItemContainerAtIndex(this ListBox val, int itemIndex, bool createContainerIfNeeded = false)
        {
            if(itemIndex < 0 || itemIndex >= val.Items.Count)
            {
                return null;
            }

            var item = val.ItemContainerGenerator.ContainerFromIndex(itemIndex) as ListBoxItem;
            if(item == null && createContainerIfNeeded)
            {
                IItemContainerGenerator generator = val.ItemContainerGenerator;
                if(generator != null)
                {
                    GeneratorPosition itemPosition = generator.GeneratorPositionFromIndex(itemIndex);
                    // Generation happens inside the StartAt scope, which is closed before the
                    // container is prepared.
                    using (generator.StartAt(itemPosition, GeneratorDirection.Forward, true))
                    {
                        item = generator.GenerateNext() as ListBoxItem;
                    }

                    generator.PrepareItemContainer(item);
                }
            }

            return item;
        }

        /// <summary>
        /// Reads only dp's local value, so a value that comes from a style or inheritance is not
        /// found and the result is null. A local resource reference is turned back into a
        /// DynamicResourceExtension; if the conversion yields anything else, the as cast gives
        /// null.
        /// </summary>
        public static DynamicResourceExtension GetDynamicResourceBinding(this DependencyObject d, DependencyProperty dp)
        {
            var converter = new ResourceReferenceExpressionConverter();
            object value = null;

            var enumerator = d.GetLocalValueEnumerator();
            while(enumerator.MoveNext())
            {
                if(enumerator.Current.Property == dp)
                {
                    value = enumerator.Current.Value;
                    break;
                }
            }

            if(value == null)
            {
                return null;
            }

            return converter.ConvertTo(value, typeof(MarkupExtension)) as DynamicResourceExtension;
        }

        /// <summary>
        /// Euclidean distance; for example, from (0,0) to (3,4) the result is 5.
        /// </summary>
        public static double Distance(this Point a, Point b)
        {
            return Math.Sqrt(((b.X - a.X) * (b.X - a.X)) + ((b.Y - a.Y) * (b.Y - a.Y)));
        }

        /// <summary>
        /// Reads the non-public KeepAliveRoot property by reflection. Returns null when the entry's
        /// runtime type has no such property or its value is not a Page.
        /// </summary>
        public static Page ToPage(this JournalEntry entry)
        {
            PropertyInfo property = entry.GetType().GetProperty("KeepAliveRoot", BindingFlags.NonPublic | BindingFlags.Instance);
            if(property == null)
            {
                return null;
            }

            return property.GetValue(entry) as Page;
        }

        /// <summary>
        /// Renders the UI element into a <see cref="BitmapSource"/> instance.
        /// </summary>
        ///<param name="parent">The UI element to render.</param>
        /// <param name="renderTransformOverride">Forces a given <see cref="Transform" /> as this element's
        /// <see cref="UIElement.RenderTransform" /> when rendering.</param>
        /// <param name="renderOpacity">If this value is non-negative, it is used to force the Opacity property
        /// of this element to be a certain value while rendering.</param>
        /// <returns>Returns the <see cref="BitmapSource"/> representation of the UI element.</returns>
        public static BitmapSource GetBitmapRepresentation(this FrameworkElement parent, Transform renderTransformOverride = null, double renderOpacity = -1)
        {
            // Bitmap DPI follows the screen scale factor; for example, a factor of 1.5 gives 144
            // DPI.
            double dpiX = WindowPositioner.DpiScaleFactor.X * 96.0;
            double dpiY = WindowPositioner.DpiScaleFactor.Y * 96.0;
            RenderTargetBitmap source;
            try
            {
                // The pixel size is the actual size truncated to whole numbers. A COMException
                // while creating the bitmap makes the method return null before any element
                // property is touched.
                source = new RenderTargetBitmap((int)parent.ActualWidth, (int)parent.ActualHeight, dpiX, dpiY, PixelFormats.Default);
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                return null;
            }

            Transform renderTransform = null;
            if(renderTransformOverride != null)
            {
                // The current transform is saved only when an override is given, and it is put
                // back after rendering.
                renderTransform = parent.RenderTransform;
                parent.RenderTransform = renderTransformOverride;
            }

            var viewSize = new Size(parent.ActualWidth, parent.ActualHeight);
            // Lays the element out at its own size at the origin, so the render captures it from
            // (0,0) rather than at its offset inside its parent.
            parent.Measure(viewSize);
            parent.Arrange(new Rect(viewSize));

            double opacity = parent.Opacity;
            if (renderOpacity >= 0)
            {
                // The opacity is capped at 1; the default of -1 leaves it unchanged, and the saved
                // value is put back after rendering.
                parent.Opacity = Math.Min(renderOpacity, 1);
            }

            source.Render(parent);

            if(renderOpacity >= 0)
            {
                parent.Opacity = opacity;
            }

            if(renderTransform != null)
            {
                parent.RenderTransform = renderTransform;
            }

            // Opacity and transform are restored before this final layout pass, so the pass runs
            // with the element's own values.
            parent.Measure(new Size(0, 0));
            parent.Arrange(new Rect(0, 0, 0, 0));
            parent.UpdateLayout();
            return source;
        }

        /// <summary>
        /// Peforms an animated transition on an element using a pair of before and after
        /// snapshots of the element. The changes parameter specifies the changes that
        /// should be made for the transition. Attempting to nest animated transitions
        /// leads to undefined behavior.
        /// </summary>
        public static Storyboard AnimatedTransition(this FrameworkElement val, TimeSpan duration, TimeSpan delay, FrameworkElementTransitionOption option, Action changes, Action<Storyboard, bool> completion = null)
        {
            // The storyboard is returned at once but is still empty; its animations are added and
            // started on later dispatcher turns. With no adorner layer, or with a null before
            // snapshot, changes is never invoked and completion receives false right away.
            var adornerLayer = AdornerLayer.GetAdornerLayer(val);
            double startingOpacity = val.Opacity;
            var sb = new Storyboard();
            // Every exit path ends here. It restores the opacity captured at the start, because
            // the element is hidden at 0 while the snapshots show, and passes the same storyboard
            // and a success flag to completion.
            Action<bool> finish = finishedSuccessfully =>
            {
                val.Opacity = startingOpacity;
                if(completion != null)
                {
                    completion(sb, finishedSuccessfully);
                }
            };

            if(adornerLayer != null)
            {
                // A transparent, clipping grid the size of the element holds both snapshots in the
                // adorner, so sliding images are cut off at the element's edges.
                var contentGrid = new Grid();
                contentGrid.ClipToBounds = true;
                contentGrid.Background = new SolidColorBrush(Colors.Transparent);
                contentGrid.Width = val.ActualWidth;
                contentGrid.Height = val.ActualHeight;

                var adornerContentPresenter = new AdornerContentPresenter(val);
                adornerContentPresenter.Content = contentGrid;

                // An empty TransformGroup and an opacity of 1 make the snapshot untransformed and
                // fully opaque, even if the element is mid-animation.
                BitmapSource beforeChangesBitmap = GetBitmapRepresentation(val, new TransformGroup(), 1);
                if(beforeChangesBitmap != null)
                {
                    var beforeChangesImage = new Image();
                    beforeChangesImage.Source = beforeChangesBitmap;
                    beforeChangesImage.Stretch = Stretch.None;

                    var beforeChangesBorder = new Border();
                    beforeChangesBorder.Child = beforeChangesImage;
                    beforeChangesBorder.Background = new SolidColorBrush(Colors.Transparent);
                    contentGrid.Children.Add(beforeChangesBorder);

                    adornerLayer.Add(adornerContentPresenter);

                    // Hides the live element, so only the before image shows while changes are
                    // applied underneath.
                    val.Opacity = 0;

                    // Three nested dispatches at Loaded priority: the first applies changes, the
                    // next takes the after snapshot once layout has run, and the last builds and
                    // starts the animations once the new image is in the grid.
                    val.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        changes();

                        val.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            // Take another bitmap (the after-state) once changes have been applied
                            BitmapSource afterChangesBitmap = GetBitmapRepresentation(val, new TransformGroup(), 1);

                            if(afterChangesBitmap != null)
                            {
                                var afterChangesImage = new Image();
                                afterChangesImage.Source = afterChangesBitmap;
                                afterChangesImage.Stretch = Stretch.None;

                                var afterChangesBorder = new Border();
                                afterChangesBorder.Child = afterChangesImage;
                                afterChangesBorder.Background = new SolidColorBrush(Colors.Transparent);
                                afterChangesBorder.Opacity = 0;
                                // Inserted at index 0 so it lies beneath the before image. It
                                // starts at opacity 0, and each push option then makes it visible
                                // at its starting offset.
                                contentGrid.Children.Insert(0, afterChangesBorder);

                                val.Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    // Each animation sets only a To value, so it starts from the
                                    // property's current value. FillBehavior.Stop drops the
                                    // animated value when the animation ends.
                                    Action<FrameworkElement, PropertyPath, double> add = (element, propertyPath, endValue) =>
                                    {
                                        var animation = new DoubleAnimation()
                                        {
                                            To = endValue,
                                            EasingFunction = new QuadraticEase() { EasingMode = EasingMode.EaseInOut },
                                            Duration = new Duration(duration),
                                            FillBehavior = FillBehavior.Stop,
                                            BeginTime = delay
                                        };

                                        Storyboard.SetTarget(animation, element);
                                        Storyboard.SetTargetProperty(animation, propertyPath);
                                        sb.Children.Add(animation);
                                    };

                                    switch(option)
                                    {
                                        case FrameworkElementTransitionOption.PushFromBottomToTop:
                                        case FrameworkElementTransitionOption.PushFromTopToBottom:
                                            var beginTransform = new TranslateTransform(0.0, 0.0);
                                            beforeChangesBorder.RenderTransform = beginTransform;
                                            beforeChangesBorder.Opacity = 1;

                                            // For example, with PushFromBottomToTop and a 200-high
                                            // grid, the after image starts at Y=200 and moves to 0
                                            // while the before image moves to -200, so the new
                                            // content pushes up from the bottom.
                                            var endTransform = new TranslateTransform(0.0, contentGrid.ActualHeight * (option == FrameworkElementTransitionOption.PushFromBottomToTop ? 1 : -1));
                                            afterChangesBorder.RenderTransform = endTransform;
                                            afterChangesBorder.Opacity = 1;

                                            PropertyPath yTransformProperty = new PropertyPath("(FrameworkElement.RenderTransform).(TranslateTransform.Y)");
                                            add(beforeChangesBorder, yTransformProperty, contentGrid.ActualHeight * (option == FrameworkElementTransitionOption.PushFromBottomToTop ? -1 : 1));

                                            add(afterChangesBorder, yTransformProperty, 0);
                                            break;
                                        case FrameworkElementTransitionOption.PushFromRightToLeft:
                                        case FrameworkElementTransitionOption.PushFromLeftToRight:
                                            var beginTransform2 = new TranslateTransform(0.0, 0.0);
                                            beforeChangesBorder.RenderTransform = beginTransform2;
                                            beforeChangesBorder.Opacity = 1;

                                            // For example, with PushFromRightToLeft and a 300-wide
                                            // grid, the after image starts at X=300 and moves to 0
                                            // while the before image moves to -300.
                                            var endTransform2 = new TranslateTransform(contentGrid.ActualWidth * (option == FrameworkElementTransitionOption.PushFromRightToLeft ? 1 : -1), 0);
                                            afterChangesBorder.RenderTransform = endTransform2;
                                            afterChangesBorder.Opacity = 1;

                                            PropertyPath xTransformProperty = new PropertyPath("(FrameworkElement.RenderTransform).(TranslateTransform.X)");
                                            add(beforeChangesBorder, xTransformProperty, contentGrid.ActualWidth * (option == FrameworkElementTransitionOption.PushFromRightToLeft ? -1 : 1));
                                            add(afterChangesBorder, xTransformProperty, 0);
                                            break;
                                        default:
                                            // Any other option cross-fades from the starting
                                            // opacities of 1 for the before image and 0 for the
                                            // after image.
                                            var opacityProperty = new PropertyPath(Panel.OpacityProperty);
                                            add(beforeChangesBorder, opacityProperty, 0);
                                            add(afterChangesBorder, opacityProperty, 1);
                                            break;
                                    }

                                    // Because the animations stop instead of holding, Completed
                                    // sets the final opacities by hand so the last frame stays
                                    // put. Removing the adorner and calling finish are left to a
                                    // later dispatch.
                                    sb.FillBehavior = FillBehavior.Stop;
                                    sb.Completed += (s, args) =>
                                    {
                                        beforeChangesBorder.Opacity = 0;
                                        afterChangesBorder.Opacity = 1;

                                        val.Dispatcher.BeginInvoke(new Action(() =>
                                        {
                                            adornerLayer.Remove(adornerContentPresenter);
                                            finish(true);
                                        }));
                                    };

                                    // Starts the storyboard as controllable with val as the
                                    // containing object, so the returned storyboard can pause or
                                    // stop it against val.
                                    sb.Begin(val, true);
                                }), DispatcherPriority.Loaded);
                            }
                            else
                            {
                                finish(false);
                            }
                        }), DispatcherPriority.Loaded);
                    }), DispatcherPriority.Loaded);
                }
                else
                {
                    finish(false);
                }
            }
            else
            {
                finish(false);
            }

            return sb;
        }
    }
}
