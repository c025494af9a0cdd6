/*
 * Shows and edits a note for an INoteProvider view model, which also serves as the DataContext.
 * Loading starts from the constructor without being awaited. Once loading finishes, the edit
 * button appears if editing is allowed, and edit mode opens at once when requested. The view
 * switches between a read-only label and a text box. Save runs EditDescriptionCommand, and Cancel
 * copies Item.Description back. When the dialog was opened in edit mode, either action closes it.
 * The UTF-8 byte size of the text decides whether Save is enabled.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.ViewModels.Services;
using MeldaRix.Client.Windows.Ui.Resources;

namespace MeldaRix.Client.Windows.Ui.Dialogs {
    /// <summary>
    /// Interaction logic for NotesDialog.xaml
    /// </summary>
    public partial class NotesDialog {
        private readonly bool editMode;
        /// <summary>
        /// The limit is measured in UTF-8 bytes, not characters. Example: 2000 "é" characters take
        /// 4000 bytes and pass, while 2001 take 4002 and disable Save.
        /// </summary>
        private const int NoteBytesLimit = 4000;

        /// <summary>
        /// The view model is set before InitializeComponent so bindings see the DataContext, and
        /// InitializeComponent runs before LoadAsync so the named elements it touches exist.
        /// </summary>
        public NotesDialog(INoteProvider item, bool startInEditMode = false) : base(AppResources.Note) {
            ViewModel = item;
            editMode = startInEditMode;
            InitializeComponent();
            LoadAsync().Forget();
        }

        protected override AnalyticsPage Page => AnalyticsPage.Note;

        private async Task LoadAsync() {
            await ViewModel.LoadAsync();
            // The edit button appears, and startInEditMode takes effect, only when the command
            // allows editing after loading.
            if (ViewModel.EditDescriptionCommand.CanExecute()) {
                EditButton.Visibility = Visibility.Visible;
                if (editMode) {
                    EditButton_Click(null, null);
                }
            }
        }

        #region Properties

        /// <summary>
        /// Backed by DataContext, so it reads null if the DataContext is replaced with something
        /// that is not an INoteProvider.
        /// </summary>
        private INoteProvider ViewModel {
            get { return DataContext as INoteProvider; }
            set { DataContext = value; }
        }

        #endregion

        #region Event Handler
        /// <summary>
        /// Clicking the note area enters edit mode when editing is allowed. Repeating this while
        /// already editing only reapplies the same visibility changes.
        /// </summary>
        private void Grid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
            if (ViewModel.EditDescriptionCommand.CanExecute()) {
                EditButton_Click(null, null);
            }
        }
        private void EditButton_Click(object sender, RoutedEventArgs e) {
            NotesLabel.Visibility       = Visibility.Collapsed;
            EditButton.Visibility       = Visibility.Collapsed;
            CancelNoteButton.Visibility = Visibility.Visible;
            SaveButton.Visibility       = Visibility.Visible;
            NotesTextBox.Visibility     = Visibility.Visible;
            // Puts the caret at the end of the existing text with nothing selected.
            NotesTextBox.Select(NotesTextBox.Text.Length, 0);
            NotesTextBox.Focus();
            // The highlighted border marks the editing state; ResetContentBorder restores the base
            // class defaults of zero thickness and white.
            ContentBorderThickness = new Thickness(2);
            ContentBorderBrush     = (SolidColorBrush)FindResource("AppPrimaryBrush");
            
        }

        private void CancelNoteButton_Click(object sender, RoutedEventArgs e) {
            // Discards the edit by copying the stored description back into the editable one.
            ViewModel.Description       = ViewModel.Item.Description;
            if (editMode) {
                Close();
                return;
            }
            CancelNoteButton.Visibility = Visibility.Collapsed;
            SaveButton.Visibility       = Visibility.Collapsed;
            NotesTextBox.Visibility     = Visibility.Collapsed;
            ErrorBox.Visibility         = Visibility.Collapsed;
            ResetContentBorder();
            NotesLabel.Visibility = Visibility.Visible;
            EditButton.Visibility = Visibility.Visible;
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e) {
            // No limit check is needed here, because NotesTextBox_OnTextChanged disables Save
            // while the text is over the limit.
            ViewModel.EditDescriptionCommand.Execute();
            if (editMode) {
                Close();
                return;
            }
            CancelNoteButton.Visibility = Visibility.Collapsed;
            SaveButton.Visibility       = Visibility.Collapsed;
            NotesTextBox.Visibility     = Visibility.Collapsed;
            ResetContentBorder();
            NotesLabel.Visibility = Visibility.Visible;
            EditButton.Visibility = Visibility.Visible;
            // Re-reads the label's bound text from the source so it shows the saved value.
            NotesLabel.GetBindingExpression(TextBlock.TextProperty)
                      .UpdateTarget();

        }

        private void ResetContentBorder() {
            ContentBorderThickness = new Thickness(0);
            ContentBorderBrush     = new SolidColorBrush(Colors.White);
        }

        private void NotesTextBox_OnTextChanged(object sender, TextChangedEventArgs e) {
            // Runs on every change, so the error box and Save button follow the current size.
            if (Encoding.UTF8.GetByteCount(NotesTextBox.Text) > NoteBytesLimit) {
                ErrorBox.Visibility      = Visibility.Visible;
                SaveButton.IsEnabled     = false;
            }
            else {
                ErrorBox.Visibility      = Visibility.Collapsed;
                SaveButton.IsEnabled     = true;
            }
        }
        #endregion

    }
}
