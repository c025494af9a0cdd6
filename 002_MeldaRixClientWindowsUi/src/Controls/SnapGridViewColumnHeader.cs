/*
 * A GridView column header whose resize grip snaps the column to a target width. While dragging,
 * the width is held at MinWidth when it would fall to or below it, and is pulled to SnapWidth when
 * it comes within Stickiness of it. When the drag ends close to SnapWidth, any binding set on
 * SnapWidth is copied onto the column's Width, so the column then follows that bound value. The
 * static constructor registers both properties and reads two non-public cursor properties of a
 * throwaway base header by reflection.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace MeldaRix.Client.Windows.Ui.Controls
{
    /// <summary>
    /// Adds the ability to snap on a specific width.
    /// </summary>
    public class SnapGridViewColumnHeader : GridViewColumnHeader
    {
        /// <summary>
        /// Set from the template part named PART_HeaderGripper, and it stays null if the template
        /// lacks that part.
        /// </summary>
        protected Thumb Thumb;

        public static readonly DependencyProperty SnapWidthProperty;
        public static readonly DependencyProperty StickinessProperty;

        static SnapGridViewColumnHeader()
        {
            SnapWidthProperty = DependencyProperty.Register("SnapWidth", typeof(double), typeof(SnapGridViewColumnHeader), new PropertyMetadata(0.0));
            StickinessProperty = DependencyProperty.Register("Stickiness", typeof(double), typeof(SnapGridViewColumnHeader), new PropertyMetadata(10.0));

            var columnHeader = new GridViewColumnHeader();
            // First throws if either property name is missing from the base type, which would make
            // this type fail to initialize.
            var properties = columnHeader.GetType().GetProperties(BindingFlags.NonPublic | BindingFlags.Instance);
            properties.First(i => i.Name == "SplitCursor").GetValue(columnHeader);
            properties.First(i => i.Name == "SplitOpenCursor").GetValue(columnHeader);
        }

        public override void OnApplyTemplate()
        {
            Thumb = GetTemplateChild("PART_HeaderGripper") as Thumb;
            if (Thumb != null)
            {
                Thumb.DragDelta += Thumb_DragDelta;
                Thumb.DragCompleted += Thumb_DragCompleted;
            }
            base.OnApplyTemplate();
        }
        private void Thumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            double newWidth = Column.Width + e.HorizontalChange;
            // The minimum check runs before the snap test, so MinWidth takes precedence even when
            // SnapWidth is smaller.
            if (newWidth <= MinWidth)
            {
                Column.Width = MinWidth;
                e.Handled = true;
                return;
            }

            // With SnapWidth 100 and the default Stickiness 10, any proposed width from 90 up to
            // but not including 110 becomes exactly 100.
            if (newWidth + Stickiness >= SnapWidth && newWidth - Stickiness < SnapWidth)
            {
                Column.Width = SnapWidth;
                e.Handled = true;
            }
        }

        private void Thumb_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            // For example, a final width of 99.5 against a SnapWidth of 100 differs by 0.5, which
            // is under 1, so the binding is copied.
            if (Math.Abs(Column.Width - SnapWidth) < 1)
            {
                var snapBinding = BindingOperations.GetBinding(this, SnapWidthProperty);
                if (snapBinding != null)
                {
                    // The same Binding object is applied to the column's Width, so Width then
                    // tracks the source SnapWidth is bound to, not a fixed number.
                    BindingOperations.SetBinding(Column, GridViewColumn.WidthProperty, snapBinding);
                }
            }
        }

        public double SnapWidth
        {
            get { return (double)GetValue(SnapWidthProperty); }
            set { SetValue(SnapWidthProperty, value); }
        }

        public double Stickiness
        {
            get { return (double)GetValue(StickinessProperty); }
            set { SetValue(StickinessProperty, value); }
        }
    }
}
