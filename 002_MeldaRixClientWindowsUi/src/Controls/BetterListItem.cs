/*
 * Changes how a ListView item handles left-button presses, so that a selected item pressed without
 * Control is only updated on release.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MeldaRix.Client.Windows.Ui.Extensions;

namespace MeldaRix.Client.Windows.Ui.Controls
{
    public class BetterListItem : ListViewItem
    {
        // Code to make sure that the Listview doesn't flicker when selecting multiple items.
        // http://stackoverflow.com/questions/3276008/wpf-listview-with-multiselect-flickering-when-selecting-mult(first answer).
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            // If the item is already selected and Control is not held, the press does nothing, so
            // the selection stays the same while the button is down.
            if ((IsSelected) && ((Keyboard.Modifiers & ModifierKeys.Control) == 0))
            {
                return;
            }

            var visualParent = this.GetVisualParent<ListView>();
            if (visualParent != null && visualParent.SelectedItem == null)
            {
                visualParent.SelectedItem = this.DataContext;
            }
            else
            {
                base.OnMouseLeftButtonDown(e);
            }
        }

        /// <summary>
        /// When Control is not held, the press handling deferred by OnMouseLeftButtonDown is run
        /// now, on release, before the normal release handling.
        /// </summary>
        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            if ((Keyboard.Modifiers & ModifierKeys.Control) == 0)
            {
                base.OnMouseLeftButtonDown(e);
            }

            base.OnMouseLeftButtonUp(e);
        }
    }
}
