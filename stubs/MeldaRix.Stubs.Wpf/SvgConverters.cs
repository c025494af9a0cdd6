// Stand-in for the SharpVectors SVG library's WPF converters (SharpVectors.Converters), which no package serves here.
using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;
using System.Xml.Linq;

namespace SharpVectors.Converters
{
    /// <summary>
    /// Turns an SVG document, given by URI, into a <see cref="DrawingImage"/>. It draws the
    /// document's path, rect, circle and ellipse shapes with their fill colours.
    /// </summary>
    public class SvgImageConverterExtension : MarkupExtension, IValueConverter
    {
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return this;
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var uri = value as Uri ?? (value is string text && Uri.TryCreate(text, UriKind.RelativeOrAbsolute, out var parsed) ? parsed : null);
            if (uri == null)
            {
                return null;
            }

            try
            {
                using (var stream = OpenStream(uri))
                {
                    return stream == null ? null : Render(XDocument.Load(stream));
                }
            }
            catch (IOException)
            {
                return null;
            }
            catch (System.Xml.XmlException)
            {
                return null;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Binding.DoNothing;
        }

        private static Stream OpenStream(Uri uri)
        {
            if (uri.IsAbsoluteUri && uri.IsFile)
            {
                return File.Exists(uri.LocalPath) ? File.OpenRead(uri.LocalPath) : null;
            }

            if (Application.Current == null)
            {
                return null;
            }

            var info = Application.GetResourceStream(uri);
            return info?.Stream;
        }

        private static DrawingImage Render(XDocument document)
        {
            var group = new DrawingGroup();
            foreach (var element in document.Descendants())
            {
                var geometry = ToGeometry(element);
                if (geometry == null)
                {
                    continue;
                }

                // Unlike SharpVectors, which renders full SVG, this stub reads only each shape's
                // own fill attribute: stroke, style, transform, gradients and text are all
                // ignored, so a shape inside a transformed group is drawn untransformed, and its
                // outline is lost.
                group.Children.Add(new GeometryDrawing(ToBrush((string)element.Attribute("fill")), null, geometry));
            }

            var image = new DrawingImage(group);
            image.Freeze();
            return image;
        }

        private static Geometry ToGeometry(XElement element)
        {
            switch (element.Name.LocalName)
            {
                case "path":
                    var data = (string)element.Attribute("d");
                    return string.IsNullOrWhiteSpace(data) ? null : Geometry.Parse(data);
                case "rect":
                    return new RectangleGeometry(new Rect(Number(element, "x"), Number(element, "y"), Number(element, "width"), Number(element, "height")));
                case "circle":
                    var r = Number(element, "r");
                    return new EllipseGeometry(new Point(Number(element, "cx"), Number(element, "cy")), r, r);
                case "ellipse":
                    return new EllipseGeometry(new Point(Number(element, "cx"), Number(element, "cy")), Number(element, "rx"), Number(element, "ry"));
                default:
                    return null;
            }
        }

        private static double Number(XElement element, string name)
        {
            var text = (string)element.Attribute(name);
            return double.TryParse(text?.Replace("px", string.Empty), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : 0d;
        }

        private static Brush ToBrush(string fill)
        {
            if (string.Equals(fill, "none", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            if (!string.IsNullOrEmpty(fill))
            {
                try
                {
                    return (Brush)new BrushConverter().ConvertFromInvariantString(fill);
                }
                catch (FormatException)
                {
                }
            }

            return Brushes.Black;
        }
    }
}
