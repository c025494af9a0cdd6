/*
 * A templated drop-target control that tracks whether a drag is over it and exposes appearance
 * settings for its template to bind. The drag-feedback calls drive the IsDragOver flag: entering
 * sets it, and both leaving and dropping clear it, so the template can react while a drag hovers.
 * The other properties are a click command with a ShowCommand switch, an orientation and a prompt
 * string. They are plain dependency properties with no change callbacks, so their whole effect
 * comes through the template's bindings.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace MeldaRix.Client.Windows.Ui.Controls.DragDrop
{
	public class DragDropAdorner : Control, IDragDropFeedback
	{
		public void OnDragEnter()
		{
			this.IsDragOver = true;
		}

		public void OnDragLeave()
		{
			this.IsDragOver = false;
		}

		public void OnDrop()
		{
			// A drop ends the hover just as leaving does; without this, IsDragOver would stay true
			// after a drop.
			this.IsDragOver = false;
		}

		public Brush HoverBackground
		{
			get
			{
				return (Brush)base.GetValue(DragDropAdorner.HoverBackgroundProperty);
			}
			set
			{
				base.SetValue(DragDropAdorner.HoverBackgroundProperty, value);
			}
		}

		public bool IsDragOver
		{
			get
			{
				return (bool)base.GetValue(DragDropAdorner.IsDragOverProperty);
			}
			// The setter is private, so through this property only the three feedback methods
			// change the flag.
			private set
			{
				base.SetValue(DragDropAdorner.IsDragOverProperty, value);
			}
		}

		public ICommand ClickCommand
		{
			get
			{
				return (ICommand)base.GetValue(DragDropAdorner.ClickCommandProperty);
			}
			set
			{
				base.SetValue(DragDropAdorner.ClickCommandProperty, value);
			}
		}

		public bool ShowCommand
		{
			get
			{
				return (bool)base.GetValue(DragDropAdorner.ShowCommandProperty);
			}
			set
			{
				base.SetValue(DragDropAdorner.ShowCommandProperty, value);
			}
		}

		public Orientation Orientation
		{
			get
			{
				return (Orientation)base.GetValue(DragDropAdorner.OrientationProperty);
			}
			set
			{
				base.SetValue(DragDropAdorner.OrientationProperty, value);
			}
		}

		public string Prompt
		{
			get
			{
				return (string)base.GetValue(DragDropAdorner.PromptProperty);
			}
			set
			{
				base.SetValue(DragDropAdorner.PromptProperty, value);
			}
		}

		public static readonly DependencyProperty HoverBackgroundProperty = DependencyProperty.Register("HoverBackground", typeof(Brush), typeof(DragDropAdorner), new PropertyMetadata(null));

		public static readonly DependencyProperty IsDragOverProperty = DependencyProperty.Register("IsDragOver", typeof(bool), typeof(DragDropAdorner), new PropertyMetadata(false));

		public static readonly DependencyProperty ClickCommandProperty = DependencyProperty.Register("ClickCommand", typeof(ICommand), typeof(DragDropAdorner), new PropertyMetadata(null));

		/// <summary>
		/// Defaults to true, so the command part is shown unless the control's user sets it to
		/// false.
		/// </summary>
		public static readonly DependencyProperty ShowCommandProperty = DependencyProperty.Register("ShowCommand", typeof(bool), typeof(DragDropAdorner), new PropertyMetadata(true));

		public static readonly DependencyProperty OrientationProperty = DependencyProperty.Register("Orientation", typeof(Orientation), typeof(DragDropAdorner), new PropertyMetadata(Orientation.Vertical));

		public static readonly DependencyProperty PromptProperty = DependencyProperty.Register("Prompt", typeof(string), typeof(DragDropAdorner), new PropertyMetadata(null));
	}
}
