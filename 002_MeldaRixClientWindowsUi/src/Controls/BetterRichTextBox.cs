/*
 * Builds a RichTextBox around a single Paragraph holding a single Run and keeps a plain-text Text
 * dependency property in step with it. User edits reach OnTextChanged, which copies the trimmed
 * document text into Text; the Text change callback then replaces the run with a fresh one and
 * moves the caret to the end. The paste and selection handlers keep the caret inside the run, and
 * EnforceMaxLength flags and tints text past MaxLength. The isInternal flag marks edits made by
 * the control itself, so OnTextChanged passes them straight to the base class.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;

namespace MeldaRix.Client.Windows.Ui.Controls
{
    /// <summary>
    ///     Rewrite of WPF's RichTextBox, since the original RichTextBox has some bugs :-(
    /// </summary>
    public class BetterRichTextBox : RichTextBox
    {
        /// <summary>
        /// GetPositionAtOffset counts symbols, and entering the Paragraph and then the Run are one
        /// symbol each. Adding 2 therefore lands right after MaxLength characters of the run.
        /// Example: with MaxLength 10 and 12 characters, the last 2 are tinted.
        /// </summary>
        private const int TOLERATED_CHAR_COUNT = 2;

        /// <summary>
        /// The run has to exist before the document is built around it, because the paragraph and
        /// every later check refer to the textRun field.
        /// </summary>
        public BetterRichTextBox()
        {
            CreateTextRun();
            Document = new FlowDocument(new Paragraph(textRun));
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            AcceptsReturn = true;
            IsDocumentEnabled = true;
            Language = XmlLanguage.GetLanguage(Thread.CurrentThread.CurrentCulture.Name);
            DataObject.AddPastingHandler(this, TextBoxPasting);
        }

        private void TextBoxPasting(object sender, DataObjectPastingEventArgs e)
        {
            // When the data object holds no Unicode text, the handler returns without cancelling,
            // so the default paste goes ahead.
            var text = e.DataObject.GetData(DataFormats.UnicodeText) as string;
            if (text == null)
                return;

            // CRLF is collapsed first so each line break becomes exactly one space: a, CRLF, b
            // turns into "a b".
            if (!AcceptsReturn)
                text = text.Replace("\r\n", "\n").Replace("\n", " ");

            // The selection is cleared, the run restored and the caret moved into it before
            // inserting; CancelCommand then keeps the default paste from inserting a second time.
            Selection.Text = string.Empty;
            EnsureRunsCreated();
            EnsureCorrectSelection();
            Selection.Start.InsertTextInRun(text);
            e.CancelCommand();
        }

        protected override void OnSelectionChanged(RoutedEventArgs e)
        {
            // When the selection had to be moved, the base handler is skipped for the rejected
            // position.
            if (!EnsureCorrectSelection())
                base.OnSelectionChanged(e);
        }

        /// <summary>
        ///     Ensures the selection is placed between the 2 runs (which are unselectable)
        /// </summary>
        private bool EnsureCorrectSelection()
        {
            if (
                (Unselectable(Selection.Start) && Unselectable(Selection.End))
                || Unselectable(Selection.End)
            )
            {
                // Any selection whose end lies outside the run collapses to a caret at the start
                // of the run.
                Selection.Select(textRun.ContentStart, textRun.ContentStart);
            }
            else if (Unselectable(Selection.Start))
            {
                // Only the start lies outside the run: the end is kept and the start moves to the
                // run start, with the argument order chosen by IsForwardSelection.
                if (IsForwardSelection())
                    Selection.Select(Selection.End, textRun.ContentStart);
                else
                    Selection.Select(textRun.ContentStart, Selection.End);
            }
            else
            {
                return false;
            }
            return true;
        }

        private bool Unselectable(TextPointer position)
        {
            // A position whose parent is the paragraph itself lies outside the run, between the
            // paragraph and run boundaries.
            return position.Parent == Paragraph;
        }

        /// <summary>
        /// The member order matches the value held in TextSelection's private _movingPositionEdge
        /// field, so the boxed value can be cast by its underlying number; reordering these members
        /// changes what IsForwardSelection returns.
        /// </summary>
        private enum MovingEdge
        {
            Start,
            StartInner,
            EndInner,
            End,
            None,
        };

        private bool IsForwardSelection()
        {
            // The FieldInfo is looked up once and cached in a static field shared by all
            // instances; if the field is not found, every selection counts as forward.
            if (MovingPositionEdge == null)
                MovingPositionEdge = typeof(TextSelection).GetField("_movingPositionEdge", BindingFlags.NonPublic | BindingFlags.Instance);

            if (MovingPositionEdge != null)
            {
                var movingPositionEdge = (MovingEdge)MovingPositionEdge.GetValue(Selection);
                return movingPositionEdge == MovingEdge.Start || movingPositionEdge == MovingEdge.StartInner
                       || movingPositionEdge == MovingEdge.None;
            }

            return true;
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            // Edits made by EnsureRunsCreated or by the highlighting in EnforceMaxLength only
            // notify the base class.
            if (isInternal)
            {
                base.OnTextChanged(e);
                return;
            }

            EnsureRunsCreated();
            // TextValueChanged runs only when the trimmed value differs. If a trailing space was
            // just typed, Text stays the same and the run keeps the space.
            Text = new TextRange(Document.ContentStart, Document.ContentEnd).Text.Trim(new[] { '\r', '\n', ' ' });
            EnforceMaxLength();
            base.OnTextChanged(e);
        }

        private void EnforceMaxLength()
        {
            // A MaxLength of 0 means no limit and clears any earlier violation.
            if (MaxLength == 0)
            {
                HasMaxLengthViolation = false;
                return;
            }

            if (Text.Length > MaxLength)
            {
                HasMaxLengthViolation = true;

                // A null pointer means the offset lies past the document; the flag is then set,
                // but nothing is tinted.
                var startPointer = Document.ContentStart.GetPositionAtOffset(MaxLength + TOLERATED_CHAR_COUNT);
                var endPointer = Document.ContentEnd;
                if (startPointer != null)
                {
                    // isInternal stays true while the background is applied, so the resulting
                    // TextChanged is not processed again.
                    isInternal = true;
                    new TextRange(startPointer, endPointer)
                        .ApplyPropertyValue(TextElement.BackgroundProperty, HighlightTextBackground);
                    isInternal = false;
                }
            }
            else
            {
                HasMaxLengthViolation = false;
            }
        }

        #region Text

        public static readonly DependencyProperty TextProperty
            = DependencyProperty.Register(
                nameof(Text),
                typeof(string),
                typeof(BetterRichTextBox),
                new PropertyMetadata(string.Empty, TextValueChanged)
                );

        /// <summary>
        /// Builds a new run from the current Text, treating null as empty, and stores it in
        /// textRun; placing it into the paragraph is left to EnsureRunsCreated.
        /// </summary>
        private Run CreateTextRun()
        {
            textRun = new Run(Text ?? "");
            return textRun;
        }

        /// <summary>
        ///     Ensures the current paragraph and runs in it are created
        /// </summary>
        /// <returns>Returns whether the runs have already been created</returns>
        private bool EnsureRunsCreated()
        {
            // Returns false when the run had to be re-added; this clears every other inline in the
            // paragraph and removes every later block.
            isInternal = true;
            // If the document has no blocks left, an empty paragraph is added so the Paragraph
            // property has something to return.
            if (Paragraph == null)
            {
                Document.Blocks.Add(new Paragraph());
            }

            if (!Paragraph.Inlines.Contains(textRun))
            {
                Paragraph.Inlines.Clear();
                Paragraph.Inlines.Add(textRun);
                while (Document.Blocks.Count > 1)
                    Document.Blocks.Remove(Document.Blocks.LastBlock);
                isInternal = false;
                return false;
            }

            isInternal = false;
            return true;
        }

        /// <summary>
        /// The document's first block, cast to Paragraph.
        /// </summary>
        private Paragraph Paragraph
        {
            get => (Paragraph)Document.Blocks.FirstBlock;
        }

        private Run textRun;
        /// <summary>
        /// Static cache for the reflected TextSelection field, filled by IsForwardSelection.
        /// </summary>
        private static FieldInfo MovingPositionEdge;
        private bool isInternal;

        public string Text
        {
            get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        /// <summary>
        /// Runs whether Text is set from outside or from OnTextChanged. The fresh run replaces all
        /// paragraph content, so earlier formatting is dropped, and the caret moves to the document
        /// end.
        /// </summary>
        private static void TextValueChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
        {
            var ctrl = (BetterRichTextBox)dependencyObject;
            ctrl.CreateTextRun();
            ctrl.EnsureRunsCreated();
            ctrl.CaretPosition = ctrl.CaretPosition.DocumentEnd;
        }

        #endregion

        #region MaxLength

        public static readonly DependencyProperty MaxLengthProperty =
            DependencyProperty.Register(
                nameof(MaxLength)
              , typeof(int)
              , typeof(BetterRichTextBox)
              , new FrameworkPropertyMetadata(0), MaxLengthValidateValue
            );

        public int MaxLength
        {
            get => (int)GetValue(MaxLengthProperty);
            set => SetValue(MaxLengthProperty, value);
        }

        /// <summary>
        /// Negative values are rejected, which makes SetValue throw ArgumentException.
        /// </summary>
        private static bool MaxLengthValidateValue(object value)
        {
            var valueAsInt = (int)value;
            return valueAsInt >= 0;
        }

        #endregion

        #region HighlightTextBackground

        public static readonly DependencyProperty HighlightTextBackgroundProperty =
            DependencyProperty.Register(
                nameof(HighlightTextBackground)
              , typeof(SolidColorBrush)
              , typeof(BetterRichTextBox)
              , new PropertyMetadata(null)
            );

        /// <summary>
        /// Brush that EnforceMaxLength applies to the text beyond the limit.
        /// </summary>
        public SolidColorBrush HighlightTextBackground
        {
            get => (SolidColorBrush)GetValue(HighlightTextBackgroundProperty);
            set => SetValue(HighlightTextBackgroundProperty, value);
        }

        #endregion

        #region HasMaxLengthViolation

        public static readonly DependencyProperty HasMaxLengthViolationProperty =
            DependencyProperty.Register(
                nameof(HasMaxLengthViolation)
              , typeof(bool)
              , typeof(BetterRichTextBox)
              , new PropertyMetadata(false)
            );

        /// <summary>
        /// Recomputed by EnforceMaxLength on each processed text change; it is true while Text is
        /// longer than a non-zero MaxLength.
        /// </summary>
        public bool HasMaxLengthViolation
        {
            get => (bool)GetValue(HasMaxLengthViolationProperty);
            set => SetValue(HasMaxLengthViolationProperty, value);
        }

        #endregion
    }
}
