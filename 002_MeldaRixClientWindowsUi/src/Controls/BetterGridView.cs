/*
 * Makes a ListView's margins change while its content scrolls vertically, and sets IsScrolling for
 * as long as the scrolling lasts. Initialize must be called with the owning ListView after its
 * visual tree exists. It finds the scroll presenters, stores their current margins and the scroll
 * margins from application resources, and subscribes to ScrollChanged. A scroll applies the scroll
 * margins, polls the vertical offset until it stops changing, and then restores the stored
 * margins.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using MeldaRix.Client.Windows.Ui.Extensions;

namespace MeldaRix.Client.Windows.Ui.Controls
{
	/// <summary>
	/// Custom GridView class that tracks whether its parent ListView is scrolling.
	/// </summary>
	public class BetterGridView : GridView
	{
		private ListView parent;
		private ScrollContentPresenter scrollContentPresenter;
		private ItemsPresenter itemsPresenter;
		private Thickness scrollContentPresenterOnScrollThickness;
		private Thickness scrollContentPresenterDefaultThickness;
		private Thickness itemsPresenterOnScrollThickness;
		private Thickness itemsPresenterDefaultThickness;
		private Rectangle headerBackgroundRectangle;

		/// <summary>
		/// These are delays in milliseconds. Polling first waits InitialScrollDelay, then waits
		/// ScrollIncrementCheckDelay between each later check.
		/// </summary>
		public const int InitialScrollDelay = 50;
		public const int ScrollIncrementCheckDelay = 10;

		public static readonly DependencyProperty IsScrollingProperty =
			DependencyProperty.Register("IsScrolling", typeof(bool), typeof(BetterGridView), 
					new PropertyMetadata(false));

		public bool IsScrolling
		{
			get { return (bool) GetValue(IsScrollingProperty); }
			set { SetValue(IsScrollingProperty, value); }
		}

		/// <summary>
		/// If either presenter is missing, no scroll listener is attached and the margins never
		/// change.
		/// </summary>
		public void Initialize(ListView parentListView)
		{
			parent = parentListView;

			if (!FindNecessaryVisualChildren()) { return; }
			RegisterScrollEventListener();
		}

		/// <summary>
		/// The default margins are read once, here, and are the values ResetScrollOffset puts back.
		/// FindResource throws if either offset resource is not defined in the application
		/// resources.
		/// </summary>
		private bool FindNecessaryVisualChildren()
		{
			var sv = parent.FindVisualChild<ScrollViewer>(1);
			if (sv != null && sv.Template != null)
			{
				this.headerBackgroundRectangle = sv.Template.FindName("HeaderBackgroundRect", sv) as Rectangle;
			}

			scrollContentPresenter = parent.FindVisualChild<ScrollContentPresenter>(1);
			if (scrollContentPresenter == null) { return false; }
			itemsPresenter = scrollContentPresenter.FindVisualChild<ItemsPresenter>(1);
			if (itemsPresenter == null) { return false; }

			scrollContentPresenterDefaultThickness = scrollContentPresenter.Margin;
			scrollContentPresenterOnScrollThickness = (Thickness)Application.Current.FindResource("ListViewItemScrollViewerOffset");
			itemsPresenterDefaultThickness = itemsPresenter.Margin;
			itemsPresenterOnScrollThickness = (Thickness)Application.Current.FindResource("ListViewItemPresenterOffset");

			return true;
		}

		private void ApplyScrollOffset()
		{
			scrollContentPresenter.Margin = scrollContentPresenterOnScrollThickness;
			itemsPresenter.Margin = itemsPresenterOnScrollThickness;
		}

		private void RegisterScrollEventListener()
		{
			parent.FindVisualChild<ScrollViewer>(1).ScrollChanged += ScrollViewerOnScrollChanged;
		}
        
		/// <summary>
		/// The IsScrolling check lets only one polling loop run at a time, so scroll events during
		/// a scroll do nothing. Example: the offset is 100 before the 50 ms wait and 140 after it,
		/// so the loop runs. If it is still 140 after the next 10 ms, the loop ends and the margins
		/// reset.
		/// </summary>
		private async void ScrollViewerOnScrollChanged(object sender, ScrollChangedEventArgs scrollChangedEventArgs)
		{
			var scrollViewer = sender as ScrollViewer;
			if (scrollViewer == null) { return; }

			if (scrollChangedEventArgs.VerticalChange != 0 && IsScrolling == false)
			{
				IsScrolling = true;
				ApplyScrollOffset();

				var offset = scrollViewer.VerticalOffset;

				await Task.Delay(InitialScrollDelay);
				while (offset != scrollViewer.VerticalOffset)
				{
					offset = scrollViewer.VerticalOffset;
					await Task.Delay(ScrollIncrementCheckDelay);
				}

				ResetScrollOffset();
			}
		}

		private void ResetScrollOffset()
		{
			scrollContentPresenter.Margin = scrollContentPresenterDefaultThickness;
			itemsPresenter.Margin = itemsPresenterDefaultThickness;

			IsScrolling = false;
		}
	}
}
