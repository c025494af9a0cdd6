/*
 * Fills the edit button's drop-down with only the link commands the view model can run at that
 * moment, and rebuilds it on each DataContext change. Each click of the main button attaches popup
 * Opened and Closed handlers, which switch the ellipsis icon between its normal and hover images.
 * The Closed handler detaches both handlers again, so they stay attached only while a menu is in
 * use. On unload the view model is notified and every handler this control attached is removed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Ui.ViewModels.Share;
using MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified.SubControl;

namespace MeldaRix.Client.Windows.Ui.Controls.Share.Unified.SubControl {
    /// <summary>
    /// Interaction logic for LinkControl.xaml
    /// </summary>
    public partial class LinkControl {
        /// <summary>
        /// Internal names given to each menu entry; the visible labels come from AppResources.
        /// </summary>
        private const string EditOptionsName = "EditOptions";
        private const string ReplaceLinkName = "ReplaceLink";
        private const string DeleteLinkName = "DeleteLink";
        private const string EmailWithMailAppName = "EmailWithMailAppLink";

        /// <summary>
        /// Static, so the SVG files are loaded once and the image sources are shared by every
        /// LinkControl.
        /// </summary>
        private static readonly ImageSource EllipsisImage = SvgImage.FromUri(new Uri("pack://application:,,,/MeldaRix;component/Assets/Common/ShareLink/linkOptionsDots.svg"));
        private static readonly ImageSource EllipsisHoverImage = SvgImage.FromUri(new Uri("pack://application:,,,/MeldaRix;component/Assets/Common/ShareLink/linkShowDots_hover.svg"));

        public LinkControl() {
            InitializeComponent();

            DataContextChanged += LinkControl_DataContextChanged;
            EditButton.MainButton.Click += MainButton_Click;
        }

        /// <summary>
        /// Does nothing when PopupMenu is null at click time; without this subscription the
        /// ellipsis icon never changes.
        /// </summary>
        private void MainButton_Click(object sender, RoutedEventArgs e) {
            if (EditButton.PopupMenu != null) {
                EditButton.PopupMenu.Opened += PopupMenu_Opened;
                EditButton.PopupMenu.Closed += PopupMenu_Closed;
            }
        }

        private void PopupMenu_Closed(object sender, EventArgs e) {
            // Restores the normal icon and unsubscribes, so the next click starts from a clean
            // state.
            EllipsisButton.ImageSource = EllipsisImage;
            if (EditButton.PopupMenu != null) {
                EditButton.PopupMenu.Opened -= PopupMenu_Opened;
                EditButton.PopupMenu.Closed -= PopupMenu_Closed;
            }
        }

        private void PopupMenu_Opened(object sender, EventArgs e) {
            EllipsisButton.ImageSource = EllipsisHoverImage;
        }

        private void LinkControl_DataContextChanged(
            object sender,
            DependencyPropertyChangedEventArgs e) {
            // The menu depends on the view model's permissions, so it must be rebuilt whenever a
            // different view model arrives.
            LoadSubCommandsForEdit();
        }

        private void LoadSubCommandsForEdit() {
            var linkControlViewModel = DataContext as LinkControlViewModel;
            if (linkControlViewModel != null) {
                //Clear whatever is there and repopulate
                EditButton.SubCommands.Clear();

                // Set up the drop down list based on the users permissions
                TryAddSubCommand(EditOptionsName, AppResources.Share_EditOptions, linkControlViewModel.EditLinkOptionsCommand);
                // Entries are added in call order. For example, if only DeleteLinkCommand reports
                // false, the menu shows three entries: edit options, replace and email.
                TryAddSubCommand(ReplaceLinkName, AppResources.Share_ReplaceLink, linkControlViewModel.ReplaceLinkCommand);
                TryAddSubCommand(DeleteLinkName, AppResources.Share_DeleteLink, linkControlViewModel.DeleteLinkCommand);
                TryAddSubCommand(EmailWithMailAppName, AppResources.Action_EmailWithMailApp, linkControlViewModel.EmailWithMailAppCommand);
            }
        }

        /// <summary>
        /// CanExecute is checked only once, when the menu is built. A command that becomes runnable
        /// later stays hidden until DataContext changes again. No current caller passes
        /// commandParameter, so menu entries are created with null.
        /// </summary>
        private void TryAddSubCommand(string name, string label, System.Windows.Input.ICommand command, object commandParameter = null) {
            if (command.CanExecute(null)) {
                EditButton.SubCommands.Add(new MenuButton(name, label, command, commandParameter));
            }
        }

        /// <summary>
        /// Undoes every subscription made in the constructor and on click, so the control can be
        /// released after unloading.
        /// </summary>
        private void UserControl_Unloaded(object sender, RoutedEventArgs e) {
            var viewModel = DataContext as LinkControlViewModel;
            if (viewModel != null) {
                viewModel.OnUnloaded();
            }
            DataContextChanged -= LinkControl_DataContextChanged;
            EditButton.MainButton.Click -= MainButton_Click;
            if (EditButton.PopupMenu != null) {
                EditButton.PopupMenu.Opened -= PopupMenu_Opened;
                EditButton.PopupMenu.Closed -= PopupMenu_Closed;
            }
        }
    }
}
