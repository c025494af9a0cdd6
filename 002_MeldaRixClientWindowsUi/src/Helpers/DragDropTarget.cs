/*
 * Turns a WPF element into a drop zone that, during a drag, shows an overlay adorner and a
 * cursor-following adorner, and hands drops to an IDragDroppable view model or the Drop event. The
 * drag handlers sit either on the target or, in manual-show mode with an overlay, on the overlay
 * adorner itself, and ManualShow changes move them between the two. On enter and over, AllowDrop
 * combines IsAllowedDataCheck with the IDragDroppable resolved by DroppableResolutionMode, and a
 * rejection sets Effects to None and hides the cursor adorner. Show and Hide add and remove the
 * overlay in the target's adorner layer, putting a show off until Loaded when no layer exists yet.
 */
using System;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Core;
using MeldaRix.Client.Windows.Ui.Controls;
using MeldaRix.Client.Windows.Ui.Controls.DragDrop;
using MeldaRix.Client.Windows.Ui.Enums;
using MeldaRix.Client.Windows.Ui.Extensions;
using MeldaRix.Client.Windows.Ui.Windows;

namespace MeldaRix.Client.Windows.Ui.Helpers
{
    public class DragDropTarget : DependencyObject, IDisposable
    {
        /// <summary>
        /// Changing this value calls ManualShow_Changed, which moves the drag handlers between the
        /// target and the overlay.
        /// </summary>
        public static readonly DependencyProperty ManualShowProperty = DependencyProperty.Register("ManualShow", typeof(bool), typeof(DragDropTarget), new PropertyMetadata(false, ManualShow_Changed));
        /// <summary>
        /// Null unless the overlay is an AdornerContentPresenter whose content implements
        /// IDragDropFeedback; when present it is told about enter, leave and drop.
        /// </summary>
        private readonly IDragDropFeedback dragDropFeedback;
        private readonly DelayedTask activateWindowTask;
        /// <summary>
        /// A show request waiting for the target to load, or the visible state saved at unload so
        /// Loaded can restore it.
        /// </summary>
        private bool shouldShow;
        private bool isShowing;
        private DragDropMouseAdorner mouseAdorner;
        private BaseWindow parentWindow;
        /// <summary>
        /// Set on DragEnter and cleared on DragLeave or a failed hit test; the window-activation
        /// action reads its position later.
        /// </summary>
        private DragEventArgs lastDragEvent;

        /// <summary>
        /// Wraps the overlay element in an AdornerContentPresenter placed over the target.
        /// </summary>
        public DragDropTarget(FrameworkElement target, FrameworkElement dragOverlay, bool manualShow)
            : this(target, new AdornerContentPresenter(target, dragOverlay), manualShow)
        {
        }

        public DragDropTarget(FrameworkElement target, Adorner dragAdorner = null, bool manualShow = false)
        {
            // Target is still null here, so ManualShow_Changed returns at its guard and the
            // registration below does the wiring instead.
            ManualShow = manualShow;
            Target = target;
            DragAdorner = dragAdorner;
            DragEffect = DragDropEffects.Copy;
            // Activates the owning window only when it is known and inactive and the last drag
            // position still hits the target; each DragEnter runs it.
            activateWindowTask = new DelayedTask(() =>
            {
                if (parentWindow != null && !parentWindow.IsActive && IsOverTarget())
                {
                    parentWindow.Activate();
                }
            }, 700, false, Ioc.DispatcherService);

            Target.Loaded += Target_Loaded;
            Target.Unloaded += Target_Unloaded;

            // In manual mode with an overlay, the overlay receives the drag events in place of the
            // target.
            if (dragAdorner != null && manualShow)
            {
                RegisterControl(DragAdorner);
            }
            else
            {
                RegisterControl(Target);
            }

            dragDropFeedback = (dragAdorner as AdornerContentPresenter)?.Content as IDragDropFeedback;

            MouseAdornerContent = new DragDropMouseVisual();
        }

        public event DragEventHandler Drop;

        public event DragEventHandler DragEnter;

        public event DragEventHandler DragLeave;

        public event EventHandler Opened;

        public event EventHandler Closed;

        public FrameworkElement Target { get; private set; }

        public Adorner DragAdorner { get; set; }

        /// <summary>
        /// Drag Effect
        /// </summary>
        public DragDropEffects DragEffect { get; set; }

        public DroppableResolutionMode DroppableResolutionMode { get; set; }

        public Func<DragEventArgs, bool> IsAllowedDataCheck { get; set; }

        public object MouseAdornerContent
        {
            get
            {
                return mouseAdorner?.Content;
            }
            // Null discards the adorner; a later non-null value builds a fresh one over Target
            // that ignores hit tests, so drag events still reach the elements beneath it.
            set
            {
                if (mouseAdorner == null && value != null)
                {
                    mouseAdorner = new DragDropMouseAdorner(Target)
                                                                  {
                                                                      FullSize = false,
                                                                      IsHitTestVisible = false
                                                                  };
                    mouseAdorner.Content = value;
                }
                else if (value == null)
                {
                    mouseAdorner = null;
                }
                else
                {
                    mouseAdorner.Content = value;
                }
            }
        }

