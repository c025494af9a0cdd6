namespace MeldaRix.Client.Windows.Ui.Animations
{
    using System;
    using System.Windows;
    using System.Windows.Media.Animation;

    /// <summary>
    /// An EventDrivenDoubleAnimation is a DoubleAnimation that is capable
    /// of reporting animated values and progress as the animation occurs.
    /// </summary>
    public class EventDrivenDoubleAnimation : DoubleAnimation, IDisposable
    {
        /// <summary>
        /// Provides access to the proxy object that this EventDrivenDoubleAnimation
        /// will animate.  The Proxy is a DependencyObject and exposes the animated
        /// properties as DependencyProperties.
        /// </summary>
        public AnimatedPropertyProxy<double> Proxy { get; protected set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="EventDrivenDoubleAnimation"/> class.
        /// </summary>
        public EventDrivenDoubleAnimation(double fromValue)
        {
            // The animation starts from fromValue.
            From = fromValue;
            Proxy = new AnimatedPropertyProxy<double>();

            // The animation targets the proxy's Value, so a running storyboard pushes each frame's
            // value through the proxy's change callback to ValueChanged.
            Storyboard.SetTarget(this, Proxy);
            Storyboard.SetTargetProperty(this,
                new PropertyPath(AnimatedPropertyProxy<double>.ValueProperty));
        }

        public event AnimatedPropertyProxy<double>.AnimatedPropertyValueChangedHandler ValueChanged
        {
            add { Proxy.ValueChanged += value; }
            remove { Proxy.ValueChanged -= value; }
        }

        public void RemoveAllValueChangedEventHandlers()
        {
            Proxy.RemoveAllValueChangedEventHandlers();
        }

        /// <summary>
        /// Only detaches listeners; the animation and proxy stay usable and can get new
        /// subscribers.
        /// </summary>
        public virtual void Dispose()
        {
            RemoveAllValueChangedEventHandlers();
        }
    }
}
