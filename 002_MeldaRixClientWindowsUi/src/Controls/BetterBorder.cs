/*
 * Draws a bordered content box with a triangular arrow on one side, by laying out four template
 * parts again when the direction, the template, the visual parent or the hosting popup's opening
 * changes. Direction is either fixed or Auto. In Auto mode inside a Popup, the arrow points back
 * toward the placement target, so a popup placed below its target gets an arrow on top. Each
 * direction pulls the main border and the content in by about the arrow height on the arrow side.
 * It builds the arrow triangle from ArrowWidth and ArrowHeight and places a small BorderCover
 * rectangle next to the arrow's base. Any other direction hides both polygons and removes the
 * margins.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Shapes;

namespace MeldaRix.Client.Windows.Ui.Controls
{
	public class BetterBorder : ContentControl
	{
		public static readonly DependencyProperty DirectionProperty = DependencyProperty.Register(nameof(Direction), typeof(BetterBorderDirection), typeof(BetterBorder), new PropertyMetadata(BetterBorderDirection.Auto, DirectionProperty_Changed));
		
		/// <summary>
		/// Default arrow sizes: 10 deep, 20 wide at the base.
		/// </summary>
		public static readonly DependencyProperty ArrowHeightProperty = DependencyProperty.Register(nameof(ArrowHeight), typeof(double), typeof(BetterBorder), new PropertyMetadata(10.0));
		
		public static readonly DependencyProperty ArrowWidthProperty = DependencyProperty.Register(nameof(ArrowWidth), typeof(double), typeof(BetterBorder), new PropertyMetadata(20.0));

		protected Polygon Arrow;
		
		protected Polygon BorderCover;
		
		protected Border MainBorder;
		
		protected Border ContentWrapper;

		/// <summary>
		/// Gap between the control edge and MainBorder on the three sides without the arrow.
		/// </summary>
		private const double BorderMargin = 5;
		
		/// <summary>
		/// Inner margin of ContentWrapper on the three sides without the arrow.
		/// </summary>
		private const double ContentMargin = 6;
		
		/// <summary>
		/// The arrow is inset by 1 and the border stops at ArrowHeight - 1. With defaults, the
		/// arrow's base sits 11 from the edge and the border edge sits 9 from it, so the two
		/// overlap.
		/// </summary>
		private const double ArrowOffset = 1;
		/// <summary>
		/// Shifts the cover one unit outward and makes it ArrowWidth + 1 long.
		/// </summary>
		private const double BorderCoverOffset = -1;
		
		/// <summary>
		/// Thickness of the cover across the arrow's base.
		/// </summary>
		private const double BorderCoverHeight = 3;

		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();
			Arrow = GetTemplateChild("Arrow") as Polygon;
			BorderCover = GetTemplateChild("BorderCover") as Polygon;
			MainBorder = GetTemplateChild("MainBorder") as Border;
			ContentWrapper = GetTemplateChild("ContentWrapper") as Border;
			// The parts must be fetched before the layout can run, because Direction_Changed reads
			// them.
			Direction_Changed();
		}

		protected override void OnVisualParentChanged(DependencyObject oldParent)
		{
			base.OnVisualParentChanged(oldParent);
			// A new parent can change ActualDirection in Auto mode.
			Direction_Changed();

			if (Parent is Popup popup)
			{
				// Detaching first keeps a single handler when the same popup becomes the parent
				// again.
				popup.Opened -= Popup_Opened;
				popup.Opened += Popup_Opened;
			}
		}

		private void Popup_Opened(object sender, System.EventArgs e)
		{
			// Placement is read again on each opening, since it decides the Auto direction.
			Direction_Changed();
		}

		private void Direction_Changed()
		{
			// Before the template is applied the parts are null and nothing is laid out;
			// OnApplyTemplate calls this again.
			if (Arrow == null) return;

			Arrow.Visibility = Visibility.Visible;
			BorderCover.Visibility = Visibility.Visible;

			switch (ActualDirection)
			{
				case BetterBorderDirection.Bottom:
					// With defaults (height 10, width 20), the border's bottom margin is 9, the
					// content's is 10, and the arrow sits 1 above the bottom. The triangle (0,0),
					// (20,0), (10,10) points down.
					MainBorder.Margin = new Thickness(BorderMargin, BorderMargin, BorderMargin, ArrowHeight - ArrowOffset);
					ContentWrapper.Margin = new Thickness(ContentMargin, ContentMargin, ContentMargin, ArrowHeight - ArrowOffset + 1);

					Arrow.Margin = new Thickness(0, 0, 0, ArrowOffset);
					Arrow.VerticalAlignment = VerticalAlignment.Bottom;
					Arrow.HorizontalAlignment = HorizontalAlignment.Center;
					Arrow.Points = new System.Windows.Media.PointCollection
					{
						new Point(0, 0),
						new Point(ArrowWidth, 0),
						new Point(ArrowWidth / 2, ArrowHeight)
					};

					// With defaults, the cover is 21 wide and 3 high and sits 10 above the bottom,
					// starting one unit left.
					BorderCover.Margin = new Thickness(BorderCoverOffset, 0, 0, ArrowHeight);
					BorderCover.Points = new System.Windows.Media.PointCollection
					{
						new Point(0, 0),
						new Point(ArrowWidth + -BorderCoverOffset, 0),
						new Point(ArrowWidth + -BorderCoverOffset, BorderCoverHeight),
						new Point(0, BorderCoverHeight)
					};
					break;

				case BetterBorderDirection.Left:
					// Left swaps the axes: ArrowWidth runs vertically, and with defaults the tip
					// is at (0,10) with the base on x = 10.
					MainBorder.Margin = new Thickness(ArrowHeight - ArrowOffset, BorderMargin, BorderMargin, BorderMargin);
					ContentWrapper.Margin = new Thickness(ArrowHeight - ArrowOffset + 1, ContentMargin, ContentMargin, ContentMargin);

					Arrow.Margin = new Thickness(0, 0, ArrowOffset, 0);
					Arrow.VerticalAlignment = VerticalAlignment.Center;
					Arrow.HorizontalAlignment = HorizontalAlignment.Left;
					Arrow.Points = new System.Windows.Media.PointCollection
					{
						new Point(0, ArrowWidth / 2),
						new Point(ArrowHeight, 0),
						new Point(ArrowHeight, ArrowWidth)
					};

					BorderCover.Margin = new Thickness(ArrowHeight, 0, 0, 0);
					BorderCover.Points = new System.Windows.Media.PointCollection
					{
						new Point(0, 0),
						new Point(BorderCoverHeight, 0),
						new Point(BorderCoverHeight, ArrowWidth + -BorderCoverOffset),
						new Point(0, ArrowWidth + -BorderCoverOffset)
					};
					break;

				case BetterBorderDirection.Right:
					// Mirror of Left, with the tip at (10,10) on the right side.
					MainBorder.Margin = new Thickness(BorderMargin, BorderMargin, ArrowHeight - ArrowOffset, BorderMargin);
					ContentWrapper.Margin = new Thickness(ContentMargin, ContentMargin, ArrowHeight - ArrowOffset + 1, ContentMargin);

					Arrow.Margin = new Thickness(ArrowOffset, 0, 0, 0);
					Arrow.VerticalAlignment = VerticalAlignment.Center;
					Arrow.HorizontalAlignment = HorizontalAlignment.Right;
					Arrow.Points = new System.Windows.Media.PointCollection
					{
						new Point(0, 0),
						new Point(ArrowHeight, ArrowWidth / 2),
						new Point(0, ArrowWidth)
					};

					BorderCover.Margin = new Thickness(0, 0, ArrowHeight, 0);
					BorderCover.Points = new System.Windows.Media.PointCollection
					{
						new Point(0, 0),
						new Point(BorderCoverHeight, 0),
						new Point(BorderCoverHeight, ArrowWidth + -BorderCoverOffset),
						new Point(0, ArrowWidth + -BorderCoverOffset)
					};
					break;

				case BetterBorderDirection.Top:
					// Mirror of Bottom, with the tip at (10,0) pointing up.
					MainBorder.Margin = new Thickness(BorderMargin, ArrowHeight - ArrowOffset, BorderMargin, BorderMargin);
					ContentWrapper.Margin = new Thickness(ContentMargin, ArrowHeight - ArrowOffset + 1, ContentMargin, ContentMargin);

					Arrow.Margin = new Thickness(0, ArrowOffset, 0, 0);
					Arrow.VerticalAlignment = VerticalAlignment.Top;
					Arrow.HorizontalAlignment = HorizontalAlignment.Center;
					Arrow.Points = new System.Windows.Media.PointCollection
					{
						new Point(ArrowWidth / 2, 0),
						new Point(ArrowWidth, ArrowHeight),
						new Point(0, ArrowHeight)
					};

					BorderCover.Margin = new Thickness(BorderCoverOffset, ArrowHeight, 0, 0);
					BorderCover.Points = new System.Windows.Media.PointCollection
					{
						new Point(0, 0),
						new Point(ArrowWidth + -BorderCoverOffset, 0),
						new Point(ArrowWidth + -BorderCoverOffset, BorderCoverHeight),
						new Point(0, BorderCoverHeight)
					};
					break;

				default:
					// Also reached for Auto outside a Popup, and for Auto with a placement that
					// has no mapping.
					MainBorder.Margin = new Thickness(0);
					ContentWrapper.Margin = new Thickness(0);
					Arrow.Visibility = Visibility.Collapsed;
					BorderCover.Visibility = Visibility.Collapsed;
					break;
			}
		}

		public BetterBorderDirection ActualDirection
		{
			get
			{
				if (Direction != BetterBorderDirection.Auto)
				{
					return Direction;
				}

				// Auto outside a Popup stays Auto, which falls to the default layout.
				if (!(Parent is Popup popup))
				{
					return Direction;
				}

				// The arrow goes on the side facing the target. Placement modes not listed, such
				// as Mouse, leave Auto.
				switch (popup.Placement)
				{
					case PlacementMode.Bottom: return BetterBorderDirection.Top;
					case PlacementMode.Top: return BetterBorderDirection.Bottom;
					case PlacementMode.Left: return BetterBorderDirection.Right;
					case PlacementMode.Right: return BetterBorderDirection.Left;
				}

				return Direction;
			}
		}

		public BetterBorderDirection Direction
		{
			get => (BetterBorderDirection)GetValue(DirectionProperty);
			set => SetValue(DirectionProperty, value);
		}

		/// <summary>
		/// Changing Direction lays out the parts again right away.
		/// </summary>
		private static void DirectionProperty_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			((BetterBorder)d).Direction_Changed();
		}

		public double ArrowHeight
		{
			get => (double)GetValue(ArrowHeightProperty);
			set => SetValue(ArrowHeightProperty, value);
		}

		public double ArrowWidth
		{
			get => (double)GetValue(ArrowWidthProperty);
			set => SetValue(ArrowWidthProperty, value);
		}
	}
}
