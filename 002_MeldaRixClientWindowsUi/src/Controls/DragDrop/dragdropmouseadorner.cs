/*
 * An adorner presenter that shifts its content so it sits above and to the left of its offset
 * point rather than at that point.
 */
using System.Windows;
using System.Windows.Media;

namespace MeldaRix.Client.Windows.Ui.Controls.DragDrop
{
	public class DragDropMouseAdorner : AdornerContentPresenter
	{
		public DragDropMouseAdorner(UIElement adornedElement)
			: base(adornedElement)
		{
			base.FullSize = false;
		}

		public override GeneralTransform GetDesiredTransform(GeneralTransform transform)
		{
			GeneralTransformGroup generalTransformGroup = (GeneralTransformGroup)base.GetDesiredTransform(transform);
			// This assumes the base returns a group whose second child is the translation. For
			// example, offsets (100, 200) with content 30 high give (60, 170), so the content's
			// bottom edge sits on the offset point.
			TranslateTransform translateTransform = (TranslateTransform)generalTransformGroup.Children[1];
			translateTransform.X = this.LeftOffset - 40.0;
			translateTransform.Y = this.TopOffset - ((FrameworkElement)base.Content).ActualHeight;
			return generalTransformGroup;
		}
	}
}
