/*
 * A Canvas with one extra double property that starts at 0. Its plain metadata requests no layout,
 * so changing the value does not by itself re-measure or re-arrange the canvas.
 */
using System.Windows;
using System.Windows.Controls;

namespace MeldaRix.Client.Windows.Ui.Controls.Onboarding
{
	public class PagerContentCanvas : Canvas
	{
		public double PagerContentOffset
		{
			get
			{
				return (double)base.GetValue(PagerContentCanvas.PagerContentOffsetProperty);
			}
			set
			{
				base.SetValue(PagerContentCanvas.PagerContentOffsetProperty, value);
			}
		}

		public static readonly DependencyProperty PagerContentOffsetProperty = DependencyProperty.Register("PagerContentOffset", typeof(double), typeof(PagerContentCanvas), new PropertyMetadata(0.0));
	}
}
