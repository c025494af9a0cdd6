/*
 * A lookless control that shows an icon, a name and a description. The static constructor makes
 * WPF look up its default style by this type, and the three values are dependency properties so
 * the template can bind to them.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
namespace MeldaRix.Client.Windows.Ui.Controls
{
    public class DashboardItemView : Control
    {
        /// <summary>
        /// The icon defaults to null, while the name and description default to the empty string,
        /// so text bindings get null only if it is set explicitly.
        /// </summary>
        public static readonly DependencyProperty ItemIconSourceProperty =
         DependencyProperty.Register("ItemIconSource", typeof(ImageSource), typeof(DashboardItemView), new PropertyMetadata(null));

        public static readonly DependencyProperty ItemNameProperty =
            DependencyProperty.Register("ItemName", typeof(string), typeof(DashboardItemView), new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty DescriptionProperty =
   DependencyProperty.Register("Description", typeof(string), typeof(DashboardItemView), new PropertyMetadata(string.Empty));

        static DashboardItemView()
        {
            // Without this override, the control keeps the base Control style key and does not
            // pick up the template meant for this type.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(DashboardItemView), new FrameworkPropertyMetadata(typeof(DashboardItemView)));
        }

        public ImageSource ItemIconSource
        {
            get { return (ImageSource)GetValue(ItemIconSourceProperty); }
            set { SetValue(ItemIconSourceProperty, value); }
        }

        public string ItemName
        {
            get { return (string)GetValue(ItemNameProperty); }
            set { SetValue(ItemNameProperty, value); }
        }

        public string Description
        {
            get { return (string)GetValue(DescriptionProperty); }
            set { SetValue(DescriptionProperty, value); }
        }
    }
}
