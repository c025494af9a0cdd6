/*
 * Shows a string in an inner TextBlock, shortening it with an ellipsis until it fits the space
 * offered at measure time, and can colour each case-insensitive match of a search string.
 * MeasureOverride measures the full text with FormattedText. If the text does not fit, SplitText
 * cuts it into the parts kept before and after the "...", and TruncateText drops one text element
 * per pass until the result fits or stops shrinking. CalculateInlines then breaks the chosen text
 * into Runs and hands them over through the Inlines property, whose change callback copies them
 * into the TextBlock. Wrapping, line height, line stacking and decorations are forwarded to the
 * inner TextBlock.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;

namespace MeldaRix.Client.Windows.Ui.Controls
{
    public class DynamicTextBlock : ContentControl
    {
        /// <summary>
        /// Where the ellipsis goes: Center keeps both ends, End keeps the start and Start keeps the
        /// end.
        /// </summary>
        public enum TruncationPostion
        {
            Center,
            End,
            Start,
        }

        /// <summary>
        /// A change only invalidates measure; the text actually shown is chosen in the next
        /// MeasureOverride.
        /// </summary>
        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register("Text", typeof(string), typeof(DynamicTextBlock),
                new PropertyMetadata(string.Empty, OnTextChanged));


        public static readonly DependencyProperty TextWrappingProperty =
            DependencyProperty.Register("TextWrapping", typeof(TextWrapping), typeof(DynamicTextBlock),
                new PropertyMetadata(TextWrapping.NoWrap, OnTextWrappingChanged));

        public static readonly DependencyProperty LineHeightProperty =
            DependencyProperty.Register("LineHeight", typeof(double), typeof(DynamicTextBlock),
                new PropertyMetadata(0.0, OnLineHeightChanged));

        public static readonly DependencyProperty LineStackingStrategyProperty =
            DependencyProperty.Register("LineStackingStrategy", typeof(LineStackingStrategy), typeof(DynamicTextBlock),
                new PropertyMetadata(LineStackingStrategy.BlockLineHeight, OnLineStackingStrategyChanged));

        /// <summary>
        /// Added to every measured width, so a string fits only when its FormattedText width plus
        /// 13 is within the available width.
        /// </summary>
        private const double FudgePix = 13;
        /// <summary>
        /// Left part, three dots, right part. With both parts empty the result is just "...", the
        /// shortest string the loop in MeasureOverride can produce.
        /// </summary>
        private const string TruncationFormat = "{0}...{1}";
        private TextBlock textBlock;

        /// <summary>
        /// The inner TextBlock is created once and is the only content, so every change to what is
        /// displayed goes through it.
        /// </summary>
        public DynamicTextBlock()
        {
            this.textBlock = new TextBlock();
            this.Content = this.textBlock;
        }

        public string Text
        {
            get { return (string)this.GetValue(TextProperty); }
            set { this.SetValue(TextProperty, value); }
        }

        protected virtual void OnTextChanged(DependencyPropertyChangedEventArgs e)
        {
            this.InvalidateMeasure();
        }

        private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as DynamicTextBlock).OnTextChanged(e);
        }

        public TextWrapping TextWrapping
        {
            get { return (TextWrapping)this.GetValue(TextWrappingProperty); }
            set { this.SetValue(TextWrappingProperty, value); }
        }

        /// <summary>
        /// Measure reruns after the copy because DoesTextFit compares height instead of width when
        /// wrapping is Wrap.
        /// </summary>
        protected virtual void OnTextWrappingChanged(DependencyPropertyChangedEventArgs e)
        {
            this.textBlock.TextWrapping = (TextWrapping)e.NewValue;
            this.InvalidateMeasure();
        }

        private static void OnTextWrappingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as DynamicTextBlock).OnTextWrappingChanged(e);
        }

        public double LineHeight
        {
            get { return (double)this.GetValue(LineHeightProperty); }
            set { this.SetValue(LineHeightProperty, value); }
        }

        protected virtual void OnLineHeightChanged(DependencyPropertyChangedEventArgs e)
        {
            this.textBlock.LineHeight = this.LineHeight;
            this.InvalidateMeasure();
        }

        private static void OnLineHeightChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as DynamicTextBlock).OnLineHeightChanged(e);
        }

        public LineStackingStrategy LineStackingStrategy
        {
            get { return (LineStackingStrategy)this.GetValue(LineStackingStrategyProperty); }
            set { this.SetValue(LineStackingStrategyProperty, value); }
        }

        protected virtual void OnLineStackingStrategyChanged(DependencyPropertyChangedEventArgs e)
        {
            this.textBlock.LineStackingStrategy = (LineStackingStrategy)e.NewValue;
            this.InvalidateMeasure();
        }

        private static void OnLineStackingStrategyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as DynamicTextBlock).OnLineStackingStrategyChanged(e);
        }

        public TextBlock TextBlock
        {
            get
            {
                return this.textBlock;
            }
        }

        /// <summary>
        /// Measures the string with the inner TextBlock's font family, style, weight, stretch and
        /// size at its DPI scale, laid out left to right, and widens the result by FudgePix.
        /// </summary>
        private Size CalculateTextSize(string text)
        {
            FormattedText formattedText = new FormattedText(text, CultureInfo.CurrentCulture, System.Windows.FlowDirection.LeftToRight,
                new Typeface(this.textBlock.FontFamily, this.textBlock.FontStyle, this.textBlock.FontWeight, this.textBlock.FontStretch),
                this.textBlock.FontSize,
                this.textBlock.Foreground,
                VisualTreeHelper.GetDpi(this.textBlock).PixelsPerDip);
            return new Size(formattedText.Width + FudgePix, formattedText.Height);
        }

        /// <summary>
        /// With TextWrapping.Wrap only the height is compared, otherwise only the width, so NoWrap
        /// and WrapWithOverflow both truncate by width.
        /// </summary>
        private bool DoesTextFit(string text, Size availableSize)
        {
            Size textSize = CalculateTextSize(text);
            if (this.TextWrapping != System.Windows.TextWrapping.Wrap)
            {
                return textSize.Width <= availableSize.Width;
            }

            return textSize.Height <= availableSize.Height;
        }

        /// <summary>
        /// Returns the first candidate string and sets the parts that TruncateText later trims.
        /// Center splits by text elements, so "abcdefgh" gives left "abcd", right "efgh" and
        /// returns "abcd...efgh". End puts the whole text in left, Start puts it in right, and a
        /// single-element text goes to left in any mode.
        /// </summary>
        private string SplitText(string text, out string left, out string right)
        {
            left = string.Empty;
            right = string.Empty;
            if (string.IsNullOrEmpty(text))
            {
                return string.Format(TruncationFormat, left, right);
            }

            // Counting text elements rather than chars keeps surrogate pairs and combining
            // sequences whole when cutting.
            StringInfo stringInfo = new StringInfo(text);
            if ((this.Truncation == TruncationPostion.End) || (stringInfo.LengthInTextElements == 1))
            {
                left = text;
                return string.Format(TruncationFormat, left, right);
            }

            if (this.Truncation == TruncationPostion.Start)
            {
                right = text;
                return string.Format(TruncationFormat, left, right);
            }

            int halfLength = stringInfo.LengthInTextElements / 2;
            left = stringInfo.SubstringByTextElements(0, halfLength);
            right = stringInfo.SubstringByTextElements(halfLength);
            return string.Format(TruncationFormat, left, right);
        }

        /// <summary>
        /// Removes one text element per call: End trims the tail of left, and Start trims the head
        /// of right. Center, or End and Start once their part is empty, picks a side by the parity
        /// of the whole candidate's length: even trims left's tail, odd trims right's head. From
        /// "abcd...efgh" (11) this gives "abcd...fgh" (10), then "abc...fgh" (9), alternating
        /// sides.
        /// </summary>
        private void TruncateText(int totalLength, ref string left, ref string right)
        {
            StringInfo leftInfo = new StringInfo(left);
            StringInfo rightInfo = new StringInfo(right);
            if ((this.Truncation == TruncationPostion.End) && (leftInfo.LengthInTextElements > 0))
            {
                left = leftInfo.SubstringByTextElements(0, leftInfo.LengthInTextElements - 1);
            }
            else if ((this.Truncation == TruncationPostion.Start) && (rightInfo.LengthInTextElements > 0))
            {
                right = rightInfo.LengthInTextElements == 1 ? string.Empty : rightInfo.SubstringByTextElements(1);
            }
            else if (totalLength % 2 == 0)
            {
                if (leftInfo.LengthInTextElements <= 1)
                {
                    left = string.Empty;
                }
                else
                {
                    left = leftInfo.SubstringByTextElements(0, leftInfo.LengthInTextElements - 1);
                }
            }
            else
            {
                if (rightInfo.LengthInTextElements <= 1)
                {
                    right = string.Empty;
                }
                else
                {
                    right = rightInfo.SubstringByTextElements(1);
                }
            }
        }

        /// <summary>
        /// Runs on every layout measure, so the shown text is recomputed whenever the offered size
        /// or the text changes.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize)
        {
            // The tooltip is cleared first and set again only on the truncated path, so text that
            // now fits loses an old tooltip.
            if (this.AddTooltipIfTruncated)
            {
                this.textBlock.ToolTip = null;
            }

            if (string.IsNullOrEmpty(this.Text))
            {
                this.textBlock.Text = string.Empty;
                return base.MeasureOverride(availableSize);
            }

            // Fast path: the full text fits, so no ellipsis is added.
            if (this.DoesTextFit(this.Text, availableSize))
            {
                this.textBlock.Text = this.Text;
                CalculateInlines();
                return base.MeasureOverride(availableSize);
            }

            string left;
            string right;
            StringInfo sInfo = new StringInfo(SplitText(this.Text, out left, out right));

            int lenElements = sInfo.LengthInTextElements;
            // Each pass trims one element and measures again. If the length stops dropping, as
            // when only "..." is left, the loop ends and that string is shown even if it still
            // does not fit.
            while (!this.DoesTextFit(sInfo.String, availableSize))
            {
                this.TruncateText(sInfo.LengthInTextElements, ref left, ref right);
                sInfo.String = string.Format(TruncationFormat, left, right);
                if (sInfo.LengthInTextElements >= lenElements)
                {
                    break;
                }

                lenElements = sInfo.LengthInTextElements;
            }

            this.textBlock.Text = sInfo.String;
            this.CalculateInlines();
            if (this.AddTooltipIfTruncated)
            {
                this.textBlock.ToolTip = this.Text;
            }

            return base.MeasureOverride(availableSize);
        }

        /// <summary>
        /// Keeps the inner TextBlock in step when an ObservableCollection given as Inlines is
        /// edited in place.
        /// </summary>
        private void Inlines_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            this.UpdateInlines();
        }

        /// <summary>
        /// Replaces the inner TextBlock's content with the Inline objects held in Inlines; when
        /// Inlines is null the content is only cleared.
        /// </summary>
        private void UpdateInlines()
        {
            if (this.textBlock == null)
            {
                return;
            }

            this.textBlock.Inlines.Clear();
            if (this.Inlines != null)
            {
                foreach (var inline in this.Inlines)
                {
                    this.textBlock.Inlines.Add(inline);
                }
            }
        }

        /// <summary>
        /// Builds Runs from the text the inner TextBlock currently shows, not from Text, so
        /// highlighting applies to the truncated string. Without HighlightText one Run carries the
        /// whole text. Otherwise each case-insensitive match gets its own Run coloured with
        /// HighlightBrush, or with Foreground when that is null. "Abcab" with "ab" gives "", "Ab",
        /// "c", "ab", "". The TextBlock's Text is then cleared and the list is set as Inlines,
        /// whose callback fills the TextBlock.
        /// </summary>
        private void CalculateInlines()
        {
            if (string.IsNullOrEmpty(this.textBlock.Text))
            {
                if (this.textBlock != null)
                {
                    this.textBlock.Text = "";
                }

                return;
            }

            List<Inline> inlines = new List<Inline>();
            if (string.IsNullOrEmpty(this.HighlightText))
            {
                inlines.Add(new Run() { Text = this.textBlock.Text });
                // Each call builds a new list, a new reference, so setting Inlines always raises
                // Inlines_Changed.
                this.Inlines = inlines;
                return;
            }

            string txt = this.textBlock.Text;
            int pos = 0;
            while (pos != -1)
            {
                pos = txt.IndexOf(this.HighlightText, StringComparison.OrdinalIgnoreCase);
                if (pos == -1)
                {
                    inlines.Add(new Run() { Text = txt });
                    break;
                }

                inlines.Add(new Run() { Text = txt.Substring(0, pos) });
                var highlightText = new Run() { Text = txt.Substring(pos, HighlightText.Length), Foreground = this.HighlightBrush ?? this.Foreground };
                inlines.Add(highlightText);
                // The search resumes after the end of the match, so matches never overlap.
                txt = txt.Substring(pos + HighlightText.Length);
            }

            if (this.textBlock != null)
            {
                this.textBlock.Text = "";
            }

            this.Inlines = inlines;
        }


        /// <summary>
        /// Holds the Runs the inner TextBlock shows; CalculateInlines sets it, and a caller may
        /// also set it directly.
        /// </summary>
        public static readonly DependencyProperty InlinesProperty =
            DependencyProperty.Register("Inlines", typeof(IList<Inline>), typeof(DynamicTextBlock),
                                        new PropertyMetadata(null, Inlines_Changed));

        public IList<Inline> Inlines
        {
            get { return (IList<Inline>)this.GetValue(InlinesProperty); }
            set { this.SetValue(InlinesProperty, value); }
        }

        /// <summary>
        /// Moves the CollectionChanged subscription from the old collection to the new one when
        /// either is an ObservableCollection, removing before adding so the handler is never
        /// doubled. It then copies the new content into the TextBlock.
        /// </summary>
        private static void Inlines_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            DynamicTextBlock block = (DynamicTextBlock)d;
            if (e.OldValue is ObservableCollection<Inline>)
            {
                ((ObservableCollection<Inline>)e.OldValue).CollectionChanged -= block.Inlines_CollectionChanged;
            }

            if (e.NewValue is ObservableCollection<Inline>)
            {
                ((ObservableCollection<Inline>)block.Inlines).CollectionChanged -= block.Inlines_CollectionChanged;
                ((ObservableCollection<Inline>)block.Inlines).CollectionChanged += block.Inlines_CollectionChanged;
            }

            block.UpdateInlines();
        }

        /// <summary>
        /// Colour for highlighted Runs; when null they take this control's Foreground.
        /// </summary>
        public static readonly DependencyProperty HighlightBrushProperty =
            DependencyProperty.Register("HighlightBrush", typeof(Brush), typeof(DynamicTextBlock),
                                        new PropertyMetadata(null));

        public Brush HighlightBrush
        {
            get { return (Brush)this.GetValue(HighlightBrushProperty); }
            set { this.SetValue(HighlightBrushProperty, value); }
        }

        public static readonly DependencyProperty HighlightTextProperty =
            DependencyProperty.Register("HighlightText", typeof(string), typeof(DynamicTextBlock),
                                        new PropertyMetadata(null, HighlightText_Changed));

        public string HighlightText
        {
            get { return (string)this.GetValue(HighlightTextProperty); }
            set { this.SetValue(HighlightTextProperty, value); }
        }

        /// <summary>
        /// When both Text and HighlightText are non-empty, the Runs are rebuilt at once through
        /// CalculateInlines. Otherwise Inlines is set to null, but only when the previous
        /// HighlightText was not null.
        /// </summary>
        private static void HighlightText_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var dtb = (DynamicTextBlock)d;
            if (string.IsNullOrEmpty(dtb.Text) || string.IsNullOrEmpty(dtb.HighlightText))
            {
                if (e.OldValue != null)
                {
                    dtb.Inlines = null;
                }
            }
            else
            {
                dtb.CalculateInlines();
            }
        }

        /// <summary>
        /// Defaults to Center; SplitText and TruncateText read it.
        /// </summary>
        public static readonly DependencyProperty TruncationProperty =
            DependencyProperty.Register("Truncation", typeof(TruncationPostion), typeof(DynamicTextBlock),
                                        new PropertyMetadata(TruncationPostion.Center));

        public TruncationPostion Truncation
        {
            get { return (TruncationPostion)this.GetValue(TruncationProperty); }
            set { this.SetValue(TruncationProperty, value); }
        }

        /// <summary>
        /// When true, MeasureOverride puts the full Text in the inner TextBlock's tooltip whenever
        /// it had to truncate.
        /// </summary>
        public static readonly DependencyProperty AddTooltipIfTruncatedProperty =
            DependencyProperty.Register("AddTooltipIfTruncated", typeof(bool), typeof(DynamicTextBlock),
                                        new PropertyMetadata(false));

        public bool AddTooltipIfTruncated
        {
            get { return (bool)this.GetValue(AddTooltipIfTruncatedProperty); }
            set { this.SetValue(AddTooltipIfTruncatedProperty, value); }
        }

        public static readonly DependencyProperty TextDecorationsProperty =
            DependencyProperty.Register("TextDecorations", typeof(TextDecorationCollection), typeof(DynamicTextBlock),
                                        new PropertyMetadata(null, TextDecorations_Changed));

        public TextDecorationCollection TextDecorations
        {
            get { return (TextDecorationCollection)this.GetValue(TextDecorationsProperty); }
            set { this.SetValue(TextDecorationsProperty, value); }
        }

        /// <summary>
        /// Forwards the decorations to the inner TextBlock, which the TextBlock property returns as
        /// the instance made in the constructor.
        /// </summary>
        private static void TextDecorations_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var dtb = (DynamicTextBlock)d;
            if (dtb?.TextBlock != null)
            {
                dtb.TextBlock.TextDecorations = (TextDecorationCollection)e.NewValue;
            }
        }
    }
}
