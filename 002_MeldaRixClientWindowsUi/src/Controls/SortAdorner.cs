/*
 * Adorner that draws a small grey triangle on a column header to show sort direction: pointing up
 * for ascending and down for descending. The triangle sits 4 units right of the given label when
 * that label is inside the adorned element, or 15 units from the right edge otherwise, and it is
 * centred vertically. It is drawn only when it fits inside the adorned element's width.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace MeldaRix.Client.Windows.Ui.Controls
{
    public class SortAdorner : Adorner
    {
        public ListSortDirection Direction { get; private set; }

        private readonly FrameworkElement _columnLabel;

        public SortAdorner(UIElement element, FrameworkElement columnLabel, ListSortDirection dir) : base(element)
        {
            _columnLabel = columnLabel;
            Direction = dir;
        }

        /// <summary>
        /// Both triangles fit a 6 by 6 box, and that width of 6 is used in the fit test in
        /// OnRender.
        /// </summary>
        private static readonly Geometry AscGeometry = Geometry.Parse("M 0 6 L 3 0 L 6 6 Z");

        private static readonly Geometry DescGeometry = Geometry.Parse("M 0 0 L 3 6 L 6 0 Z");

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);

            var cornerPoint = new Point(GetXOffset(), GetYOffset());

            drawingContext.PushTransform(new TranslateTransform(cornerPoint.X, cornerPoint.Y));

            var geometry = AscGeometry;

            if (Direction == ListSortDirection.Descending)
                geometry = DescGeometry;

            // For example, with a width of 120 and no label, X is 105 and 105 plus 6 is under 120,
            // so the arrow is drawn.
            if (AdornedElement.RenderSize.Width > cornerPoint.X + geometry.Bounds.Width)
            {
                drawingContext.DrawGeometry(new SolidColorBrush(Color.FromArgb(255, 170, 170, 170)), null, geometry);
                drawingContext.Pop();
            }
        }

        private double GetXOffset()
        {
            if (_columnLabel != null)
            {
                try
                {
                    // TransformToAncestor needs the adorned element to be an ancestor, and the
                    // catch covers the case where the visual tree is not in a state that allows
                    // the transform.
                    if (AdornedElement.IsAncestorOf(_columnLabel))
                    {
                        var point =
                            _columnLabel.TransformToAncestor(AdornedElement)
                                .Transform(new Point(_columnLabel.RenderSize.Width, 0));
                        return point.X + 4;
                    }
                }
                catch (System.InvalidOperationException)
                {
                }
            }
            return AdornedElement.RenderSize.Width - 15;
        }

        private double GetYOffset()
        {
            // Subtracting 5 and halving centres the shape vertically, e.g. a height of 25 gives an
            // offset of 10.
            return (AdornedElement.RenderSize.Height - 5)/2;
        }
    }
}