        public bool IsShowing => isShowing;

        public bool ManualShow
        {
            get { return (bool)GetValue(ManualShowProperty); }
            set { SetValue(ManualShowProperty, value); }
        }

        /// <summary>
        /// With an overlay and ManualShow true, the overlay becomes hit-testable and takes the
        /// handlers; otherwise the overlay is made non-hit-testable and unregistered, and the
        /// target gets the handlers back.
        /// </summary>
        private static void ManualShow_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var dragDropTarget = (DragDropTarget)d;
            if (dragDropTarget.Target == null)
            {
                return;
            }

            if (dragDropTarget.DragAdorner != null && dragDropTarget.ManualShow)
            {
                dragDropTarget.UnregisterControl(dragDropTarget.Target);
                dragDropTarget.DragAdorner.IsHitTestVisible = true;
                dragDropTarget.RegisterControl(dragDropTarget.DragAdorner);
            }
            else
            {
                if (dragDropTarget.DragAdorner != null)
                {
                    dragDropTarget.DragAdorner.IsHitTestVisible = false;
                    dragDropTarget.UnregisterControl(dragDropTarget.DragAdorner);
                }

                // Unregistering first keeps the handlers from being attached twice when the target
                // was already registered.
                dragDropTarget.UnregisterControl(dragDropTarget.Target);
                dragDropTarget.RegisterControl(dragDropTarget.Target);
            }
        }

        private void RegisterControl(FrameworkElement ele)
        {
            ele.AllowDrop = true;
            ele.DragOver += Target_DragOver;
            ele.DragEnter += Target_DragEnter;
            ele.DragLeave += Target_DragLeave;
            ele.PreviewDrop += Target_Drop;
        }

        private void UnregisterControl(FrameworkElement ele)
        {
            ele.AllowDrop = false;
            ele.DragOver -= Target_DragOver;
            ele.DragEnter -= Target_DragEnter;
            ele.DragLeave -= Target_DragLeave;
            ele.PreviewDrop -= Target_Drop;
        }

        /// <summary>
        /// Sets the default effect first; callers replace it with None on rejection. The resolved
        /// droppable gets the event args before it judges them.
        /// </summary>
        private bool AllowDrop(DragEventArgs e)
        {
            e.Effects = DragEffect;
            var dragDroppable = FindCorrectDataContext(e);
            if (dragDroppable != null)
            {
                dragDroppable.DragDropArgs = e;
            }

            // Example: with no IsAllowedDataCheck and a DataContext that is not IDragDroppable,
            // both halves are true and the drop is allowed.
            return (IsAllowedDataCheck == null || IsAllowedDataCheck(e)) && (dragDroppable == null || dragDroppable.IsValidDrop(e));
        }

        /// <summary>
        /// Does nothing without an overlay.
        /// </summary>
        public void Show()
        {
            if (DragAdorner != null)
            {
                AdornerLayer adornerLayer = AdornerLayer.GetAdornerLayer(Target);
                if (adornerLayer != null)
                {
                    shouldShow = false;
                    // Removing before adding means a repeated Show keeps a single copy of the
                    // overlay in the layer.
                    adornerLayer.Remove(DragAdorner);
                    adornerLayer.Add(DragAdorner);
                    isShowing = true;

                    if (Opened != null)
                    {
                        Opened(this, EventArgs.Empty);
                    }
                }
                else
                {
                    // No adorner layer yet, since the target is not in a visual tree;
                    // Target_Loaded retries.
                    shouldShow = true;
                }
            }
        }

        public void Hide()
        {
            // Clears any pending show even when no layer is found.
            shouldShow = false;
            if (DragAdorner != null)
            {
                AdornerLayer adornerLayer = AdornerLayer.GetAdornerLayer(Target);
                if (adornerLayer != null)
                {
                    adornerLayer.Remove(DragAdorner);
                    isShowing = false;

                    if (Closed != null)
                    {
                        Closed(this, EventArgs.Empty);
                    }
                }
            }
        }

        /// <summary>
        /// Detaches the handlers from both the target and the overlay, whichever one was
        /// registered.
        /// </summary>
        public void Dispose()
        {
            Target.Loaded -= Target_Loaded;
            UnregisterControl(Target);
            if (DragAdorner != null)
            {
                UnregisterControl(DragAdorner);
            }
        }

        private void Target_Loaded(object sender, RoutedEventArgs e)
        {
            if (parentWindow == null)
            {
                // The owning window is looked up once, on the first load.
                parentWindow = Target.GetVisualParent<BaseWindow>();
            }

            if (shouldShow)
            {
                Show();
            }
        }

        private void Target_Unloaded(object sender, RoutedEventArgs e)
        {
            // Remembers whether the overlay was showing so the next Loaded shows it again.
            shouldShow = isShowing;
        }

