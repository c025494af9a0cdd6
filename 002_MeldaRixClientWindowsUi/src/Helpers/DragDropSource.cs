/*
 * Starts a drag from a ListView once the left button, pressed over an item, moves more than
 * MinDistanceBeforeDrag with at least one item selected. The three preview mouse handlers share
 * startPoint, mouseIsOnListViewItem and dragging. Button-down records whether and where the press
 * landed on an item, move measures the distance and fires the drag, and button-up clears the
 * state. A subscribed DoDragDrop handler replaces the default WPF drag, which copies the selected
 * items.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MeldaRix.Client.Windows.Ui.Extensions;

namespace MeldaRix.Client.Windows.Ui.Helpers
{
	public class DragDropSource : DependencyObject
	{
		private const double MinDistanceBeforeDrag = 10;
		private Point startPoint;
		private bool mouseIsOnListViewItem;
		private bool dragging;

		public event EventHandler DoDragDrop;

		public ListView Target { get; private set; }

		public DragDropSource(ListView target)
		{
			Target = target;

			Target.PreviewMouseLeftButtonDown += Target_PreviewMouseLeftButtonDown;
			Target.PreviewMouseMove += Target_PreviewMouseMove;
			Target.PreviewMouseLeftButtonUp += Target_PreviewMouseLeftButtonUp;
		}

		private object GetItemUnderMouse(MouseButtonEventArgs e)
		{
			ListViewItem listItem = null;

			if (e.OriginalSource is FrameworkContentElement)
			{
				listItem = Target.ContainerFromElement((FrameworkContentElement) e.OriginalSource) as ListViewItem;
			}
			else
			{
				listItem = Target.ContainerFromElement((Visual) e.OriginalSource) as ListViewItem;
			}

			if (listItem == null)
			{
				return null;
			}

			// Gives the bound data item rather than the container, so a press on an empty row area
			// returns null.
			return listItem.DataContext;
		}

		private void Target_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			var position = e.GetPosition(Target);
			if (GetItemUnderMouse(e) != null)
			{
				mouseIsOnListViewItem = true;
				startPoint = position;
			}
			else
			{
				mouseIsOnListViewItem = false;
				// A press off any item clears the drag state, so later moves during this press
				// never start a drag.
				startPoint = new Point();
				dragging = false;
			}
		}

		private void Target_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			mouseIsOnListViewItem = false;
			dragging = false;
		}

		private void Target_PreviewMouseMove(object sender, MouseEventArgs e)
		{
			if (mouseIsOnListViewItem && Target.SelectedItems.Count > 0 && e.LeftButton == MouseButtonState.Pressed)
			{
				var position = e.GetPosition(Target);
				// Once dragging is set, each further move with the button held fires again without
				// rechecking the distance.
				if (dragging || (startPoint.Distance(position) > MinDistanceBeforeDrag))
				{
					dragging = true;
					Debug.WriteLine("STARTING DRAGDROP");
					if (DoDragDrop != null)
					{
						DoDragDrop(this, new EventArgs());
					}
					else
					{
						System.Windows.DragDrop.DoDragDrop(Target, Target.SelectedItems, DragDropEffects.Copy);
					}
				}
			}
			else
			{
				// Any move that fails the checks resets the state, for example one made after the
				// button was released outside the list.
				mouseIsOnListViewItem = false;
				dragging = false;
			}
		}
	}
}
