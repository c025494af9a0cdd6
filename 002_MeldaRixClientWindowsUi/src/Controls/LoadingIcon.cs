using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace MeldaRix.Client.Windows.Ui.Controls
{
    /// <summary>
    /// A three-quarter ring that turns while something loads. It turns only while it is visible,
    /// so a hidden icon costs no rendering.
    /// </summary>
    public class LoadingIcon : Grid
    {
        public static readonly DependencyProperty ForegroundProperty = DependencyProperty.Register(
            nameof(Foreground), typeof(Brush), typeof(LoadingIcon), new PropertyMetadata(Brushes.SteelBlue));

        private static readonly TimeSpan TurnDuration = TimeSpan.FromSeconds(1);

        private readonly RotateTransform rotation = new RotateTransform();

        public LoadingIcon()
        {
            Width = 32;
            Height = 32;

            var ring = new Ellipse
            {
                StrokeThickness = 3,
                // Dash lengths are in stroke thicknesses: about three quarters of the ring is drawn.
                StrokeDashArray = new DoubleCollection { 22, 8 },
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = rotation
            };
            ring.SetBinding(Shape.StrokeProperty, new Binding(nameof(Foreground)) { Source = this });
            Children.Add(ring);

            IsVisibleChanged += LoadingIcon_IsVisibleChanged;
        }

        public Brush Foreground
        {
            get { return (Brush)GetValue(ForegroundProperty); }
            set { SetValue(ForegroundProperty, value); }
        }

        private void LoadingIcon_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue)
            {
                var turn = new DoubleAnimation(0, 360, TurnDuration) { RepeatBehavior = RepeatBehavior.Forever };
                rotation.BeginAnimation(RotateTransform.AngleProperty, turn);
            }
            else
            {
                // A null animation stops the turn and leaves the angle at its base value.
                rotation.BeginAnimation(RotateTransform.AngleProperty, null);
            }
        }
    }
}
