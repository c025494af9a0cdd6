/*
 * Shows placeholder content over empty input controls through attached properties. Setting
 * Watermark on a control hooks its load, unload, focus and content-change events. Each handler
 * asks ShouldShowWatermark whether to add or remove a WatermarkAdorner in the control's adorner
 * layer. A string watermark becomes a TextBlock positioned by the VerticalAlignment and
 * HorizontalAlignment attached properties, while any other object is shown as given. A static
 * dictionary maps each items control's ItemContainerGenerator back to its control, because
 * ItemsChanged reports the generator as sender.
 */
using MeldaRix.Client.Windows.Ui.Controls;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace MeldaRix.Client.Windows.Ui.Helpers
{
	public class WatermarkHelper
	{
		/// <summary>
		/// Default Center; when Center, ShowWatermark measures the string watermark and offsets it
		/// down so it sits midway in the control.
		/// </summary>
		public static readonly DependencyProperty VerticalAlignmentProperty =
			DependencyProperty.RegisterAttached("VerticalAlignment", typeof(VerticalAlignment),
				typeof(WatermarkHelper), new PropertyMetadata(VerticalAlignment.Center));

		/// <summary>
		/// Default Left; Right makes ShowWatermark push the string watermark against the right
		/// edge, keeping the same small inset.
		/// </summary>
		public static readonly DependencyProperty HorizontalAlignmentProperty =
			DependencyProperty.RegisterAttached("HorizontalAlignment", typeof(HorizontalAlignment),
				typeof(WatermarkHelper), new PropertyMetadata(HorizontalAlignment.Left));

		/// <summary>
		/// Holds any object; only a string is turned into a styled TextBlock, other values go to
		/// the adorner unchanged.
		/// </summary>
		public static readonly DependencyProperty WatermarkProperty = DependencyProperty.RegisterAttached("Watermark",
			typeof(object), typeof(WatermarkHelper),
			new FrameworkPropertyMetadata(null, OnWatermarkChanged));

		/// <summary>
		/// Static, so entries live until Control_Unloaded removes them; Control_Loaded puts them
		/// back.
		/// </summary>
		private static readonly Dictionary<object, ItemsControl> ItemsControls = new Dictionary<object, ItemsControl>();

		public static VerticalAlignment GetVerticalAlignment(DependencyObject obj)
		{
			return (VerticalAlignment)obj.GetValue(VerticalAlignmentProperty);
		}

		public static void SetVerticalAlignment(DependencyObject obj, VerticalAlignment value)
		{
			obj.SetValue(VerticalAlignmentProperty, value);
		}

		public static HorizontalAlignment GetHorizontalAlignment(DependencyObject obj)
		{
			return (HorizontalAlignment)obj.GetValue(HorizontalAlignmentProperty);
		}

		public static void SetHorizontalAlignment(DependencyObject obj, HorizontalAlignment value)
		{
			obj.SetValue(HorizontalAlignmentProperty, value);
		}

		public static object GetWatermark(DependencyObject d)
		{
			return d.GetValue(WatermarkProperty);
		}

		public static void SetWatermark(DependencyObject d, object value)
		{
			d.SetValue(WatermarkProperty, value);
		}

		private static void OnWatermarkChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			// The target must be a Control; the cast throws for any other DependencyObject.
			var control = (Control)d;
			control.Loaded += Control_Loaded;
			control.Unloaded += Control_Unloaded;

			// Only text-like controls hide the watermark on focus and restore it on blur when
			// still empty.
			if (d is ComboBox || d is TextBox || d is PasswordBox || d is AutoCompleteTextBox || d is BetterTextBox)
			{
				control.GotKeyboardFocus += Control_GotKeyboardFocus;
				control.LostKeyboardFocus += Control_LostKeyboardFocus;
			}

			// ComboBox is an ItemsControl but is excluded, since its emptiness is judged by its
			// Text, not its items.
			if (d is ItemsControl && !(d is ComboBox))
			{
				var itemsControl = (ItemsControl)d;

				// for Items property  
				itemsControl.ItemContainerGenerator.ItemsChanged += ItemsChanged;
				// Keyed by the generator because ItemsChanged reports the generator as sender, not
				// the control; setting the watermark again replaces the same entry.
				ItemsControls[itemsControl.ItemContainerGenerator] = itemsControl;

				// for ItemsSource property  
				var prop = DependencyPropertyDescriptor.FromProperty(ItemsControl.ItemsSourceProperty, itemsControl.GetType());
				// ItemsSource raises no ItemsChanged when replaced, so it is watched through its
				// property descriptor.
				prop.AddValueChanged(itemsControl, ItemsSourceChanged);
			}
		}
		private static void Control_GotKeyboardFocus(object sender, RoutedEventArgs e)
		{
			var c = (Control)sender;
			// Removal is only needed while the control is empty, since only then can a watermark
			// be showing.
			if (ShouldShowWatermark(c))
			{
				RemoveWatermark(c);
			}
		}

		private static void Control_Loaded(object sender, RoutedEventArgs e)
		{
			var control = (Control)sender;
			var isHidden = false;

			// Restores the map entry and ItemsSource hook dropped by Control_Unloaded; removing
			// first keeps one ItemsSource subscription per control.
			if (control is ItemsControl itemsControl && !(control is ComboBox))
			{
				ItemsControls[itemsControl.ItemContainerGenerator] = itemsControl;
				var prop = DependencyPropertyDescriptor.FromProperty(ItemsControl.ItemsSourceProperty, itemsControl.GetType());
				prop.RemoveValueChanged(itemsControl, ItemsSourceChanged);
				prop.AddValueChanged(itemsControl, ItemsSourceChanged);
			}

			if (control is AutoCompleteTextBox)
			{
				var autoCompleteTextBox = (AutoCompleteTextBox)control;

				// Focus lives in the inner TokenControl, so the outer control's IsFocused is not
				// used here.
				if (autoCompleteTextBox.TokenControl != null)
				{
					isHidden = autoCompleteTextBox.TokenControl.IsFocused;
				}

				autoCompleteTextBox.TextChanged += AutoCompleteTextBox_TextChanged;
			}
			else
			{
				isHidden = control.IsFocused;
			}

			// Shows the watermark on load only when the control is empty and not focused.
			if (ShouldShowWatermark(control) && !isHidden)
			{
				ShowWatermark(control);
			}
		}

		private static void Control_Unloaded(object sender, RoutedEventArgs e)
		{
			if (sender is ItemsControl itemsControl && !(sender is ComboBox))
			{
				// Keeps the static map from holding controls that have left the tree.
				ItemsControls.Remove(itemsControl.ItemContainerGenerator);
				DependencyPropertyDescriptor.FromProperty(ItemsControl.ItemsSourceProperty, itemsControl.GetType())
					.RemoveValueChanged(itemsControl, ItemsSourceChanged);
			}
		}

		private static void Control_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
		{
			var c = (Control)sender;
			if (ShouldShowWatermark(c))
			{
				ShowWatermark(c);
			}
		}

		private static void ItemsSourceChanged(object sender, System.EventArgs e)
		{
			var c = (ItemsControl)sender;
			// A null ItemsSource always shows the watermark; otherwise the item count decides.
			if (c.ItemsSource != null)
			{
				if (ShouldShowWatermark(c))
				{
					ShowWatermark(c);
				}
				else
				{
					RemoveWatermark(c);
				}
			}
			else
			{
				ShowWatermark(c);
			}
		}

		private static void ItemsChanged(object sender, ItemsChangedEventArgs e)
		{
			// Events from generators not in the map are ignored, such as those from controls
			// already unloaded.
			if (ItemsControls.TryGetValue(sender, out var c))
			{
				if (ShouldShowWatermark(c))
				{
					ShowWatermark(c);
				}
				else
				{
					RemoveWatermark(c);
				}
			}
		}

		private static void AutoCompleteTextBox_TextChanged(object sender, TextChangedEventArgs textChangedEventArgs)
		{
			var c = (AutoCompleteTextBox)sender;
			if (ShouldShowWatermark(c))
			{
				ShowWatermark(c);
			}
			else
			{
				RemoveWatermark(c);
			}
		}

		private static void RemoveWatermark(UIElement control)
		{
			var layer = AdornerLayer.GetAdornerLayer(control);

			// layer could be null if control is no longer visible  
			if (layer != null)
			{
				var adorners = layer.GetAdorners(control);
				if (adorners == null)
				{
					return;
				}

				foreach (var adorner in adorners)
				{
					if (adorner is WatermarkAdorner)
					{
						// Hidden before removal so it stops drawing even if the layer keeps it
						// briefly.
						adorner.Visibility = Visibility.Hidden;
						layer.Remove(adorner);
					}
				}
			}
		}

		private static void ShowWatermark(Control control)
		{
			var layer = AdornerLayer.GetAdornerLayer(control);

			// layer could be null if control is no longer visible  
			if (layer != null)
			{
				var watermark = GetWatermark(control);

				if (watermark is string)
				{
					// WatermarkForegroundBrush must be reachable from the control's resources,
					// since FindResource throws when it is missing.
					watermark = new TextBlock
					{
						Text = (string)watermark,
						TextTrimming = TextTrimming.CharacterEllipsis,
						FontSize = 12,
						Foreground = control.FindResource("WatermarkForegroundBrush") as Brush
					};
					var top = 0d;
					if (GetVerticalAlignment(control) == VerticalAlignment.Center)
					{
						((TextBlock)watermark).Measure(control.RenderSize);
						var height = ((TextBlock)watermark).DesiredSize;

						// For example, a control 30 high with text measuring 16 high gives top =
						// (30 − 16) / 2 = 7.
						top = (control.ActualHeight - height.Height) / 2;
					}

					// Inset from the left edge is 4 for AutoCompleteTextBox and 2 for others.
					var left = control is AutoCompleteTextBox ? 4d : 2d;
					if (GetHorizontalAlignment(control) == HorizontalAlignment.Right)
					{
						((TextBlock)watermark).Measure(control.RenderSize);
						var width = ((TextBlock)watermark).DesiredSize;

						// For example, width 200, text width 60 and inset 2 give left = 200 − 60 −
						// 2 = 138.
						left = control.ActualWidth - width.Width - left;
					}

					((TextBlock)watermark).Margin = new Thickness(left, top, 0, 0);
				}

				// Remove current watermark before showing a new one
				var adorners = layer.GetAdorners(control);
				if (adorners != null)
				{
					// Drops every existing WatermarkAdorner so that, after the Add below, exactly
					// one remains on this control.
					for (var i = adorners.Length - 1; i >= 0; i--)
					{
						if (adorners[i] is WatermarkAdorner)
						{
							layer.Remove(adorners[i]);
						}
					}
				}

				layer.Add(new WatermarkAdorner(control, watermark));
			}
		}

		private static bool ShouldShowWatermark(Control c)
		{
			// ComboBox must be tested before ItemsControl, which it derives from, or its items
			// would decide instead of its text.
			if (c is ComboBox)
			{
				return (c as ComboBox).Text == string.Empty;
			}

			if (c is TextBox)
			{
				return (c as TextBox).Text == string.Empty;
			}

			if (c is AutoCompleteTextBox)
			{
				return !(c as AutoCompleteTextBox).HasContent;
			}

			if (c is PasswordBox)
			{
				return (c as PasswordBox).Password == string.Empty;
			}

			if (c is ItemsControl)
			{
				// Items reflects ItemsSource when one is set, so both ways of filling the control
				// are counted.
				var items = (c as ItemsControl).Items;
				return items.Count == 0;
			}

			if (c is BetterTextBox)
			{
				return (c as BetterTextBox).Text == string.Empty;
			}

			// Unknown control types never show a watermark.
			return false;
		}
	}

	internal class WatermarkAdorner : Adorner
	{
		private readonly ContentPresenter contentPresenter;

		public WatermarkAdorner(UIElement adornedElement, object watermark)
			: base(adornedElement)
		{
			// Lets clicks and focus pass through to the control underneath.
			IsHitTestVisible = false;

			// The offset follows the control's own margin and padding, plus one pixel, so the text
			// lines up with typed text.
			this.contentPresenter = new ContentPresenter
			{
				Content = watermark,
				Margin = new Thickness(Control.Margin.Left + Control.Padding.Left + 1,
				Control.Margin.Top + Control.Padding.Top, 0, 0)
			};

			// ItemsControl can't perform measurement correctly in PART_ lookless templates
			// so we need to center them
			if (Control is ItemsControl && !(Control is ComboBox))
			{
				this.contentPresenter.VerticalAlignment = VerticalAlignment.Center;
				this.contentPresenter.HorizontalAlignment = HorizontalAlignment.Center;
			}

			// Hides the adorner whenever the control is not visible, without needing a separate
			// event.
			var binding = new Binding("IsVisible");
			binding.Source = adornedElement;
			binding.Converter = new BooleanToVisibilityConverter();
			this.SetBinding(VisibilityProperty, binding);
		}

		protected override int VisualChildrenCount => 1;

		private Control Control => (Control)this.AdornedElement;

		protected override Visual GetVisualChild(int index)
		{
			return this.contentPresenter;
		}

		protected override Size MeasureOverride(Size constraint)
		{
			// Sizes the adorner to the control's rendered size so the content can be placed
			// anywhere over it.
			this.contentPresenter.Measure(Control.RenderSize);
			return Control.RenderSize;
		}

		protected override Size ArrangeOverride(Size finalSize)
		{
			this.contentPresenter.Arrange(new Rect(finalSize));
			return finalSize;
		}
	}
}
