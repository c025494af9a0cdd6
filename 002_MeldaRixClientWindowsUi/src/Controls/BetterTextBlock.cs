/*
 * Renders a string inside a templated TextBlock, splitting it into runs so that each
 * case-insensitive occurrence of a search string gets its own brush, decorations, style and
 * weight, and optionally becomes a clickable hyperlink. Changes to Text, HighlightText,
 * HighlightBrush or HasHyperlink rebuild the run list in CalculateInlines, which stores it in the
 * Inlines property. The Inlines change callback then copies that list into the template's
 * InnerBlock through UpdateInlines. Until OnApplyTemplate finds InnerBlock, the runs are only held
 * in Inlines; that method then sets line spacing and pushes them in. Clicking a highlighted link
 * runs HighlightTextCommand or, when there is none, raises the bubbling HighlightTextClick event.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using MeldaRix.Client.Windows.Ui.Controls.Automation;

namespace MeldaRix.Client.Windows.Ui.Controls {
    public class BetterTextBlock : ContentControl {

        /// <summary>
        /// Raised by Link_Click only when HighlightTextCommand is null; its Source is this control
        /// rather than the clicked Hyperlink.
        /// </summary>
        public static readonly RoutedEvent HighlightTextClickEvent = EventManager.RegisterRoutedEvent(
                "HighlightTextClick", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(BetterTextBlock));

        public event RoutedEventHandler HighlightTextClick {
            add {
                AddHandler(HighlightTextClickEvent, value);
            }
            remove {
                RemoveHandler(HighlightTextClickEvent, value);
            }
        }

        /// <summary>
        /// CalculateInlines assigns a fresh List here each time, but callers may assign their own
        /// list instead; only an ObservableCollection is watched for later additions and removals.
        /// </summary>
        public static readonly DependencyProperty InlinesProperty = DependencyProperty.Register(
            "Inlines",
            typeof(IList<Inline>),
            typeof(BetterTextBlock),
            new PropertyMetadata(null, Inlines_Changed)
        );

        public IList<Inline> Inlines {
            get => (IList<Inline>)GetValue(InlinesProperty);
            set => SetValue(InlinesProperty, value);
        }

        /// <summary>
        /// Moves the collection-changed subscription from the old collection to the new one, then
        /// copies the new contents into InnerBlock. A null or non-observable list is copied once,
        /// and later edits to it are not seen.
        /// </summary>
        private static void Inlines_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            BetterTextBlock instance = (BetterTextBlock)d;

            if (e.OldValue is ObservableCollection<Inline> oldValue) {
                oldValue.CollectionChanged -= instance.Inlines_CollectionChanged;
            }

            if (e.NewValue is ObservableCollection<Inline> newValue) {
                // Removing before adding keeps this instance to at most one handler on the
                // collection, even if it was already subscribed.
                newValue.CollectionChanged -= instance.Inlines_CollectionChanged;
                newValue.CollectionChanged += instance.Inlines_CollectionChanged;
            }

            instance.UpdateInlines();
        }

        /// <summary>
        /// The empty-string default means CalculateInlines takes its early exit until real text is
        /// set.
        /// </summary>
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
            "Text",
            typeof(string),
            typeof(BetterTextBlock),
            new PropertyMetadata("", Text_Changed)
        );

        public string Text {
            get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        /// <summary>
        /// Any new Text rebuilds the runs; null or empty Text only blanks InnerBlock and leaves
        /// Inlines as they were.
        /// </summary>
        private static void Text_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            ((BetterTextBlock)d).CalculateInlines();
        }

        public static readonly DependencyProperty IsRequiredProperty = DependencyProperty.Register(
            nameof(IsRequired),
            typeof(bool),
            typeof(BetterTextBlock),
            new PropertyMetadata(default(bool))
        );

        public bool IsRequired {
            get => (bool)GetValue(IsRequiredProperty);
            set => SetValue(IsRequiredProperty, value);
        }

        /// <summary>
        /// Defaults to CharacterEllipsis, unlike TextBlock's own default of None.
        /// </summary>
        public new static readonly DependencyProperty TextTrimmingProperty = DependencyProperty.Register(
            nameof(TextTrimming),
            typeof(TextTrimming),
            typeof(BetterTextBlock),
            new PropertyMetadata(TextTrimming.CharacterEllipsis)
        );

        public new TextTrimming TextTrimming {
            get => (TextTrimming)GetValue(TextTrimmingProperty);
            set => SetValue(TextTrimmingProperty, value);
        }

        /// <summary>
        /// With no default given it starts null, so highlighted runs fall back to the control's
        /// Foreground; a change rebuilds the runs so existing highlights take the new brush.
        /// </summary>
        public static readonly DependencyProperty HighlightBrushProperty = DependencyProperty.Register(
            nameof(HighlightBrush),
            typeof(Brush),
            typeof(BetterTextBlock),
            new PropertyMetadata(HighlightBrush_Changed)
        );

        public Brush HighlightBrush {
            get => (Brush)GetValue(HighlightBrushProperty);
            set => SetValue(HighlightBrushProperty, value);
        }

        private static void HighlightBrush_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            ((BetterTextBlock)d).CalculateInlines();
        }

        /// <summary>
        /// Matching uses OrdinalIgnoreCase, so "ab" matches "AB" and "aB"; null or empty means no
        /// highlighting at all.
        /// </summary>
        public static readonly DependencyProperty HighlightTextProperty = DependencyProperty.Register(
            "HighlightText",
            typeof(string),
            typeof(BetterTextBlock),
            new PropertyMetadata(null, HighlightText_Changed)
        );

        public string HighlightText {
            get => (string)GetValue(HighlightTextProperty);
            set => SetValue(HighlightTextProperty, value);
        }

        /// <summary>
        /// When either string is empty, nothing is split. With empty Text, Inlines are reset only if
        /// HighlightText previously held a non-null value, so the first null-to-empty change leaves them alone.
        /// </summary>
        private static void HighlightText_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            BetterTextBlock instance = (BetterTextBlock)d;

            if (string.IsNullOrEmpty(instance.Text)) {
                if (e.OldValue != null) {
                    instance.Inlines = null;
                }
            } else {
                instance.CalculateInlines();
            }
        }

        public new static readonly DependencyProperty TextWrappingProperty = DependencyProperty.Register(
            nameof(TextWrapping),
            typeof(TextWrapping),
            typeof(BetterTextBlock),
            new PropertyMetadata(TextWrapping.NoWrap)
        );

        public new TextWrapping TextWrapping {
            get => (TextWrapping)GetValue(TextWrappingProperty);
            set => SetValue(TextWrappingProperty, value);
        }

        public new static readonly DependencyProperty TextAlignmentProperty = DependencyProperty.Register(
           nameof(TextAlignment),
           typeof(TextAlignment),
           typeof(BetterTextBlock),
           new PropertyMetadata(TextAlignment.Left)
        );

        public new TextAlignment TextAlignment {
            get => (TextAlignment)GetValue(TextAlignmentProperty);
            set => SetValue(TextAlignmentProperty, value);
        }

        /// <summary>
        /// Registered on this class with its own 12.0 default; its callback copies the value into
        /// InnerBlock.LineHeight once the template exists.
        /// </summary>
        public static readonly DependencyProperty FontSizeProperty = DependencyProperty.Register(
            nameof(FontSize),
            typeof(double),
            typeof(BetterTextBlock),
            new PropertyMetadata(12.0, FontSize_Changed)
            );

        public double FontSize {
            get => (double)GetValue(FontSizeProperty);
            set => SetValue(FontSizeProperty, value);
        }

        private static void FontSize_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            var btb = (BetterTextBlock)d;

            // A change made before OnApplyTemplate never reaches InnerBlock here, and
            // OnApplyTemplate derives line height from InnerBlock's own FontSize rather than from
            // this property.
            if (btb.innerBlock != null) {
                btb.innerBlock.LineHeight = btb.FontSize;
            }
        }

        /// <summary>
        /// This and the next two styling properties have no change callback: new values only reach
        /// highlighted runs the next time CalculateInlines runs, for example after Text or
        /// HighlightText changes.
        /// </summary>
        public static readonly new DependencyProperty HighlightDecorationsProperty = DependencyProperty.Register(
            nameof(HighlightDecorations),
            typeof(TextDecorationCollection),
            typeof(BetterTextBlock),
            new PropertyMetadata((PropertyChangedCallback)null)
        );

        public new TextDecorationCollection HighlightDecorations {
            get => (TextDecorationCollection)GetValue(HighlightDecorationsProperty);
            set => SetValue(HighlightDecorationsProperty, value);
        }

        public static readonly new DependencyProperty HighlightFontStyleProperty = DependencyProperty.Register(
            nameof(HighlightFontStyle),
            typeof(FontStyle),
            typeof(BetterTextBlock),
            new PropertyMetadata((PropertyChangedCallback)null)
        );

        public new FontStyle HighlightFontStyle {
            get => (FontStyle)GetValue(HighlightFontStyleProperty);
            set => SetValue(HighlightFontStyleProperty, value);
        }

        public static readonly new DependencyProperty HighlightFontWeightProperty = DependencyProperty.Register(
           nameof(HighlightFontWeight),
           typeof(FontWeight),
           typeof(BetterTextBlock),
           new PropertyMetadata((PropertyChangedCallback)null)
        );

        public new FontWeight HighlightFontWeight {
            get => (FontWeight)GetValue(HighlightFontWeightProperty);
            set => SetValue(HighlightFontWeightProperty, value);
        }

        /// <summary>
        /// When true, each highlighted run is wrapped in a Hyperlink wired to Link_Click; toggling
        /// rebuilds the runs so the wrapping follows at once.
        /// </summary>
        public static readonly DependencyProperty HasHyperlinkProperty = DependencyProperty.Register(
            nameof(HasHyperlink),
            typeof(bool),
            typeof(BetterTextBlock),
            new PropertyMetadata(false, HasHyperLink_Changed)
        );

        public bool HasHyperlink {
            get => (bool)GetValue(HasHyperlinkProperty);
            set => SetValue(HasHyperlinkProperty, value);
        }

        private static void HasHyperLink_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            BetterTextBlock instance = (BetterTextBlock)d;
            instance.CalculateInlines();
        }

        /// <summary>
        /// The -1 default marks the value as unset: OnApplyTemplate then makes InnerBlock's line
        /// height equal to its font size, and any value of zero or more skips that step.
        /// </summary>
        public static readonly DependencyProperty LineHeightProperty = DependencyProperty.Register(
            nameof(LineHeight),
            typeof(double),
            typeof(BetterTextBlock),
            new PropertyMetadata(-1.0)
        );

        public double LineHeight {
            get => (double)GetValue(LineHeightProperty);
            set => SetValue(LineHeightProperty, value);
        }

        /// <summary>
        /// Executed with a null parameter by Link_Click, in place of raising HighlightTextClick.
        /// </summary>
        public static readonly DependencyProperty HighlightTextCommandProperty = DependencyProperty.Register(
            nameof(HighlightTextCommand),
            typeof(System.Windows.Input.ICommand),
            typeof(BetterTextBlock),
            new PropertyMetadata((PropertyChangedCallback)null)
        );

        public System.Windows.Input.ICommand HighlightTextCommand {
            get => (System.Windows.Input.ICommand)GetValue(HighlightTextCommandProperty);
            set => SetValue(HighlightTextCommandProperty, value);
        }

        public static readonly DependencyProperty ShowInfoWarningProperty = DependencyProperty.Register(
            nameof(ShowInfoWarning),
            typeof(bool),
            typeof(BetterTextBlock),
            new PropertyMetadata(false)
        );
        public bool ShowInfoWarning {
            get => (bool)GetValue(ShowInfoWarningProperty);
            set => SetValue(ShowInfoWarningProperty, value);
        }

        public static readonly DependencyProperty InfoWarningToolTipProperty = DependencyProperty.Register(
                nameof(InfoWarningToolTip),
            typeof(string),
            typeof(BetterTextBlock),
            new PropertyMetadata((PropertyChangedCallback)null)
        );

        public string InfoWarningToolTip {
            get => (string)GetValue(InfoWarningToolTipProperty);
            set => SetValue(InfoWarningToolTipProperty, value);
        }

        public static readonly DependencyProperty IconImageProperty = DependencyProperty.Register(
            nameof(IconImage),
            typeof(ImageSource),
            typeof(BetterTextBlock),
            new PropertyMetadata((PropertyChangedCallback)null)
        );

        public ImageSource IconImage {
            get => (ImageSource)GetValue(IconImageProperty);
            set => SetValue(IconImageProperty, value);
        }

        public static readonly DependencyProperty IconMarginProperty = DependencyProperty.Register(
            nameof(IconMargin),
            typeof(Thickness),
            typeof(BetterTextBlock),
            new PropertyMetadata((PropertyChangedCallback)null)
        );

        public Thickness IconMargin {
            get => (Thickness)GetValue(IconMarginProperty);
            set => SetValue(IconMarginProperty, value);
        }

        /// <summary>
        /// With no default given, the alignment and dock properties start at their enums' first
        /// values: Left, Top and Dock.Left.
        /// </summary>
        public static readonly DependencyProperty IconHorizontalAlignmentProperty = DependencyProperty.Register(
            nameof(IconHorizontalAlignment),
            typeof(HorizontalAlignment),
            typeof(BetterTextBlock),
            new PropertyMetadata((PropertyChangedCallback)null)
        );

        public HorizontalAlignment IconHorizontalAlignment {
            get => (HorizontalAlignment)GetValue(IconHorizontalAlignmentProperty);
            set => SetValue(IconHorizontalAlignmentProperty, value);
        }

        public static readonly DependencyProperty IconVerticalAlignmentProperty = DependencyProperty.Register(
            nameof(IconVerticalAlignment),
            typeof(VerticalAlignment),
            typeof(BetterTextBlock),
            new PropertyMetadata((PropertyChangedCallback)null)
        );

        public VerticalAlignment IconVerticalAlignment {
            get => (VerticalAlignment)GetValue(IconVerticalAlignmentProperty);
            set => SetValue(IconVerticalAlignmentProperty, value);
        }

        public static readonly DependencyProperty IconDockLocationProperty = DependencyProperty.Register(
            nameof(IconDockLocation),
            typeof(Dock),
            typeof(BetterTextBlock),
            new PropertyMetadata((PropertyChangedCallback)null)
        );

        public Dock IconDockLocation {
            get => (Dock)GetValue(IconDockLocationProperty);
            set => SetValue(IconDockLocationProperty, value);
        }

        public static readonly DependencyProperty TextDockLocationProperty = DependencyProperty.Register(
            nameof(TextDockLocation),
            typeof(Dock),
            typeof(BetterTextBlock),
            new PropertyMetadata((PropertyChangedCallback)null)
        );

        public Dock TextDockLocation {
            get => (Dock)GetValue(TextDockLocationProperty);
            set => SetValue(TextDockLocationProperty, value);
        }

        /// <summary>
        /// Null until the template is applied, or if the template has no element named InnerBlock;
        /// every use checks for that.
        /// </summary>
        private TextBlock innerBlock;

        /// <summary>
        /// Looks up the template parts, forces block line stacking so line height is fixed, then
        /// rebuilds and re-copies the runs.
        /// </summary>
        public override void OnApplyTemplate() {
            base.OnApplyTemplate();

            // The cast throws if InnerBlock exists but is not a TextBlock; a missing part simply
            // yields null.
            this.innerBlock = (TextBlock)GetTemplateChild("InnerBlock");

            var requiredLabel = (TextBlock)GetTemplateChild("RequiredLabel");

            // This is needed, to make sure the gray box is the exact size of the text box
            if ((innerBlock != null)) {
                // Example: with a 14-unit font and LineHeight left at -1, each line becomes
                // exactly 14 units tall.
                if (LineHeight < 0)
                {
                    innerBlock.LineHeight = innerBlock.FontSize;
                }

                // BlockLineHeight stacks lines at exactly LineHeight instead of letting a line
                // grow to its tallest glyph.
                innerBlock.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
                if (requiredLabel != null)
                {
                    // RequiredLabel copies the same spacing so its lines line up with the main
                    // text.
                    requiredLabel.LineHeight = innerBlock.LineHeight;
                    requiredLabel.LineStackingStrategy = innerBlock.LineStackingStrategy;
                }
            }

            // Both calls are needed: for empty Text CalculateInlines returns without touching
            // Inlines, and UpdateInlines then copies any Inlines assigned before the template
            // existed, which its early return had skipped at that time.
            CalculateInlines();
            UpdateInlines();
        }

        /// <summary>
        /// Exposes the control to UI Automation through BetterTextBlockAutomationPeer instead of
        /// the default ContentControl peer.
        /// </summary>
        protected override AutomationPeer OnCreateAutomationPeer() {
            return new BetterTextBlockAutomationPeer(this);
        }

        /// <summary>
        /// Any add, remove, replace or reset rebuilds InnerBlock's inline list from scratch rather
        /// than applying the single change.
        /// </summary>
        private void Inlines_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e) {
            UpdateInlines();
        }

        /// <summary>
        /// Splits Text around each match of HighlightText into alternating plain and highlighted
        /// inlines and stores them in Inlines.
        /// </summary>
        private void CalculateInlines() {
            // Empty Text only blanks InnerBlock; Inlines keeps its previous value.
            if (string.IsNullOrEmpty(Text)) {
                if (innerBlock != null) {
                    innerBlock.Text = "";
                }

                return;
            }

            var newInlines = new List<Inline>();

            // Without a search string the whole text becomes one plain Run.
            if (string.IsNullOrEmpty(HighlightText)) {
                newInlines.Add(new Run() { Text = Text });
                Inlines = newInlines;
                return;
            }

            string remainingText = Text;
            int currentIndex = 0;

            // Trace with Text "abcABCx" and HighlightText "bc": the first search finds index 1,
            // giving plain "a" and highlighted "bc" and leaving "ABCx"; the next finds index 1
            // again, giving "A" and "BC" and leaving "x"; the last search fails and "x" becomes
            // the final plain run.
            while (currentIndex != -1) {
                currentIndex = remainingText.IndexOf(HighlightText, StringComparison.OrdinalIgnoreCase);

                if (currentIndex == -1) { // No match
                    newInlines.Add(new Run() { Text = remainingText });
                    break;
                }

                // A match at the very start adds a Run with empty text here.
                newInlines.Add(new Run() { Text = remainingText.Substring(0, currentIndex) });

                // The highlighted text is cut from the source string, so its original casing is
                // kept even when HighlightText differs in case.
                Run run = new Run() {
                    Text = remainingText.Substring(currentIndex, HighlightText.Length),
                    Foreground = HighlightBrush ?? this.Foreground,
                    TextDecorations = HighlightDecorations,
                    FontStyle = HighlightFontStyle,
                    FontWeight = HighlightFontWeight
                };

                if (HasHyperlink) {
                    Hyperlink link = new Hyperlink(run);
                    link.Click += Link_Click;
                    newInlines.Add(link);
                } else {
                    newInlines.Add(run);
                }

                // Cutting past the whole match means matches never overlap: "aaa" with "aa" yields
                // an empty run, one highlight and a plain "a".
                remainingText = remainingText.Substring(currentIndex + HighlightText.Length);
            }

            if (innerBlock != null) {
                innerBlock.Text = "";
            }

            // A new list never equals the old reference, so Inlines_Changed always runs and copies
            // these runs into InnerBlock.
            Inlines = newInlines;
        }

        /// <summary>
        /// All highlighted links share this handler, so neither the command nor the event learns
        /// which match was clicked.
        /// </summary>
        private void Link_Click(object sender, RoutedEventArgs e) {
            if (HighlightTextCommand != null) { //command is assigned then execute the method
                HighlightTextCommand.Execute(null);
                return;
            }

            this.RaiseEvent(new RoutedEventArgs(HighlightTextClickEvent, this));
        }

        /// <summary>
        /// Clears InnerBlock's inlines and adds each element of Inlines in order; a null Inlines
        /// leaves it empty.
        /// </summary>
        private void UpdateInlines() {
            if (innerBlock == null) {
                return;
            }

            // An Inline can belong to only one parent collection, so clearing first lets the same
            // Inline objects be added again after an ObservableCollection change.
            innerBlock.Inlines.Clear();

            if (Inlines != null) {
                foreach (var inline in Inlines) {
                    innerBlock.Inlines.Add(inline);
                }
            }
        }
    }
}
