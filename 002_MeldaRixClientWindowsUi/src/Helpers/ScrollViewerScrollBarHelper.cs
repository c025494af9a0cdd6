/*
 * Adds auto-fading scroll bars to a WPF ScrollViewer through an attached property. Setting the
 * property to true on a ScrollViewer creates a helper tied to that viewer. On Loaded, the helper
 * finds the template's horizontal and vertical scroll bar parts, subscribes to scrolling and to
 * mouse moves over the bars, and builds an idle timer on the UI dispatcher. Each interaction fades
 * visible bars in over 200 ms and restarts the timer; a tick fades them out over one second and
 * stops the timer until the next interaction. Unloaded removes these handlers and stops the timer.
 */
namespace MeldaRix.Client.Windows.Ui.Helpers
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Media.Animation;
    using System.Windows.Threading;

    /// <summary>
    /// Contains the attached property definition for toggling the auto-hide behavior of scroll bars.
    /// </summary>
    public class ScrollViewerScrollBarHelper : DependencyObject, IDisposable
    {
        /// <summary>
        /// Identifies the <see cref="ScrollBarVisibilityTimeOutInterval"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty ScrollBarVisibilityTimeOutIntervalProperty = DependencyProperty.Register(
            nameof(ScrollBarVisibilityTimeOutInterval), typeof(int), typeof(ScrollViewerScrollBarHelper), new PropertyMetadata(3000));

        /// <summary>
        /// Identifies the <see cref="AutoHideScrollBarsProperty"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty AutoHideScrollBarsProperty = DependencyProperty.RegisterAttached(
            "AutoHideScrollBars", typeof(bool), typeof(ScrollViewerScrollBarHelper), new PropertyMetadata(false, AutoHideScrollBarsChanged));

        /// <summary>
        /// Identifies the <see cref="HideScrollBarsWhenIdleProperty"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty HideScrollBarsWhenIdleProperty = DependencyProperty.Register(
            nameof(HideScrollBarsWhenIdle), typeof(bool), typeof(ScrollViewerScrollBarHelper), new PropertyMetadata(true));

        /// <summary>
        /// Gets or sets how long in miliseconds to display the scroll bar for before hiding it. default is 3000ms 
        /// </summary>
        public int ScrollBarVisibilityTimeOutInterval
        {
            // Read when the timer is built on Loaded and again on every interaction, so with the
            // default 3000 a bar starts fading about three seconds after the last scroll or mouse
            // move over it.
            get => (int)this.GetValue(ScrollBarVisibilityTimeOutIntervalProperty);
            set => this.SetValue(ScrollBarVisibilityTimeOutIntervalProperty, value);
        }

        /// <summary>
        /// Gets the value of the <see cref="AutoHideScrollBarsProperty"/> attached property for a specified <see cref="DependencyObject"/>.
        /// </summary>
        /// <param name="obj">The element from which the property value is read.</param>
        public static bool GetAutoHideScrollBars(DependencyObject obj)
        {
            return (bool)obj.GetValue(AutoHideScrollBarsProperty);
        }

        /// <summary>
        /// Sets the value of the <see cref="AutoHideScrollBarsProperty"/> attached property to a specified <see cref="DependencyObject"/>.
        /// </summary>
        /// <param name="obj">The element to which the property value is written.</param>
        /// <param name="value">The needed value.</param>
        public static void SetAutoHideScrollBars(DependencyObject obj, bool value)
        {
            obj.SetValue(AutoHideScrollBarsProperty, value);
        }

        /// <summary>
        /// Gets whether the Scrollbar needs to Hide when idle or not.
        /// </summary>
        public bool HideScrollBarsWhenIdle
        {
            // Checked on each interaction: when false, the timer is stopped and not restarted, so
            // bars faded in by that interaction stay shown.
            get => (bool)this.GetValue(HideScrollBarsWhenIdleProperty);
            set => this.SetValue(HideScrollBarsWhenIdleProperty, value);
        }

        /// <summary>
        /// Dispose everything
        /// </summary>
        public void Dispose()
        {
            // Each handler is removed only if its target was set, so this also works after a
            // Loaded that found no template parts, or before any Loaded. The Loaded and Unloaded
            // subscriptions are left in place, so a later Loaded finds the parts again and builds
            // a new timer.
            if (this.scrollViewer != null)
            {
                this.scrollViewer.ScrollChanged -= this.OnInteractWithScrollViewer;
            }

            if (this.horizontalScrollBar != null)
            {
                this.horizontalScrollBar.MouseMove -= this.OnInteractWithScrollViewer;
            }

            if (this.verticalScrollBar != null)
            {
                this.verticalScrollBar.MouseMove -= this.OnInteractWithScrollViewer;
            }

            if (this.idleTimer != null)
            {
                this.idleTimer.Tick -= this.OnTimerTick;
                this.idleTimer.Stop();
            }
        }

        /// <summary>
        /// Only a change to true on a ScrollViewer creates a helper; false, or any other element
        /// type, does nothing. Each change to true makes another instance, which stays reachable
        /// only through the Loaded and Unloaded handlers its constructor subscribes.
        /// </summary>
        private static void AutoHideScrollBarsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ScrollViewer scrollViewer = d as ScrollViewer;

            if (scrollViewer != null && (bool)e.NewValue)
            {
                // create an instance of this to go along with the ScrollViewer
                new ScrollViewerScrollBarHelper(scrollViewer);
            }
        }

        /// <summary>
        /// The viewer is fixed at construction; the two bars and the timer are filled on each
        /// Loaded and stay null when the template lacks the parts.
        /// </summary>
        private readonly ScrollViewer scrollViewer;
        private ScrollBar verticalScrollBar;
        private ScrollBar horizontalScrollBar;
        private DispatcherTimer idleTimer;

        /// <summary>
        /// A bar counts as visible only if its template part was found and the viewer currently
        /// computes it as Visible; collapsed or hidden bars are never faded.
        /// </summary>
        private bool IsVerticalScrollBarVisible => (this.verticalScrollBar != null) && this.scrollViewer.ComputedVerticalScrollBarVisibility == Visibility.Visible;
        private bool IsHorizontalScrollBarVisible => (this.horizontalScrollBar != null) && this.scrollViewer.ComputedHorizontalScrollBarVisibility == Visibility.Visible;

        private ScrollViewerScrollBarHelper(ScrollViewer scrollViewer)
        {
            this.scrollViewer = scrollViewer;

            if (this.scrollViewer != null)
            {
                this.scrollViewer.Loaded += this.ScrollViewer_Loaded;
                this.scrollViewer.Unloaded += this.ScrollViewer_Unloaded;
            }
        }

        private void ScrollViewer_Loaded(object sender, RoutedEventArgs e)
        {
            // FindName with the viewer as templated parent returns null when the applied template
            // has no element of that name, and the as-cast leaves null for a non-ScrollBar
            // element.
            this.horizontalScrollBar = this.scrollViewer.Template.FindName("PART_HorizontalScrollBar", this.scrollViewer) as ScrollBar;
            this.verticalScrollBar = this.scrollViewer.Template.FindName("PART_VerticalScrollBar", this.scrollViewer) as ScrollBar;

            if (this.verticalScrollBar != null || this.horizontalScrollBar != null)
            {
                // Dispatcher priority Loaded runs ticks on the UI thread, so opacity can be
                // animated directly in OnTimerTick.
                this.idleTimer = new DispatcherTimer(DispatcherPriority.Loaded)
                {
                    Interval = TimeSpan.FromMilliseconds(this.ScrollBarVisibilityTimeOutInterval)
                };

                this.RegisterHandlers();

                // With no bar visible at load, the timer waits for the first interaction to start.
                if (this.IsVerticalScrollBarVisible || this.IsHorizontalScrollBarVisible)
                {
                    this.idleTimer.Start();
                }
            }
        }

        private void ScrollViewer_Unloaded(object sender, RoutedEventArgs e)
        {
            this.Dispose();
        }

        private void RegisterHandlers()
        {
            if (this.scrollViewer != null)
            {
                // ScrollChanged is raised for offset, extent and viewport changes, so resizing or
                // content changes also count as interaction.
                this.scrollViewer.ScrollChanged += this.OnInteractWithScrollViewer;
            }

            if (this.horizontalScrollBar != null)
            {
                this.horizontalScrollBar.MouseMove += this.OnInteractWithScrollViewer;
            }

            if (this.verticalScrollBar != null)
            {
                this.verticalScrollBar.MouseMove += this.OnInteractWithScrollViewer;
            }

            if (this.idleTimer != null)
            {
                this.idleTimer.Tick += this.OnTimerTick;
            }
        }

        /// <summary>
        /// Fades a bar in only when it is visible and not already fully opaque, then restarts the
        /// idle countdown.
        /// </summary>
        private void OnInteractWithScrollViewer(object sender, EventArgs eventArgs)
        {
            if (this.IsVerticalScrollBarVisible && this.verticalScrollBar.Opacity < 1.0)
            {
                // Clears any running opacity animation on the bar before starting the new fade.
                this.verticalScrollBar.BeginAnimation(UIElement.OpacityProperty, null);
                this.FadeElement(this.verticalScrollBar, true, new Duration(TimeSpan.FromMilliseconds(200)));
            }

            if (this.IsHorizontalScrollBarVisible && this.horizontalScrollBar.Opacity < 1.0)
            {
                this.horizontalScrollBar.BeginAnimation(UIElement.OpacityProperty, null);
                this.FadeElement(this.horizontalScrollBar, true, new Duration(TimeSpan.FromMilliseconds(200)));
            }

            // Stopping first makes the countdown restart from the full interval instead of
            // continuing the old one.
            this.idleTimer.Stop();
            this.idleTimer.Interval = TimeSpan.FromMilliseconds(this.ScrollBarVisibilityTimeOutInterval); // Reset to new interval in case it changed by user
            if (this.HideScrollBarsWhenIdle)
            {
                this.idleTimer.Start();
            }

        }

        private void OnTimerTick(object sender, EventArgs args)
        {
            // Fades out each visible bar that is not yet transparent, then stops the timer so it
            // fires once per idle period.
            if (this.IsVerticalScrollBarVisible && this.verticalScrollBar.Opacity > 0.0)
            {
                this.verticalScrollBar.BeginAnimation(UIElement.OpacityProperty, null);
                this.FadeElement(this.verticalScrollBar, false, new Duration(TimeSpan.FromSeconds(1)));
            }

            if (this.IsHorizontalScrollBarVisible && this.horizontalScrollBar.Opacity > 0.0)
            {
                this.horizontalScrollBar.BeginAnimation(UIElement.OpacityProperty, null);
                this.FadeElement(this.horizontalScrollBar, false, new Duration(TimeSpan.FromSeconds(1)));
            }

            if (this.idleTimer != null)
            {
                this.idleTimer.Stop();
            }
        }

        private void FadeElement(UIElement element, bool fadeIn, Duration duration)
        {
            if (element != null)
            {
                // EaseIn for fading in and EaseOut for fading out.
                QuarticEase easing = new QuarticEase
                {
                    EasingMode = fadeIn ? EasingMode.EaseIn : EasingMode.EaseOut
                };

                // Starting from the current opacity lets a fade that interrupts another continue
                // from the value the bar has reached, rather than jumping to 0 or 1.
                DoubleAnimation animation = new DoubleAnimation
                {
                    From = element.Opacity,
                    To = fadeIn ? 1.0 : 0.0,
                    Duration = duration,
                    EasingFunction = easing
                };
                element.BeginAnimation(UIElement.OpacityProperty, animation);
            }
        }
    }
}
