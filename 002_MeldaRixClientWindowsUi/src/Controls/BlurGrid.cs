/*
 * Provides a content control whose template shows a VisualBrush copy of another visual behind its
 * content, with tint, blur and saturation settings held as dependency properties. Of these, only
 * BlurVisual and BlurVisualViewBox have change handlers here; the others, with ContentMargin, are
 * stored for the template to bind to. OnApplyTemplate finds the blur rectangle and builds the
 * brush. A new BlurVisual rebuilds the brush, while a new view box updates the existing brush in
 * place. The brush is replaced, not reused, on each rebuild.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace MeldaRix.Client.Windows.Ui.Controls
{
    [TemplatePart(Name = PART_BlurVisualRectangle, Type = typeof(Rectangle))]
    [TemplatePart(Name = PART_ContentPresenter, Type = typeof(ContentPresenter))]
    [TemplatePart(Name = PART_BlurBackgroundContainer, Type = typeof(Grid))]
    [TemplatePart(Name = PART_Border, Type = typeof(Border))]
    [TemplatePart(Name = PART_BlurTintRectangle, Type = typeof(Rectangle))]
    public class BlurGrid : ContentControl
    {
        #region Public Static Properties
        public static readonly DependencyProperty TintBrushProperty;
        public static readonly DependencyProperty TintBiasProperty;
        public static readonly DependencyProperty BlurKernelTypeProperty;
        public static readonly DependencyProperty BlurRadiusProperty;
        public static readonly DependencyProperty BlurVisualProperty;
        public static readonly DependencyProperty BlurVisualViewBoxProperty;
        public static readonly DependencyProperty ContentMarginProperty;
        public static readonly DependencyProperty BlurSaturationProperty;
        #endregion
        #region Public Constant Fields
        public const string PART_ContentPresenter = "PART_ContentPresenter";
        public const string PART_BlurVisualRectangle = "PART_BlurVisualRectangle";
        public const string PART_BlurBackgroundContainer = "PART_BlurBackgroundContainer";
        public const string PART_BlurTintRectangle = "PART_BlurTintRectangle";
        public const string PART_Border = "PART_Border";
        #endregion
        #region Private Fields
        private VisualBrush blurVisualBrush;
        private Rectangle blurRectangle;
        #endregion
        #region Constructors
        // ReSharper disable once InconsistentNaming
        static BlurGrid()
        {
            // Points the default style key at BlurGrid so the theme style for this type supplies
            // the template; without it the ContentControl style would be used and the PART_
            // elements would not exist.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(BlurGrid), new FrameworkPropertyMetadata(typeof(BlurGrid)));
            TintBrushProperty = DependencyProperty.Register(nameof(TintBrush), typeof(Brush), typeof(BlurGrid), new PropertyMetadata(Brushes.Transparent));
            TintBiasProperty = DependencyProperty.Register(nameof(TintBias), typeof(double), typeof(BlurGrid), new PropertyMetadata(0.0));
            BlurKernelTypeProperty = DependencyProperty.Register(
                nameof(BlurKernelType),
                typeof(KernelType),
                typeof(BlurGrid),
                new PropertyMetadata(KernelType.Gaussian));
            BlurRadiusProperty = DependencyProperty.Register(
                nameof(BlurRadius),
                typeof(double),
                typeof(BlurGrid),
                new PropertyMetadata(0.0));
            BlurVisualProperty = DependencyProperty.Register(
                nameof(BlurVisual),
                typeof(Visual),
                typeof(BlurGrid),
                new PropertyMetadata(null, BlurVisualPropertyChanged));
            // Starts as an empty rectangle at the origin; ResetBlurVisualBrush copies the current
            // value into each new brush.
            BlurVisualViewBoxProperty = DependencyProperty.Register(
                nameof(BlurVisualViewBox),
                typeof(Rect),
                typeof(BlurGrid),
                new PropertyMetadata(new Rect(0, 0, 0, 0), BlurVisualViewBoxChanged));
            ContentMarginProperty = DependencyProperty.Register(
                nameof(ContentMargin),
                typeof(Thickness),
                typeof(BlurGrid),
                new PropertyMetadata(new Thickness(0)));
            BlurSaturationProperty = DependencyProperty.Register(
                nameof(BlurSaturation),
                typeof(double),
                typeof(BlurGrid),
                new PropertyMetadata(1.0));
        }
        #endregion
        #region Public Properties
        public Brush TintBrush
        {
            get => (Brush)GetValue(TintBrushProperty);
            set => SetValue(TintBrushProperty, value);
        }
        public double TintBias
        {
            get => (double)GetValue(TintBiasProperty);
            set => SetValue(TintBiasProperty, value);
        }
        
        public KernelType BlurKernelType
        {
            get => (KernelType)GetValue(BlurKernelTypeProperty);
            set => SetValue(BlurKernelTypeProperty, value);
        }
        
        public double BlurRadius
        {
            get => (double)GetValue(BlurRadiusProperty);
            set => SetValue(BlurRadiusProperty, value);
        }
        
        private static void BlurVisualPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // The brush is rebuilt first and the new visual then assigned directly, because the
            // rebuild is called without applyBlurVisual. Before the template is applied the
            // rectangle is still null, so the brush is only attached later by OnApplyTemplate.
            if (d is BlurGrid control)
            {
                control.ResetBlurVisualBrush();
                control.blurVisualBrush.Visual = (Visual)e.NewValue;
            }
        }
        public Visual BlurVisual
        {
            get => (Visual)GetValue(BlurVisualProperty);
            set => SetValue(BlurVisualProperty, value);
        }
        
        private static void BlurVisualViewBoxChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // The brush is null until the template or a BlurVisual has built it; a view box set
            // before then is still picked up, since the rebuild reads BlurVisualViewBox.
            if (d is BlurGrid control && control.blurVisualBrush != null)
            {
                control.blurVisualBrush.Viewbox = (Rect)e.NewValue;
            }
        }
        public Rect BlurVisualViewBox
        {
            get => (Rect)GetValue(BlurVisualViewBoxProperty);
            set => SetValue(BlurVisualViewBoxProperty, value);
        }
        
        public Thickness ContentMargin
        {
            get => (Thickness)GetValue(ContentMarginProperty);
            set => SetValue(ContentMarginProperty, value);
        }
        
        public double BlurSaturation
        {
            get => (double)GetValue(BlurSaturationProperty);
            set => SetValue(BlurSaturationProperty, value);
        }
        
        #endregion
        #region Public Methods

        /// <summary>
        /// Makes a fresh brush on each call and puts it on the rectangle if one is known. Absolute
        /// view box units treat BlurVisualViewBox as coordinates in the source visual, and
        /// Stretch.None with TileMode.None draws that region once at its own size rather than
        /// scaling it to the rectangle. The visual is copied in only when applyBlurVisual is true.
        /// </summary>
        public void ResetBlurVisualBrush(bool applyBlurVisual = false)
        {
            blurVisualBrush = new VisualBrush
            {
                TileMode = TileMode.None,
                Stretch = Stretch.None,
                ViewboxUnits = BrushMappingMode.Absolute,
                Viewbox = BlurVisualViewBox,
            };

            if (blurRectangle != null)
            {
                blurRectangle.Fill = blurVisualBrush;
            }

            if (BlurVisual != null && applyBlurVisual)
            {
                blurVisualBrush.Visual = BlurVisual;
            }
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // Only the visual rectangle is looked up; without it the template cannot show the blur
            // and an exception is raised. The rebuild passes true so a BlurVisual set before the
            // template existed is attached now.
            blurRectangle = GetTemplateChild(PART_BlurVisualRectangle) as Rectangle;
            if (blurRectangle != null)
            {
                ResetBlurVisualBrush(true);
            }
            else
            {
                throw new System.NullReferenceException("Template parts not available");
            }
        }
        
        #endregion
    }
}
