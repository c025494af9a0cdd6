/*
 * Tells its base class which ScrollViewer to use by searching the template of ShareItemControl for
 * the element named "ItemsScrollViewer".
 */
using System.Windows.Controls;

namespace MeldaRix.Client.Windows.Ui.Controls.Share.Unified.SubControl
{
    public partial class ViewItemsControl
    {
        public ViewItemsControl()
        {
            InitializeComponent();
        }

        protected override ScrollViewer GetScrollViewer()
        {
            var itemsControl = ShareItemControl; 
            // Gives null if no such element exists or if it is not a ScrollViewer.
            return itemsControl.Template.FindName("ItemsScrollViewer", itemsControl) as ScrollViewer;
        }
    }
}
