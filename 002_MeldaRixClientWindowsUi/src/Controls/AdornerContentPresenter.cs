/*
 * Hosts arbitrary content in an adorner over a UI element, through a single ContentPresenter
 * child. In FullSize mode the adorner takes the adorned element's actual size and the base
 * transform. Otherwise it sizes to its content and is shifted by LeftOffset and TopOffset. Setting
 * either offset asks the parent adorner layer to update, so the new shift is applied.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace MeldaRix.Client.Windows.Ui.Controls
{
	public class AdornerContentPresenter : Adorner
	{
		/// <summary>
		/// Owns the presenter as this adorner's only visual child; GetVisualChild and
		/// VisualChildrenCount expose it to WPF.
		/// </summary>
		private readonly VisualCollection visuals;

		private readonly ContentPresenter contentPresenter;

		private double leftOffset = 0;

		private double topOffset = 0;

		public AdornerContentPresenter(UIElement adornedElement)
			: base(adornedElement)
		{
			// FullSize starts as true, so the offsets have no effect until a caller sets it to
			// false.
			FullSize = true;
			visuals = new VisualCollection(this);
			contentPresenter = new ContentPresenter();
			visuals.Add(contentPresenter);
		}

		public AdornerContentPresenter(UIElement adornedElement, object content)
			: this(adornedElement)
		{
			Content = content;
		}

		public void UpdatePosition()
		{
			// Only an adorner already placed in an AdornerLayer can be refreshed; before that this
			// call does nothing.
			if (Parent is AdornerLayer adornerLayer)
			{
				adornerLayer.Update(AdornedElement);
			}
		}

		public override GeneralTransform GetDesiredTransform(GeneralTransform transform)
		{
			if (FullSize)
			{
				return base.GetDesiredTransform(transform);
			}

			GeneralTransformGroup generalTransformGroup = new GeneralTransformGroup();
			generalTransformGroup.Children.Add(base.GetDesiredTransform(transform));
			// The translation is added after the base transform, so LeftOffset 10 and TopOffset 5
			// draw the content 10 right and 5 down from where the base transform puts it.
			generalTransformGroup.Children.Add(new TranslateTransform(LeftOffset, TopOffset));
			return generalTransformGroup;
		}

		protected override Size MeasureOverride(Size constraint)
		{
			if (FullSize)
			{
				// The adorned element must be a FrameworkElement here, and the constraint is
				// ignored.
				return new Size(((FrameworkElement)AdornedElement).ActualWidth, ((FrameworkElement)AdornedElement).ActualHeight);
			}

			ContentPresenter.Measure(constraint);
			return ContentPresenter.DesiredSize;
		}

		public object Content
		{
			get => contentPresenter.Content;
			set => contentPresenter.Content = value;
		}

		public ContentPresenter ContentPresenter => contentPresenter;

		protected override Size ArrangeOverride(Size finalSize)
		{
			// The content is stretched over the whole final rectangle.
			contentPresenter.Arrange(new Rect(0, 0, finalSize.Width, finalSize.Height));
			return contentPresenter.RenderSize;
		}

		protected override Visual GetVisualChild(int index)
		{
			return visuals[index];
		}

		protected override int VisualChildrenCount => visuals.Count;

		public double LeftOffset
		{
			get => leftOffset;
			set
			{
				leftOffset = value;
				UpdatePosition();
			}
		}

		public double TopOffset
		{
			get => topOffset;
			set
			{
				topOffset = value;
				UpdatePosition();
			}
		}

		public bool FullSize { get; set; }
	}
}
