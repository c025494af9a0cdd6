/*
 * Extends Popup with two adjustments: a horizontal offset computed from the target and child
 * widths so the popup lines up left, centre or right against its target, and an extra offset
 * applied on opening that depends on which side the popup actually ended up on. The constructor
 * binds two helper properties to the popup's own PlacementTarget and Child. Their change
 * callbacks, together with PlacementAlignment's callback and OnApplyTemplate, rebuild the
 * alignment MultiBinding through UpdateBindings. When the popup opens, ActualPlacementMode
 * compares the popup's screen position, read from Popup internals through reflection, with the
 * target's bottom edge to tell whether WPF flipped it.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using MeldaRix.Client.Windows.Ui.Windows;

namespace MeldaRix.Client.Windows.Ui.Controls
{
    public class BetterPopup : Popup
    {
        public BetterPopup()
        {
            // Handled on Opened so the Smart offsets react to the position WPF chose for this
            // particular opening.
            Opened += BetterPopup_Opened;

            // PlacementTarget and Child are mirrored into helper dependency properties whose
            // callbacks call UpdateBindings, so replacing either one rebuilds the alignment
            // binding.
            var placementTargetHelperBinding = new Binding();
            placementTargetHelperBinding.Source = this;
            placementTargetHelperBinding.Path = new PropertyPath("PlacementTarget");
            SetBinding(PlacementTargetHelperProperty, placementTargetHelperBinding);

            var childHelperBinding = new Binding();
            childHelperBinding.Source = this;
            childHelperBinding.Path = new PropertyPath("Child");
            SetBinding(ChildHelperProperty, childHelperBinding);
        }

        /// <summary>
        /// Gives UpdateBindings another chance after templating, in case the earlier callbacks ran
        /// while PlacementTarget or Child was still null.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            UpdateBindings();
        }

        private void BetterPopup_Opened(object sender, EventArgs e)
        {
            // Only one offset is touched per opening, and only when the matching Smart value is
            // non-zero; at zero the existing offset is kept. Example: SmartVerticalOffset 8 with
            // the popup shown below its target gives VerticalOffset -8, and above it gives 8. The
            // value is assigned, not added, so it replaces any offset set elsewhere.
            switch (ActualPlacementMode)
            {
                case PlacementMode.Bottom when SmartVerticalOffset != 0:
                    VerticalOffset = -SmartVerticalOffset;
                    break;

                case PlacementMode.Top when SmartVerticalOffset != 0:
                    VerticalOffset = SmartVerticalOffset;
                    break;

                case PlacementMode.Left when SmartHorizontalOffset != 0:
                    HorizontalOffset = -SmartHorizontalOffset;
                    break;

                case PlacementMode.Right when SmartHorizontalOffset != 0:
                    HorizontalOffset = SmartHorizontalOffset;
                    break;
            }
        }

        #region Placement alignment

        /// <summary>
        /// One converter instance is shared by all popups; it holds no state, and the alignment
        /// arrives as each binding's ConverterParameter.
        /// </summary>
        private static readonly PopupOffsetConverter OffsetConverter = new PopupOffsetConverter();

        /// <summary>
        /// Chooses which edge of the child lines up with the target for Top and Bottom placement;
        /// Center, the default, and Stretch both centre it. A change rebuilds the binding because
        /// the value is fixed into ConverterParameter when the binding is built.
        /// </summary>
        public HorizontalAlignment PlacementAlignment
        {
            get => (HorizontalAlignment)GetValue(PlacementAlignmentProperty);
            set => SetValue(PlacementAlignmentProperty, value);
        }

        public static readonly DependencyProperty PlacementAlignmentProperty
            = DependencyProperty.Register(
                nameof(PlacementAlignment),
                typeof(HorizontalAlignment),
                typeof(BetterPopup),
                new PropertyMetadata(HorizontalAlignment.Center, PlacementAlignment_Changed)
            );

        private static void PlacementAlignment_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((BetterPopup)d).UpdateBindings();
        }

        /// <summary>
        /// Extra amount added to the computed horizontal offset for every alignment; it is bound
        /// live, so changes apply without a rebuild.
        /// </summary>
        public double HorizontalAlignmentOffset
        {
            get => (double)GetValue(HorizontalAlignmentOffsetProperty);
            set => SetValue(HorizontalAlignmentOffsetProperty, value);
        }

        public static readonly DependencyProperty HorizontalAlignmentOffsetProperty
            = DependencyProperty.Register(
                nameof(HorizontalAlignmentOffset),
                typeof(double),
                typeof(BetterPopup),
                new PropertyMetadata(0d)
            );

        protected object PlacementTargetHelper
        {
            get => GetValue(PlacementTargetHelperProperty);
            set => SetValue(PlacementTargetHelperProperty, value);
        }

        protected static readonly DependencyProperty PlacementTargetHelperProperty =
            DependencyProperty.Register(
                nameof(PlacementTargetHelper),
                typeof(object),
                typeof(BetterPopup),
                new PropertyMetadata(null, PlacementTargetHelper_Changed));

        private static void PlacementTargetHelper_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((BetterPopup)d).UpdateBindings();
        }

        public object ChildHelper
        {
            get => GetValue(ChildHelperProperty);
            set => SetValue(ChildHelperProperty, value);
        }

        public static readonly DependencyProperty ChildHelperProperty =
            DependencyProperty.Register(
                nameof(ChildHelper),
                typeof(object),
                typeof(BetterPopup),
                new PropertyMetadata(null, ChildHelper_Changed));

        private static void ChildHelper_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((BetterPopup)d).UpdateBindings();
        }

        /// <summary>
        /// Binds HorizontalOffset to a MultiBinding of target width, child width and
        /// HorizontalAlignmentOffset, but only for Top or Bottom placement; for other modes nothing
        /// is bound. Nothing happens until both PlacementTarget and Child are set, and each call
        /// creates fresh bindings that replace the earlier one.
        /// </summary>
        private void UpdateBindings()
        {
            if (PlacementTarget == null || Child == null) return;

            var multiBinding = new MultiBinding();
            multiBinding.Converter = OffsetConverter;
            multiBinding.ConverterParameter = PlacementAlignment;

            var placementTargetBinding = new Binding { Source = PlacementTarget };
            var childBinding = new Binding { Source = Child };

            multiBinding.Bindings.Add(placementTargetBinding);
            multiBinding.Bindings.Add(childBinding);
            multiBinding.Bindings.Add(new Binding("HorizontalAlignmentOffset") { Source = this });

            if (Placement == PlacementMode.Top || Placement == PlacementMode.Bottom)
            {
                placementTargetBinding.Path = new PropertyPath("ActualWidth");
                childBinding.Path = new PropertyPath("ActualWidth");
                SetBinding(HorizontalOffsetProperty, multiBinding);
            }
        }

        private class PopupOffsetConverter : IMultiValueConverter
        {
            /// <summary>
            /// Values arrive in the order target width, child width, HorizontalAlignmentOffset.
            /// Example with target 200, child 120 and offset 0: Left gives 0, Right gives 80, and
            /// Center gives 100 - 60 = 40.
            /// </summary>
            public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                var alignment = (HorizontalAlignment)parameter;
                // Until both widths arrive as doubles, for instance while a source is unresolved,
                // the offset falls back to 0.
                if (values[0] is double && values[1] is double)
                {
                    var targetWidth = (double)values[0];
                    var childWidth = (double)values[1];
                    var targetHorizontalOffset = (double)values[2];

                    double horizontalOffset = 0;
                    switch (alignment)
                    {
                        case HorizontalAlignment.Left:
                            horizontalOffset = targetHorizontalOffset;
                            break;

                        case HorizontalAlignment.Right:
                            horizontalOffset = targetWidth - childWidth + targetHorizontalOffset;
                            break;

                        default:
                            horizontalOffset = (targetWidth / 2) - (childWidth / 2) + targetHorizontalOffset;
                            break;
                    }

                    // When Windows reports right-aligned menus, child width minus target width is
                    // added, so the centre example becomes 40 + (120 - 200) = -40.
                    if (SystemParameters.MenuDropAlignment)
                    {
                        horizontalOffset += (childWidth - targetWidth);
                    }

                    return horizontalOffset;
                }

                return 0;
            }

            /// <summary>
            /// Only one-way use is supported.
            /// </summary>
            public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
            {
                throw new NotSupportedException();
            }
        }

        #endregion Placement alignment

        /// <summary>
        /// Reports the side the popup really sits on, so a requested Top or Bottom that WPF flipped
        /// comes back as the opposite mode. Without a target, and for any mode other than Top or
        /// Bottom, the requested Placement is returned unchanged.
        /// </summary>
        public PlacementMode ActualPlacementMode
        {
            get
            {
                if (PlacementTarget == null)
                    return Placement;

                // The screen point is divided by WindowPositioner.DpiScaleFactor so it can be
                // compared with ActualHeight values; Child and PlacementTarget are cast to
                // FrameworkElement to read ActualHeight.
                var popupPosition = GetPopupPosition();
                var targetTopLeftPoint = PlacementTarget.PointToScreen(new Point(0, 0));
                var popupRectTop = popupPosition.Y;
                var popupRectBottom = popupPosition.Y + ((FrameworkElement)Child).ActualHeight;
                var placementTargetRectBottom = targetTopLeftPoint.Y / WindowPositioner.DpiScaleFactor.Y + ((FrameworkElement)PlacementTarget).ActualHeight;

                // Example for Top: a popup top of 300 with a target bottom of 500 means it sits
                // above, so the result is still Top, while a top of 520 means it went below,
                // giving Bottom. For Bottom, a popup whose bottom edge lies above the target's
                // bottom edge was flipped upward.
                switch (Placement)
                {
                    case PlacementMode.Top:
                        return popupRectTop < placementTargetRectBottom ? PlacementMode.Top : PlacementMode.Bottom;
                    case PlacementMode.Bottom:
                        return popupRectBottom < placementTargetRectBottom ? PlacementMode.Top : PlacementMode.Bottom;
                    default:
                        return Placement;
                }
            }
        }

        /// <summary>
        /// Reads integer X and Y from Popup's non-public _positionInfo field and divides them by
        /// DpiScaleFactor. It returns (0,0) if the field is missing, the info object is null, or X
        /// or Y cannot be found.
        /// </summary>
        private Point GetPopupPosition()
        {
            var positionInfoField = typeof(Popup).GetField(
                "_positionInfo",
                BindingFlags.NonPublic | BindingFlags.Instance);

            if (positionInfoField == null) return new Point();

            var positionInfoObj = positionInfoField.GetValue(this);

            if (positionInfoObj == null) return new Point();

            var xField = positionInfoObj.GetType().GetField("X", BindingFlags.Public | BindingFlags.Instance);
            var yField = positionInfoObj.GetType().GetField("Y", BindingFlags.Public | BindingFlags.Instance);

            if (xField == null || yField == null) return new Point();

            var xRaw = (int)xField.GetValue(positionInfoObj);
            var yRaw = (int)yField.GetValue(positionInfoObj);
            return new Point(xRaw / WindowPositioner.DpiScaleFactor.X, yRaw / WindowPositioner.DpiScaleFactor.Y);
        }

        /// <summary>
        /// The amount of vertical offset required to get on screen when flipped, based on direction
        /// e.g. when the Top when flipped it will return a negative number, when the Bottom it will return a positive number
        /// </summary>
        public double SmartVerticalOffset
        {
            get => (double)GetValue(SmartVerticalOffsetProperty);
            set => SetValue(SmartVerticalOffsetProperty, value);
        }

        /// <summary>
        /// The default of 0 leaves VerticalOffset untouched in the Opened handler.
        /// </summary>
        public static readonly DependencyProperty SmartVerticalOffsetProperty =
            DependencyProperty.Register(nameof(SmartVerticalOffset), typeof(double), typeof(BetterPopup), new PropertyMetadata(default(double)));

        /// <summary>
        /// The amount of horizontal offset required to get on screen when flipped, based on direction
        /// e.g. when the Left when flipped it will return a negative number, when the Right it will return a positive number
        /// </summary>
        public double SmartHorizontalOffset
        {
            get => (double)GetValue(SmartHorizontalOffsetProperty);
            set => SetValue(SmartHorizontalOffsetProperty, value);
        }

        /// <summary>
        /// The default of 0 leaves HorizontalOffset untouched in the Opened handler.
        /// </summary>
        public static readonly DependencyProperty SmartHorizontalOffsetProperty = DependencyProperty.Register(
            nameof(SmartHorizontalOffset), typeof(double), typeof(BetterPopup), new PropertyMetadata(default(double)));
    }
}
