/*
 * Converts an SVG URI into a WPF DrawingImage through one shared SharpVectors converter, using the
 * invariant culture and returning an empty DrawingImage whenever the conversion yields null.
 */
using System;
using System.Windows.Media;
using SharpVectors.Converters;

namespace MeldaRix.Client.Windows.Ui.Resources
{
    public static class SvgImage
    {
        private static readonly SvgImageConverterExtension ImageConverter = new SvgImageConverterExtension();

        public static DrawingImage FromUri(Uri uri)
        {
            var drawingImage = (DrawingImage)ImageConverter.Convert(uri, null, null, System.Globalization.CultureInfo.InvariantCulture);
            return drawingImage ?? new DrawingImage();
        }
    }
}
