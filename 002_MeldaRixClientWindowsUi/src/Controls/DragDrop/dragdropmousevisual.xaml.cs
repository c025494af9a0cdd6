/*
 * Builds the image shown under the pointer during a drag: a cascade of icons for at most the first
 * three external file names in the dragged data. The icon Grid comes from the template part
 * "IconStack". The stack is rebuilt both on Loaded and whenever DragData changes, since either one
 * can come first. Each icon comes from the shared item-icon converter and is shown either in a
 * plain Image or as the DataContext of an IconTemplate instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using MeldaRix.Client.Windows.Ui.Converters;
using MeldaRix.Client.Windows.Ui.Extensions;

namespace MeldaRix.Client.Windows.Ui.Controls.DragDrop
{
	public class DragDropMouseVisual : ContentControl
	{
		private Grid iconStack;

		public DragDropMouseVisual()
		{
			base.Loaded += this.DragDropMouseVisual_Loaded;
		}

		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();
			this.iconStack = (base.GetTemplateChild("IconStack") as Grid);
		}

		private void DragDropMouseVisual_Loaded(object sender, RoutedEventArgs e)
		{
			this.UpdateIconStack();
		}

		private void UpdateIconStack()
		{
			// DragData can change before the template is applied; when that happens, the rebuild
			// on Loaded fills the stack later.
			if (this.iconStack == null)
			{
				return;
			}
			// Clearing before the null check means that setting DragData to null leaves the stack
			// empty.
			this.iconStack.Children.Clear();
			if (this.DragData == null)
			{
				return;
			}
			List<string> list = this.DragData.GetExternalFileNames().Take(3).ToList<string>();
			for (int i = 0; i < list.Count; i++)
			{
				object fileName = list[i];
				DrawingImage drawingImage = (DrawingImage)DragDropMouseVisual.IconConverter.Convert(fileName, null, null, null);
				FrameworkElement frameworkElement;
				if (this.IconTemplate == null)
				{
					frameworkElement = new Image
					{
						Source = drawingImage
					};
				}
				else
				{
					frameworkElement = (FrameworkElement)this.IconTemplate.LoadContent();
					frameworkElement.DataContext = drawingImage;
				}
				// Offsets cascade by 5 per icon: the first at (0,0), the second at (5,5), the
				// third at (10,10), and each later child is drawn on top in the Grid.
				frameworkElement.Margin = new Thickness(i * 5, i * 5, 0.0, 0.0);
				this.iconStack.Children.Add(frameworkElement);
			}
		}

		public IDataObject DragData
		{
			get
			{
				return (IDataObject)base.GetValue(DragDropMouseVisual.DragDataProperty);
			}
			set
			{
				base.SetValue(DragDropMouseVisual.DragDataProperty, value);
			}
		}

		private static void DragData_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			((DragDropMouseVisual)d).UpdateIconStack();
		}

		public ControlTemplate IconTemplate
		{
			get
			{
				return (ControlTemplate)base.GetValue(DragDropMouseVisual.IconTemplateProperty);
			}
			set
			{
				base.SetValue(DragDropMouseVisual.IconTemplateProperty, value);
			}
		}

		private static readonly ItemIconConverter IconConverter = new ItemIconConverter();

		public static readonly DependencyProperty DragDataProperty = DependencyProperty.Register("DragData", typeof(IDataObject), typeof(DragDropMouseVisual), new PropertyMetadata(null, new PropertyChangedCallback(DragDropMouseVisual.DragData_Changed)));

		public static readonly DependencyProperty IconTemplateProperty = DependencyProperty.Register("IconTemplate", typeof(ControlTemplate), typeof(DragDropMouseVisual), new PropertyMetadata(null));
	}
}
