/*
 * Code-behind for the list of items chosen for a share. It passes its browse button and
 * message-options link clicks to the host through the BrowseClick and ShowMessageOptions events.
 * When any of its three warning areas is visible, it raises HideDragDrop and scrolls the item list
 * into view. For the view-only warning it first builds the message text, picking message-options
 * or link-options wording from ShareActionType.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Windows.Ui.Resources;
using DragEventArgs = System.Windows.DragEventArgs;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;
using UserControl = System.Windows.Controls.UserControl;

namespace MeldaRix.Client.Windows.Ui.Controls.Share
{
    /// <summary>
    ///   A list-like control that represents Shares.
    /// </summary>
    public partial class ShareItemListControl : UserControl
    {
        /// <summary>
        /// Defaults to false here, unlike ShareDropControl, which defaults its plain property to
        /// true.
        /// </summary>
        public static readonly DependencyProperty SupportsMultipleItemsProperty =
            DependencyProperty.Register("SupportsMultipleItems", typeof(bool), typeof(ShareItemListControl),
                                        new PropertyMetadata(false));

        public static readonly DependencyProperty ShareTypeProperty = DependencyProperty.Register("ShareActionType",
            typeof(ShareActionType), typeof(ShareItemListControl), new PropertyMetadata(ShareActionType.Email));

        /// <summary>
        /// Both texts start empty and are filled in WarningBorder_IsVisibleChanged whenever the
        /// view-only warning is visible.
        /// </summary>
        public static readonly DependencyProperty ViewOnlyShareErrorMessageProperty =
            DependencyProperty.Register(nameof(ViewOnlyShareErrorMessage), typeof(string), typeof(ShareItemListControl),
                                        new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty ViewOnlyShareErrorHighlightTextProperty =
            DependencyProperty.Register(nameof(ViewOnlyShareErrorHighlightText), typeof(string),
                                        typeof(ShareItemListControl), new PropertyMetadata(string.Empty));

        public ShareItemListControl()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Passes the original routed event args on, so handlers see the button's click data.
        /// </summary>
        private void BetterButton_Click(object sender, RoutedEventArgs e)
        {
            this.BrowseClick?.Invoke(this, e);
        }

        private void OnErrorMessageDismissed(object sender, System.EventArgs args)
        {
            this.SelectedItemsControl.BringIntoView();
        }

        public event RoutedEventHandler BrowseClick;

        /// <summary>
        /// Plain event with empty args, raised whenever one of the warning areas is visible after a
        /// visibility change.
        /// </summary>
        public event System.EventHandler HideDragDrop;

        public event RoutedEventHandler ShowMessageOptions;
        
        public bool SupportsMultipleItems
        {
            get => (bool)this.GetValue(SupportsMultipleItemsProperty);
            set => this.SetValue(SupportsMultipleItemsProperty, value);
        }

        public ShareActionType ShareActionType
        {
            get => (ShareActionType)this.GetValue(ShareTypeProperty);
            set => this.SetValue(ShareTypeProperty, value);
        }

        public string ViewOnlyShareErrorMessage
        {
            get => (string)this.GetValue(ViewOnlyShareErrorMessageProperty);
            set => this.SetValue(ViewOnlyShareErrorMessageProperty, value);
        }

        public string ViewOnlyShareErrorHighlightText
        {
            get => (string)this.GetValue(ViewOnlyShareErrorHighlightTextProperty);
            set => this.SetValue(ViewOnlyShareErrorHighlightTextProperty, value);
        }

        /// <summary>
        /// Reads each element's current Visibility instead of e.NewValue, so any of the warning
        /// elements can share this handler.
        /// </summary>
        private void WarningBorder_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (this.ViewOnlyWarningBorder.Visibility == Visibility.Visible)
            {
                // The highlight text is set first because the formatted message embeds it. An
                // Email share gets the message-options wording, and any other type gets the
                // link-options wording.
                this.ViewOnlyShareErrorHighlightText = this.ShareActionType == ShareActionType.Email
                    ? AppResources.Share_MessageOptions
                    : AppResources.Share_LinkOptions;

                this.ViewOnlyShareErrorMessage = string.Format(AppResources.ViewOnly_NotSupported, this.ViewOnlyShareErrorHighlightText);
            }

            // Runs whenever at least one of the three warnings is visible, so HideDragDrop can be
            // raised again on each later visibility change.
            if (this.ViewOnlyWarningBorder.Visibility == Visibility.Visible ||
                this.ZoneViolationMessageControl.Visibility == Visibility.Visible ||
                this.EEViolationMessageControl.Visibility == Visibility.Visible)
            {
                this.HideDragDrop?.Invoke(this, System.EventArgs.Empty);
                this.SelectedItemsControl.BringIntoView();
            }
        }

        /// <summary>
        /// Forwards the same routed args to the host, which decides how message options are shown.
        /// </summary>
        private void EditMessageOptionsLink_OnHighlightTextClick(object sender, RoutedEventArgs e)
        {
            this.ShowMessageOptions?.Invoke(this, e);
        }
    }
}
