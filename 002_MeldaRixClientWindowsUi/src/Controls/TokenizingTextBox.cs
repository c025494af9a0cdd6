/*
 * Turns typed or pasted text into token chips inside the first paragraph of a rich text box, where
 * each chip is an InlineUIContainer wrapping a TokenInline. Entered text goes through ValidateText
 * and CanAddToken, then ReplaceTextWithToken swaps the Run at the caret for a chip and
 * TokensChanged reports the addition. Backspace and Delete turn chips back into text or drop them,
 * and raise a Remove notification. While no visible token exists, a hidden two-pixel spacer chip
 * sits at the start of the paragraph. After each user edit, OnTextChanged merges neighbouring Runs
 * and keeps a Run at the end; the isInternal flag lets the control's own structural edits bypass
 * that step.
 */
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Windows.Ui.Extensions;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace MeldaRix.Client.Windows.Ui.Controls
{
    public class TokenizingTextBox : RichTextBox
    {
        /// <summary>
        /// Copied into ContentTemplate only when a chip is created, so changing it later leaves
        /// existing chips as they are.
        /// </summary>
        public static readonly DependencyProperty TokenTemplateProperty = DependencyProperty.Register("TokenTemplate", typeof(DataTemplate), typeof(TokenizingTextBox));

        /// <summary>
        /// When null, or when the token is a string, a chip shows the token itself; otherwise the
        /// chip's Content is bound to this path on the token.
        /// </summary>
        public static readonly DependencyProperty DisplayMemberPathProperty = DependencyProperty.Register("DisplayMemberPath", typeof(string), typeof(TokenizingTextBox), new PropertyMetadata(null));

        /// <summary>
        /// Follows the same null-or-string rule to choose each chip's StringRepresentation, which
        /// copying and restoring error text both use, and its tooltip.
        /// </summary>
        public static readonly DependencyProperty ValuePathProperty = DependencyProperty.Register("ValuePath", typeof(string), typeof(TokenizingTextBox), new PropertyMetadata(null));

        /// <summary>
        /// The hidden spacer chip; CreateSpacerInline assigns it, and it is set to null once a
        /// visible token exists.
        /// </summary>
        private InlineUIContainer placeholderInline;

        /// <summary>
        /// Resolved only on first use, when ReplaceTextWithToken schedules scrolling to a new chip.
        /// </summary>
        private readonly Lazy<IUIDispatcherService> dispatcherService;

        /// <summary>
        /// Filled on Ctrl+C or Ctrl+X in PreviewKeyDown, written to the clipboard in OnKeyUp, and
        /// reset on every key down.
        /// </summary>
        private string textToCopy;

        /// <summary>
        /// True while the control edits the inlines itself, so that OnTextChanged does not
        /// normalise its own changes.
        /// </summary>
        private bool isInternal;

        public DataTemplate TokenTemplate
        {
            get => (DataTemplate)GetValue(TokenTemplateProperty);
            set => SetValue(TokenTemplateProperty, value);
        }

        public string DisplayMemberPath
        {
            get => (string)GetValue(DisplayMemberPathProperty);
            set => SetValue(DisplayMemberPathProperty, value);
        }

        public string ValuePath
        {
            get => (string)GetValue(ValuePathProperty);
            set => SetValue(ValuePathProperty, value);
        }

        /// <summary>
        /// Filter applied to each validated item before it is added; when null, every item is
        /// allowed.
        /// </summary>
        public Func<object, bool> CanAddToken { get; set; }

        /// <summary>
        /// Maps raw text to a token, to an enumerable of tokens, or to null or an empty enumerable
        /// when the text is invalid.
        /// </summary>
        public Func<string, object> ValidateText { get; set; }

        public event EventHandler<object> InvalidText;

        /// <summary>
        /// Each notification carries a single token in a one-item list, with the action Add or
        /// Remove.
        /// </summary>
        public event NotifyCollectionChangedEventHandler TokensChanged;

        public TokenizingTextBox()
        {
            dispatcherService = new Lazy<IUIDispatcherService>(() => ServiceLocator.Current.GetInstance<IUIDispatcherService>());
            base.SelectionBrush = new BrushConverter().ConvertFromString("#60AAAAAA") as Brush;
            base.IsUndoEnabled = false;
            // The Paragraph property reads the first block, so the document has to start with one
            // paragraph.
            base.Document = new FlowDocument(new Paragraph());
            base.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            // With returns off, OnPaste flattens line breaks into spaces.
            base.AcceptsReturn = false;
            base.IsDocumentEnabled = true;
            base.Loaded += TokenizingTextBox_Loaded;
            PreviewKeyDown += TokenizingTextBox_PreviewKeyDown;
            DataObject.AddPastingHandler(this, OnPaste);
        }

        protected override void OnSelectionChanged(RoutedEventArgs e)
        {
            base.OnSelectionChanged(e);
            // If the caret sits right before the spacer, it is moved to just after it, so typing
            // lands after the hidden chip.
            if (base.Selection.IsEmpty && placeholderInline != null && base.Selection.End.GetAdjacentElement(LogicalDirection.Forward) == placeholderInline)
            {
                base.Selection.Select(placeholderInline.ContentEnd, placeholderInline.ContentEnd);
            }

            // A chip counts as selected only when the selection holds both its start and its end;
            // the cast expects every container to hold a TokenInline.
            foreach (Inline inline in Paragraph.Inlines)
            {
                if (inline is InlineUIContainer)
                {
                    ((TokenInline)((InlineUIContainer)inline).Child).IsSelected = (base.Selection.Contains(inline.ContentStart) && base.Selection.Contains(inline.ContentEnd));
                }
            }
        }

        protected override void OnKeyUp(System.Windows.Input.KeyEventArgs e)
        {
            base.OnKeyUp(e);
            // Runs after the key-down handling of the copy or cut, so the semicolon-joined text
            // replaces what that command put on the clipboard.
            if (!String.IsNullOrEmpty(textToCopy))
            {
                var clipboardService = ServiceLocator.Current.GetInstance<IClipboardService>();
                clipboardService.SetText(textToCopy);
                textToCopy = null;
            }
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            // Internal edits skip normalisation; otherwise the merges and inserts below would
            // trigger this handler again.
            if (isInternal == true)
            {
                base.OnTextChanged(e);
                return;
            }

            // If the paragraph is gone, a new one is created that starts with a spacer.
            if (Paragraph == null)
            {
                base.Document.Blocks.Add(new Paragraph(CreateSpacerInline()));
            }
            else
            {
                EnsurePlaceholderIsAdded();
                CombineAdjacentRuns();
                // Keeps a Run at the end, so the caret has a text position after the last chip.
                if (!(Paragraph.Inlines.LastInline is Run))
                {
                    Paragraph.Inlines.Add(new Run());
                }
                base.OnTextChanged(e);
            }
        }

        private void TokenizingTextBox_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            textToCopy = null;
            // When Backspace is pressed with nothing selected, an empty Run before the caret is
            // skipped; if a chip comes next, it is removed, an error chip gets its text back as a
            // Run, and the key is consumed.
            if ((e.Key == System.Windows.Input.Key.Back) && base.Selection.IsEmpty)
            {
                var inline = base.CaretPosition.GetAdjacentElement(LogicalDirection.Backward) as Inline;
                if (inline is Run && String.IsNullOrEmpty((inline as Run).Text))
                {
                    inline = GetPreviousInline(inline);
                }
                if (inline is InlineUIContainer)
                {
                    ReplaceTokenWithText(inline as InlineUIContainer);
                    e.Handled = true;
                    return;
                }
            }
            else if (e.Key == System.Windows.Input.Key.Delete || e.Key == System.Windows.Input.Key.Back)
            {
                // With a selection, each chip or Run lying wholly inside it is removed, and chips
                // leave no text behind; the key is consumed only if something was removed.
                if (!base.Selection.IsEmpty)
                {
                    foreach (var inline in Paragraph.Inlines.Where(i => base.Selection.Contains(i.ContentStart) && base.Selection.Contains(i.ContentEnd) && (i is InlineUIContainer || i is Run)).ToList())
                    {
                        if (inline is InlineUIContainer)
                        {
                            ReplaceTokenWithText(inline as InlineUIContainer, false);
                        }
                        else
                        {
                            Paragraph.Inlines.Remove(inline);
                        }

                        e.Handled = true;
                    }
                    return;
                }
            }
            else if (e.Key == System.Windows.Input.Key.C || e.Key == System.Windows.Input.Key.X)
            {
                if (System.Windows.Input.Keyboard.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Control))
                {
                    // Joins the wholly selected Runs and chips with "; ". For example, Run "ab"
                    // plus a chip "x" gives "ab; x; ", and the trim leaves "ab; x". Empty Runs add
                    // only separators, which the trim also strips at the ends.
                    textToCopy = "";
                    foreach (var inline in Paragraph.Inlines)
                    {
                        if (base.Selection.Contains(inline.ContentStart) && base.Selection.Contains(inline.ContentEnd))
                        {
                            if (inline is Run)
                            {
                                textToCopy += (inline as Run).Text + "; ";
                            }
                            else if (inline is InlineUIContainer)
                            {
                                var container = (inline as InlineUIContainer);
                                if (container.Child is TokenInline)
                                {
                                    var token = (container.Child as TokenInline);
                                    textToCopy += token.StringRepresentation + "; ";
                                }
                            }
                        }
                    }
                    textToCopy = textToCopy.Trim(';', ' ');
                }
            }
        }

        private void EnsurePlaceholderIsAdded(bool @override = false)
        {
            isInternal = true;
            if (GetAddedTokens().Any())
            {
                Paragraph.Inlines.Remove(placeholderInline);
                placeholderInline = null;
                isInternal = false;
                return;
            }

            if (@override && placeholderInline != null)
            {
                Paragraph.Inlines.Remove(placeholderInline);
                placeholderInline = null;
            }

            if (placeholderInline == null || !Paragraph.Inlines.Contains(placeholderInline))
            {
                if (Paragraph.Inlines.Count == 0)
                {
                    // CreateSpacerInline also stores the new chip in placeholderInline.
                    Paragraph.Inlines.Add(CreateSpacerInline());
                }
                else
                {
                    Paragraph.Inlines.InsertBefore(Paragraph.Inlines.FirstInline, CreateSpacerInline());
                }
            }
            isInternal = false;
        }

        private void OnPaste(object sender, DataObjectPastingEventArgs e)
        {
            // Only plain text is handled; any other paste is left to the default behaviour.
            var text = e.DataObject.GetData(DataFormats.Text) as string;
            if (text == null)
            {
                return;
            }

            if (!base.AcceptsReturn)
            {
                // For example, "a\r\nb" becomes "a b"; the \r\n pairs are turned into \n first so
                // that a pair yields a single space.
                text = text.Replace("\r\n", "\n").Replace("\n", " ");
            }

            // The pasted text replaces the selection and is tokenised at once; cancelling the
            // command stops the default paste from inserting it a second time.
            base.Selection.Text = text;
            TryAddCurrentText();
            e.CancelCommand();
        }

        /// <summary>
        /// Each Run takes in the text of the Runs directly before and after it, and the absorbed
        /// Runs are removed after the loop. For example, with adjacent "a" and "b", "a" becomes
        /// "ab", "b" is marked and skipped, and then removed.
        /// </summary>
        private void CombineAdjacentRuns()
        {
            isInternal = true;
            var runsToRemove = new List<Run>();
            foreach (var run in Paragraph.Inlines.OfType<Run>().ToList())
            {
                if (!runsToRemove.Contains(run))
                {
                    var prev = GetPreviousInline(run) as Run;
                    var next = GetNextInline(run) as Run;
                    if (prev != null && !runsToRemove.Contains(prev))
                    {
                        run.Text = prev.Text + run.Text;
                        runsToRemove.Add(prev);
                    }
                    if (next != null)
                    {
                        run.Text = run.Text + next.Text;
                        runsToRemove.Add(next);
                    }
                }
            }

            foreach (var runToRemove in runsToRemove)
            {
                Paragraph.Inlines.Remove(runToRemove);
            }
            isInternal = false;
        }

        /// <summary>
        /// The spacer is a chip with an empty-string token, hidden but still taking layout space;
        /// because it is not Visible, GetAddedTokens and HasContent ignore it.
        /// </summary>
        private InlineUIContainer CreateSpacerInline()
        {
            placeholderInline = CreateTokenContainer("", false);
            var child = (TokenInline)placeholderInline.Child;
            child.Visibility = Visibility.Hidden;
            child.Width = 2;
            return placeholderInline;
        }

        /// <summary>
        /// Linear scan: returns null for the first inline, and returns the last inline when the one
        /// given is not in the paragraph.
        /// </summary>
        private Inline GetPreviousInline(Inline inline)
        {
            Inline prev = null;
            foreach (var item in Paragraph.Inlines)
            {
                if (item == inline)
                {
                    return prev;
                }
                prev = item;
            }
            return prev;
        }

        /// <summary>
        /// Returns null when the inline given is the last one or is absent.
        /// </summary>
        private Inline GetNextInline(Inline inline)
        {
            bool use = false;
            foreach (var item in Paragraph.Inlines)
            {
                if (use)
                {
                    return item;
                }
                if (item == inline)
                {
                    use = true;
                }
            }
            return null;
        }

        private void TokenizingTextBox_Loaded(object sender, RoutedEventArgs e)
        {
            // Recreates the spacer once the control is loaded, whatever state the document had
            // before.
            EnsurePlaceholderIsAdded(@override: true);

            var scrollViewer = this.FindVisualChild<ScrollViewer>(1);
            if (scrollViewer != null)
            {
                // FindResource throws if no resource with this key is found.
                scrollViewer.Style = this.FindResource("TokenizingTextBoxScrollViewStyle") as Style;
                scrollViewer.Margin = new Thickness(0, 0, 30, 0);
                scrollViewer.Padding = new Thickness(0, 0, 20, 0);
            }
        }

        private void ReplaceTokenWithText(InlineUIContainer token, bool showErrorText = true)
        {
            var tokenInline = (TokenInline)token.Child;
            var paragraph = Paragraph;
            // An error chip removed by Backspace leaves its text in place as a Run, so it can be
            // edited; the Remove notification is raised in either case.
            if (tokenInline.HasError && showErrorText)
            {
                var run = new Run(tokenInline.StringRepresentation);
                paragraph.Inlines.InsertBefore(token, run);
            }
            paragraph.Inlines.Remove(token);
            OnTokensChanged(NotifyCollectionChangedAction.Remove, tokenInline.Token);
        }

        private void ReplaceTextWithToken(string inputText, object token, bool hasError)
        {
            // Nothing happens, and nothing is raised, unless the Run holding the caret ends with
            // inputText.
            var paragraph = base.CaretPosition.Paragraph;
            // Takes the Run at the caret when it ends with the input. Any text after the first match is kept as
            // a new Run, e.g. "abc" with input "ab" leaves "c".
            var caretRun = base.CaretPosition.Parent;
            var run = paragraph.Inlines.FirstOrDefault(inline => { var r = inline as Run; return r != null && r == caretRun && r.Text.EndsWith(inputText); }) as Run;
            if (run != null)
            {
                var tokenContainer = CreateTokenContainer(token, hasError);
                paragraph.Inlines.InsertBefore(run, tokenContainer);
                if (run.Text == inputText)
                {
                    paragraph.Inlines.Remove(run);
                }
                else
                {
                    var indexOfInput = run.Text.IndexOf(inputText) + inputText.Length;
                    var newRun = new Run(run.Text.Substring(indexOfInput));
                    paragraph.Inlines.InsertAfter(run, newRun);
                    paragraph.Inlines.Remove(run);
                }

                // Error chips are inserted but never announced through TokensChanged.
                if (hasError == false)
                {
                    OnTokensChanged(NotifyCollectionChangedAction.Add, token);
                }

                // Deferred through the dispatcher and a 1 ms delay so that bringing the chip into
                // view runs after the current handler has returned.
                dispatcherService.Value.CheckBeginInvokeOnUI(async () =>
                {
                    await Task.Delay(1);
                    tokenContainer.BringIntoView();
                });
            }
        }

        private void OnTokensChanged(NotifyCollectionChangedAction action, object token)
        {
            if (this.TokensChanged != null)
            {
                var changedEvent = new NotifyCollectionChangedEventArgs(action, new List<object> { token });
                this.TokensChanged(this, changedEvent);
            }
        }

        private InlineUIContainer CreateTokenContainer(object token, bool error)
        {
            var tokenUi = new TokenInline
            {
                ContentTemplate = this.TokenTemplate,
                HasError = error,
                Token = token
            };

            // A string token is always shown and represented directly, because a binding path on a
            // string would not reach a member.
            if (DisplayMemberPath == null
                || token is string)
            {
                tokenUi.Content = token;
            }
            else
            {
                tokenUi.SetBinding(ContentControl.ContentProperty, new System.Windows.Data.Binding(DisplayMemberPath) { Source = token });
            }

            if (ValuePath == null
                || token is string)
            {
                tokenUi.StringRepresentation = token.ToString();
            }
            else
            {
                tokenUi.SetBinding(ToolTipProperty, new System.Windows.Data.Binding(ValuePath) { Source = token });
                tokenUi.SetBinding(TokenInline.StringRepresentationProperty, new System.Windows.Data.Binding(ValuePath) { Source = token });
            }

            var tokenContainer = new InlineUIContainer(tokenUi) { BaselineAlignment = BaselineAlignment.Center };
            return tokenContainer;
        }

        /// <summary>
        /// Null when the document has no blocks, a case OnTextChanged handles.
        /// </summary>
        private Paragraph Paragraph => (Paragraph)Document.Blocks.FirstBlock;

        public bool TryAddCurrentText()
        {
            // Only the Run around the caret, not the whole document.
            var text = this.Text;
            if (String.IsNullOrWhiteSpace(text))
            {
                return false;
            }
            // Without a validator, the text itself becomes the token.
            if (ValidateText == null)
            {
                Add(text);
                return false;
            }
            var result = ValidateText(text);
            // A null or empty result turns the text into an error token and raises InvalidText. An
            // enumerable result other than a string adds each item that CanAddToken allows.
            if (result == null || (result is IEnumerable && (result as IEnumerable).IsNullOrEmpty()))
            {
                ReplaceTextWithToken(text, text, true);
                if (this.InvalidText != null)
                {
                    InvalidText(this, text);
                }
                return false;
            }
            // A string result counts as one token, even though strings are enumerable.
            if (result is IEnumerable && !(result is string))
            {
                foreach (var item in (IEnumerable)result)
                {
                    if (CanAddToken == null || CanAddToken(item))
                    {
                        Add(item);
                    }
                }
            }
            else if (CanAddToken == null || CanAddToken(result))
            {
                Add(result);
            }

            // Returns true once validation gives a non-empty result, even if CanAddToken rejects
            // every item.
            return true;
        }

        public void Clear()
        {
            // Removes every chip and the spacer without raising TokensChanged.
            Paragraph.Inlines.Clear();
        }

        public void Add(object token)
        {
            string currentText = Text;
            // When the caret's Run is empty, the chip goes before the element after the caret, and
            // the caret moves past it; otherwise the Run text at the caret is replaced by the
            // token.
            if (string.IsNullOrEmpty(currentText))
            {
                var tokenContainer = CreateTokenContainer(token, error: false);
                if (base.CaretPosition.GetAdjacentElement(LogicalDirection.Forward) is Inline adjacentElement)
                {
                    Paragraph.Inlines.InsertBefore(adjacentElement, tokenContainer);
                }
                else
                {
                    Paragraph.Inlines.Add(tokenContainer);
                }
                OnTokensChanged(NotifyCollectionChangedAction.Add, token);
                CaretPosition = tokenContainer.ContentEnd;
                return;
            }

            ReplaceTextWithToken(currentText, token, false);
        }

        public void Remove(object token)
        {
            // Matches by reference on either the displayed Content or the Token; only the first
            // match is removed, and no event is raised.
            var tokenContainer = Paragraph.Inlines.OfType<InlineUIContainer>().FirstOrDefault((InlineUIContainer inline) => ((TokenInline)inline.Child).Content == token || ((TokenInline)inline.Child).Token == token);
            if (tokenContainer != null)
            {
                Paragraph.Inlines.Remove(tokenContainer);
            }
        }

        public string Text
        {
            // For example, with Run "abc" and the caret after "a", this returns "a" + "bc"; the
            // setter, by contrast, appends to the document.
            get => (base.CaretPosition.GetTextInRun(LogicalDirection.Backward) + base.CaretPosition.GetTextInRun(LogicalDirection.Forward));
            set => base.AppendText(value);
        }

        public bool HasContent
        {
            // True when any Run has non-blank text or any chip is visible; the hidden spacer does
            // not count.
            get => Paragraph.Inlines.OfType<Run>().Any(i => !String.IsNullOrWhiteSpace(i.Text)) || Paragraph.Inlines.OfType<InlineUIContainer>().Any(i => i.Child.Visibility == Visibility.Visible);
        }

        public bool HasErrors
        {
            get => GetAddedTokens().Any(i => i.HasError);
        }

        public IEnumerable<TokenInline> GetAddedTokens()
        {
            return Paragraph.Inlines.OfType<InlineUIContainer>().Select(i => i.Child).OfType<TokenInline>().Where(i => i.Visibility == Visibility.Visible);
        }
    }
}
