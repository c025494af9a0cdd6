/*
 * A version list control that forwards its list's selection to callers and opens the notes dialog
 * for a version. While loaded, it listens for operation messages. When a note edit arrives and the
 * first selected version is the current one, it copies that version's description onto the item in
 * its data context.
 */
namespace MeldaRix.Client.Windows.Ui.Controls
{
    #region Using Directives

    using System.Collections;
    using System.Windows;
    using System.Windows.Controls;
    using global::MeldaRix.Client.ViewModels;

    #endregion

    /// <summary>
    /// Interaction logic for VersionsListControl.xaml
    /// </summary>
    public partial class VersionsListControl
    {
        public VersionsListControl()
        {
            // Handlers are attached before InitializeComponent so that the first Loaded is not
            // missed.
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;

            InitializeComponent();
        }

        private void ListControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Re-raises the inner list's event with this control as the sender, so callers can
            // read SelectedItems from it.
            this.SelectionChanged?.Invoke(this, e);
        }

        #region Public Properties

        public IList SelectedItems => this.ListControl.SelectedItems;

        #endregion

        #region Public events

        public event SelectionChangedEventHandler SelectionChanged;

        #endregion

        private void OnLoaded(object sender, RoutedEventArgs routedEventArgs)
        {
            // Runs on every load, so the grid view is set up again each time the control is
            // re-added to the tree.
            this.GridView.Initialize(ListControl);
            Ioc.Messenger.Register<Core.Messages.IOperationMessage>(this, true, HandleOperationMessage);
        }

        private void OnUnloaded(object sender, RoutedEventArgs routedEventArgs)
        {
            // Removes every messenger registration this control holds, matching the one made in
            // OnLoaded.
            Ioc.Messenger.Unregister(this);
        }

        #region Event Handlers

        private void ShowNote_Click(object sender, RoutedEventArgs e)
        {
            if (e.Source is BetterButton button && button.DataContext != null)
            {
                // Selecting the current version first lets HandleOperationMessage find it at
                // SelectedItems[0] when the note edit is reported.
                if (button.DataContext is ItemVersionViewModel versionViewModel && versionViewModel.IsCurrent)
                {
                    this.ListControl.SelectedItem = versionViewModel;
                }

                // The button's data context must implement INoteProvider, or the cast throws.
                new Dialogs.NotesDialog((global::MeldaRix.Client.ViewModels.Services.INoteProvider)button.DataContext, false).Show();
            }
        }

        private void HandleOperationMessage(Core.Messages.IOperationMessage msg)
        {
            // Only a note edit on a current version updates the item, because the item's
            // description mirrors its current version's note.
            if (msg.Operation == Core.MeldaRixOperation.EditNote && this.SelectedItems.Count > 0 && this.SelectedItems[0] is ItemVersionViewModel itemVersionViewModel)
            {
                if (itemVersionViewModel.IsCurrent)
                {
                    var item = ((Ui.ViewModels.SfWindowsItemViewModel)this.DataContext).Item as Api.Client.Models.Item;
                    item.Description = itemVersionViewModel.Description;
                }
            }
        }

        #endregion
    }
}
