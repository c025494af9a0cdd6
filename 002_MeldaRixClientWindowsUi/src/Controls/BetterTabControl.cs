/*
 * Extends TabControl with a footer described by dependency properties for height, visibility,
 * content, tint and translucency, which the control template consumes. The one template part it
 * looks up is a BlurGrid. UpdateFooter passes TranslucentFooterEnabled to that grid whenever the
 * flag changes and again after the template is applied. OnSelectionChanged switches translucency
 * and tint according to which tab is selected.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MeldaRix.Client.Windows.Ui.Controls
{
    [TemplatePart(Name = PART_FooterBlurGrid, Type = typeof(BlurGrid))]
    public class BetterTabControl : TabControl
    {
        public const string PART_FooterBlurGrid = "PART_FooterBlurGrid";
        /// <summary>
        /// Null until OnApplyTemplate finds the part, or when the template has none.
        /// </summary>
        private BlurGrid footerBlurGrid;

        /// <summary>
        /// The default footer height is 60.
        /// </summary>
        public static readonly DependencyProperty FooterHeightProperty = DependencyProperty.Register(
            nameof(FooterHeight), typeof(double), typeof(BetterTabControl), new PropertyMetadata(60D));

        public double FooterHeight
        {
            get => (double)GetValue(FooterHeightProperty);
            set => SetValue(FooterHeightProperty, value);
        }

        public static readonly DependencyProperty FooterVisibilityProperty = DependencyProperty.Register(
            nameof(FooterVisibility), typeof(Visibility), typeof(BetterTabControl), new PropertyMetadata(Visibility.Visible));

        public Visibility FooterVisibility
        {
            get => (Visibility)GetValue(FooterVisibilityProperty);
            set => SetValue(FooterVisibilityProperty, value);
        }

        public static readonly DependencyProperty FooterContentProperty = DependencyProperty.Register(
            nameof(FooterContent), typeof(object), typeof(BetterTabControl), new PropertyMetadata(default(object)));

        public object FooterContent
        {
            get => GetValue(FooterContentProperty);
            set => SetValue(FooterContentProperty, value);
        }

        /// <summary>
        /// Defaults to true; the callback forwards each change to the blur grid.
        /// </summary>
        public static readonly DependencyProperty TranslucentFooterEnabledProperty =
            DependencyProperty.Register(
                nameof(TranslucentFooterEnabled),
                typeof(bool),
                typeof(BetterTabControl)
              , new PropertyMetadata(true, OnTranslucentFooterEnabledPropertyChanged)
            );

        /// <summary>
        /// Fires only when the value actually changes.
        /// </summary>
        private static void OnTranslucentFooterEnabledPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as BetterTabControl)?.UpdateFooter();
        }

        public bool TranslucentFooterEnabled
        {
            get => (bool)GetValue(TranslucentFooterEnabledProperty);
            set => SetValue(TranslucentFooterEnabledProperty, value);
        }

        /// <summary>
        /// OnSelectionChanged sets this, so with several tabs a value assigned from outside is
        /// replaced on the next selection change.
        /// </summary>
        public static readonly DependencyProperty FooterTintBrushProperty =
            DependencyProperty.Register(nameof(FooterTintBrush), typeof(Brush), typeof(BetterTabControl), new PropertyMetadata(default(Brush)));

        public Brush FooterTintBrush
        {
            get => (Brush)GetValue(FooterTintBrushProperty);
            set => SetValue(FooterTintBrushProperty, value);
        }

        public static readonly DependencyProperty TabHeaderVisibilityProperty =
            DependencyProperty.Register(nameof(TabHeaderVisibility), typeof(Visibility), typeof(BetterTabControl), new PropertyMetadata(Visibility.Visible));

        public Visibility TabHeaderVisibility
        {
            get => (Visibility)GetValue(TabHeaderVisibilityProperty);
            set => SetValue(TabHeaderVisibilityProperty, value);
        }

        /// <summary>
        /// The default white brush is created once in the metadata and shared by every control that
        /// keeps the default.
        /// </summary>
        public static readonly DependencyProperty BackgroundBrushProperty =
            DependencyProperty.Register(nameof(BackgroundBrush), typeof(SolidColorBrush), typeof(BetterTabControl), new PropertyMetadata(new SolidColorBrush(Colors.White)));

        public SolidColorBrush BackgroundBrush
        {
            get => (SolidColorBrush)GetValue(BackgroundBrushProperty);
            set => SetValue(BackgroundBrushProperty, value);
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // UpdateFooter runs here too, so a flag set before the template existed still reaches
            // the grid.
            if (Template != null)
            {
                footerBlurGrid = GetTemplateChild(PART_FooterBlurGrid) as BlurGrid;
                UpdateFooter();
            }
        }

        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);

            // Apply an opaque dialog background tint to the first tab (so we don't get drop shadow on the background image, just the actual
            // tab page with the contents.
            // For the other tabs, the whole form is opaque solid background so they don't require this and look fine as is in light mode.
            var tintBrush = FindResource("DialogBackgroundBrush") as Brush ?? Brushes.White;
            // FindResource throws when the key is missing, so the White fallback only covers a
            // resource that is not a Brush. With more than one tab, index 0 or no selection (-1)
            // turns translucency on with the dialog tint, and any other index turns it off with
            // white.
            if (Items.Count > 1)
            {
                if (SelectedIndex <= 0)
                {
                    TranslucentFooterEnabled = true;
                    FooterTintBrush = tintBrush;
                }
                else
                {
                    TranslucentFooterEnabled = false;
                    FooterTintBrush = Brushes.White;
                }
            }
            else
            {
                // With zero or one tab, translucency is left as it is and the tint is filled in
                // only when none has been set.
                FooterTintBrush ??= tintBrush;
            }
        }

        private void UpdateFooter()
        {
            // Does nothing while the grid part is absent.
            footerBlurGrid?.ResetBlurVisualBrush(TranslucentFooterEnabled);
        }
    }
}
