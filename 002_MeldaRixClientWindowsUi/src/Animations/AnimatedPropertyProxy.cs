/*
 * Exposes a dependency property, Value, that a storyboard or a subclass can change, and passes
 * each new value to ValueChanged subscribers through RaiseOnChangedEvent. The registered
 * OnValueChanged callback covers changes made by the property system, and the protected setter
 * raises the event itself.
 */
using System.Windows;

namespace MeldaRix.Client.Windows.Ui.Animations
{
    public class AnimatedPropertyProxy<T> : DependencyObject
    {
        public delegate void AnimatedPropertyValueChangedHandler(T newValue);

        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(nameof(Value), typeof(T),
            typeof(AnimatedPropertyProxy<T>), new PropertyMetadata(0.0, OnValueChanged));

        public T Value
        {
            get => (T)GetValue(ValueProperty);
            protected set
            {
                SetValue(ValueProperty, value);
                RaiseOnChangedEvent(value);
            }
        }

        protected static void OnValueChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
        {
            var proxy = dependencyObject as AnimatedPropertyProxy<T>;
            // The as cast yields null for any other DependencyObject, and the null-conditional
            // call then raises nothing.
            proxy?.RaiseOnChangedEvent((T)e.NewValue);
        }

        private event AnimatedPropertyValueChangedHandler ValueChangedEvent;
        public event AnimatedPropertyValueChangedHandler ValueChanged
        {
            add { ValueChangedEvent += value; }
            remove { ValueChangedEvent -= value; }
        }

        public void RemoveAllValueChangedEventHandlers()
        {
            if (ValueChangedEvent != null)
            {
                // GetInvocationList returns a separate array, so removing handlers inside the loop
                // does not disturb the iteration.
                foreach (AnimatedPropertyValueChangedHandler handler in ValueChangedEvent.GetInvocationList())
                {
                    ValueChanged -= handler;
                }
            }
        }

        protected void RaiseOnChangedEvent(T newValue)
        {
            // Copying to a local keeps a handler removed elsewhere between the check and the call
            // from leaving a null delegate.
            var valueChanged = ValueChangedEvent;
            valueChanged?.Invoke(newValue);
        }
    }
}
