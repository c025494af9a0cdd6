/*
 * Cuts a bitmap into up to nine pieces along the CapInsets margins and lays them out in the 3×3
 * RootGrid, so the corners keep their size while the edges and centre fill whatever size their
 * cells get. A change to either Source or CapInsets leads to OnBitmapSourceChanged, which always
 * rebuilds everything. It first clears the grid and the stored crops, then sizes the outer rows
 * and columns to the insets. Next it crops each piece that has a non-zero size. Finally it adds
 * corners as Image elements and edges and centre as brush-filled Rectangles.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace MeldaRix.Client.Windows.Ui.Controls
{
    /// <summary>
    /// Interaction logic for NinePatchImage.xaml
    /// </summary>
    public partial class NinePatchImage : UserControl
    {
        #region Properties

        /// <summary>
        /// Bitmap to slice; null by default, which leaves the grid empty.
        /// </summary>
        public static readonly DependencyProperty SourceProperty = DependencyProperty.Register("Source",
            typeof (BitmapSource), typeof (NinePatchImage), new PropertyMetadata(null, OnSourceChanged));

        public BitmapSource Source
        {
            get { return (BitmapSource) this.GetValue(SourceProperty); }
            set { this.SetValue(SourceProperty, value); }
        }

        /// <summary>
        /// Rebuilds with the new bitmap and the control's current insets.
        /// </summary>
        private static void OnSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = d as NinePatchImage;

            if (control != null)
            {
                control.OnBitmapSourceChanged(e.NewValue as BitmapSource,
                    control.CapInsets);
            }
        }

        /// <summary>
        /// Inset widths, used both as source pixel offsets and as grid row and column sizes. With
        /// the default zero Thickness no edge or corner is made, and the centre crop is the whole
        /// image.
        /// </summary>
        public static readonly DependencyProperty CapInsetsProperty = DependencyProperty.Register("CapInsets",
            typeof (Thickness), typeof (NinePatchImage), new PropertyMetadata(new Thickness(0), OnCapInsetsChanged));

        public Thickness CapInsets
        {
            get { return (Thickness) this.GetValue(CapInsetsProperty); }
            set { this.SetValue(CapInsetsProperty, value); }
        }

        /// <summary>
        /// Rebuilds with the new insets and the current Source. When Source is null this only
        /// clears the grid.
        /// </summary>
        private static void OnCapInsetsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = d as NinePatchImage;

            if (control != null)
            {
                control.OnBitmapSourceChanged(control.Source,
                    (Thickness) e.NewValue);
            }
        }

        #endregion

        /// <summary>
        /// Crops from the last rebuild, held between Reset and the AddImage and AddStretchRectangle
        /// calls; a null field means that piece is skipped.
        /// </summary>
        private CroppedBitmap topLeftBitmap, topCenterBitmap, topRightBitmap,
            centerLeftBitmap, centerBitmap, centerRightBitmap,
            bottomLeftBitmap, bottomCenterBitmap, bottomRightBitmap;

        public NinePatchImage()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Empties the grid and forgets every crop, so a rebuild never stacks new elements on old
        /// ones or re-adds a piece whose inset is now zero.
        /// </summary>
        private void Reset()
        {
            this.RootGrid.Children.Clear();
            this.topLeftBitmap = null;
            this.centerLeftBitmap = null;
            this.bottomLeftBitmap = null;
            this.topRightBitmap = null;
            this.centerRightBitmap = null;
            this.bottomRightBitmap = null;
            this.topCenterBitmap = null;
            this.centerBitmap = null;
            this.bottomCenterBitmap = null;
        }

        /// <summary>
        /// Full rebuild. When imageSource is null, only Reset takes effect: the Add calls below see
        /// null fields, and row and column sizes keep their previous values.
        /// </summary>
        private void OnBitmapSourceChanged(BitmapSource imageSource,
            Thickness capInsets)

        {
            this.Reset();

            if (imageSource != null)
            {
                // Outer rows and columns get fixed sizes equal to the insets; the middle row and
                // column are left as defined in the XAML.
                this.RowDef0.Height = new GridLength(capInsets.Top);
                this.RowDef2.Height = new GridLength(capInsets.Bottom);
                this.ColDef0.Width = new GridLength(capInsets.Left);
                this.ColDef2.Width = new GridLength(capInsets.Right);

                // The left column pieces are made only when Left > 0, and its corners also need a
                // non-zero top or bottom inset, so no zero-sized crop is attempted.
                if (this.ColDef0.Width.Value > 0)
                {
                    this.topLeftBitmap = this.RowDef0.Height.Value > 0 ? new CroppedBitmap(imageSource, new Int32Rect(0, 0,
                        (int) capInsets.Left, (int) capInsets.Top)) : null;
                    // Left edge strip, between the top and bottom insets. For example, an image 60
                    // px high with Top 10 and Bottom 20 gives a strip from y=10 with height 30.
                    // Insets are truncated to int by the casts.
                    this.centerLeftBitmap = new CroppedBitmap(imageSource, new Int32Rect(0,
                        (int) capInsets.Top, (int) capInsets.Left,
                        (int) (imageSource.PixelHeight - capInsets.Top -
                               capInsets.Bottom)));
                    this.bottomLeftBitmap = this.RowDef2.Height.Value > 0 ? new CroppedBitmap(imageSource, new Int32Rect(0,
                        (int) (imageSource.PixelHeight - capInsets.Bottom),
                        (int) capInsets.Left, (int) capInsets.Bottom)) : null;
                }

                if (this.ColDef2.Width.Value > 0)
                {
                    // Right pieces start at x = PixelWidth - Right; for a 100 px wide image with
                    // Right 20 that is x=80, width 20.
                    this.topRightBitmap = this.RowDef0.Height.Value > 0 ? new CroppedBitmap(imageSource, new Int32Rect(
                        (int) (imageSource.PixelWidth - capInsets.Right),
                        0, (int) capInsets.Right, (int) capInsets.Top)) : null;
                    this.centerRightBitmap = new CroppedBitmap(imageSource, new Int32Rect(
                        (int) (imageSource.PixelWidth - capInsets.Right),
                        (int) capInsets.Top, (int) capInsets.Right,
                        (int) (imageSource.PixelHeight - capInsets.Top -
                               capInsets.Bottom)));
                    this.bottomRightBitmap = this.RowDef2.Height.Value > 0 ? new CroppedBitmap(imageSource, new Int32Rect(
                        (int) (imageSource.PixelWidth - capInsets.Right),
                        (int) (imageSource.PixelHeight - capInsets.Bottom),
                        (int) capInsets.Right, (int) capInsets.Bottom)) : null;
                }

                // Top edge between the side insets. It is made whenever Top > 0, even if both side
                // insets are zero, in which case it spans the full width.
                this.topCenterBitmap = this.RowDef0.Height.Value > 0 ? new CroppedBitmap(imageSource, new Int32Rect(
                    (int) capInsets.Left, 0,
                    (int) (imageSource.PixelWidth - capInsets.Left -
                           capInsets.Right), (int) capInsets.Top)) : null;
                // Centre piece, always made for a non-null image. For a 100×60 image with insets
                // Left 10, Top 10, Right 20, Bottom 20, it is the rect (10,10,70,30).
                this.centerBitmap = new CroppedBitmap(imageSource,
                    new Int32Rect((int) capInsets.Left, (int) capInsets.Top,
                        (int) (imageSource.PixelWidth - capInsets.Left -
                               capInsets.Right),
                        (int) (imageSource.PixelHeight - capInsets.Top -
                               capInsets.Bottom)));
                this.bottomCenterBitmap = this.RowDef2.Height.Value > 0 ? new CroppedBitmap(imageSource, new Int32Rect(
                    (int) capInsets.Left,
                    (int) (imageSource.PixelHeight - capInsets.Bottom),
                    (int) (imageSource.PixelWidth - capInsets.Left -
                           capInsets.Right), (int) capInsets.Bottom)) : null;
            }

            // Corners are shown as plain Images at their own size in the fixed outer cells.
            this.AddImage(this.topLeftBitmap, 0, 0);
            this.AddImage(this.topRightBitmap, 2, 0);
            this.AddImage(this.bottomLeftBitmap, 0, 2);
            this.AddImage(this.bottomRightBitmap, 2, 2);

            // Edges and centre are Rectangles filled by an ImageBrush, so they cover their whole
            // cell as the control resizes.
            this.AddStretchRectangle(this.topCenterBitmap, 1, 0, TileMode.Tile);
            this.AddStretchRectangle(this.centerLeftBitmap, 0, 1, TileMode.Tile);
            this.AddStretchRectangle(this.centerRightBitmap, 2, 1, TileMode.Tile);
            this.AddStretchRectangle(this.bottomCenterBitmap, 1, 2, TileMode.Tile);
            this.AddStretchRectangle(this.centerBitmap, 1, 1, TileMode.Tile);
        }

        /// <summary>
        /// Puts the bitmap in an Image at the given cell; a null bitmap adds nothing.
        /// </summary>
        private void AddImage(BitmapSource bitmap, int columnIndex, int rowIndex)
        {
            if (bitmap != null)
            {
                Image image = new Image { Source = bitmap };
                Grid.SetColumn(image, columnIndex);
                Grid.SetRow(image, rowIndex);
                this.RootGrid.Children.Add(image);
            }
        }

        /// <summary>
        /// Fills a Rectangle at the given cell with an ImageBrush using the given TileMode; a null
        /// bitmap adds nothing.
        /// </summary>
        private void AddStretchRectangle(CroppedBitmap bitmap, int columnIndex, int rowIndex, TileMode tileMode)
        {
            if (bitmap != null)
            {
                Rectangle rectangle = new Rectangle();
                ImageBrush bitmapBrush = new ImageBrush { TileMode = tileMode };
                bitmapBrush.ImageSource = bitmap;
                rectangle.Fill = bitmapBrush;
                Grid.SetRow(rectangle, rowIndex);
                Grid.SetColumn(rectangle, columnIndex);
                this.RootGrid.Children.Add(rectangle);
            }
        }
    }
}