        private void ShowMouseAdorner(DragEventArgs e)
        {
            if (mouseAdorner == null)
            {
                return;
            }

            AdornerLayer adornerLayer = AdornerLayer.GetAdornerLayer(Target);
            if (adornerLayer != null)
            {
                adornerLayer.Remove(mouseAdorner);
                adornerLayer.Add(mouseAdorner);
                // Only a DragDropMouseVisual is given the dragged data; other content is left as
                // it is.
                var mouseContent = mouseAdorner.Content as DragDropMouseVisual;
                if (mouseContent != null)
                {
                    mouseContent.DragData = e.Data;
                }

                UpdateMouseAdornerPosition(e);
            }
        }

        private void HideMouseAdorner()
        {
            if (mouseAdorner == null)
            {
                return;
            }

            AdornerLayer adornerLayer = AdornerLayer.GetAdornerLayer(Target);
            adornerLayer?.Remove(mouseAdorner);
        }

        private void UpdateMouseAdornerPosition(DragEventArgs e)
        {
            if (mouseAdorner == null)
            {
                return;
            }

            // Offsets are the cursor position relative to Target, so the adorner follows the
            // pointer within the target's layer.
            var point = MouseUtilities.GetMousePosition(Target);
            mouseAdorner.LeftOffset = point.X;
            mouseAdorner.TopOffset = point.Y;

            // ReSharper disable once PossibleNullReferenceException
            mouseAdorner.DataContext = FindCorrectDataContext(e);
        }

        /// <summary>
        /// Runs on every movement; a rejected position hides the cursor visual and reports no
        /// effect.
        /// </summary>
        private void Target_DragOver(object sender, DragEventArgs e)
        {
            if (AllowDrop(e))
            {
                UpdateMouseAdornerPosition(e);
            }
            else
            {
                HideMouseAdorner();
                e.Effects = DragDropEffects.None;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Window activation starts even when the data is rejected.
        /// </summary>
        private void Target_DragEnter(object sender, DragEventArgs e)
        {
            lastDragEvent = e;
            activateWindowTask.Run();

            if (AllowDrop(e))
            {
                if (DragEnter != null)
                {
                    DragEnter(this, e);
                }

                // A DragEnter subscriber that sets Handled stops the overlay, the feedback and the
                // cursor visual.
                if (e.Handled)
                {
                    HideMouseAdorner();
                    return;
                }

                if (!ManualShow)
                {
                    Show();
                }

                dragDropFeedback?.OnDragEnter();

                ShowMouseAdorner(e);
            }
            else
            {
                HideMouseAdorner();
                e.Effects = DragDropEffects.None;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Leave always hides the cursor visual; a subscriber setting Handled keeps the overlay and
        /// skips the feedback.
        /// </summary>
        private void Target_DragLeave(object sender, DragEventArgs e)
        {
            lastDragEvent = null;
            HideMouseAdorner();

            if (DragLeave != null)
            {
                DragLeave(this, e);
            }

            if (e.Handled)
            {
                return;
            }

            if (!ManualShow)
            {
                Hide();
            }

            dragDropFeedback?.OnDragLeave();
        }

        /// <summary>
        /// Hit-tests the target at the stored drag position.
        /// </summary>
        private bool IsOverTarget()
        {
            if (lastDragEvent == null)
            {
                return false;
            }

            if (VisualTreeHelper.HitTest(Target, lastDragEvent.GetPosition(Target)) != null)
            {
                return true;
            }

            // A miss clears the stored event, so later checks return false until the next
            // DragEnter.
            lastDragEvent = null;

            return false;
        }

        /// <summary>
        /// Attached to PreviewDrop; it is async void, so the event route continues before the
        /// droppable's Drop finishes.
        /// </summary>
        private async void Target_Drop(object sender, DragEventArgs e)
        {
            HideMouseAdorner();
            if (!ManualShow)
            {
                Hide();
            }

            IDragDroppable dragDroppable = FindCorrectDataContext(e);

            bool dropped = false;
            if (dragDroppable != null)
            {
                dropped = await dragDroppable.Drop(e.Data);
            }

            // The Drop event is raised only when no droppable accepted the data.
            if (!dropped && Drop != null)
            {
                Drop(this, e);
            }

            dragDropFeedback?.OnDrop();
        }

        /// <summary>
        /// Simple uses the target's DataContext; Full prefers the context from the event's source
        /// and falls back to the target's.
        /// </summary>
        private IDragDroppable FindCorrectDataContext(DragEventArgs e)
        {
            switch (DroppableResolutionMode)
            {
                case DroppableResolutionMode.Simple:
                    return Target.DataContext as IDragDroppable;
                case DroppableResolutionMode.Full:
                    return e.GetSourceDataContext() as IDragDroppable ?? Target.DataContext as IDragDroppable;
            }

            // Other modes give no droppable, so only IsAllowedDataCheck decides and every drop
            // raises the Drop event.
            return null;
        }
    }
}
