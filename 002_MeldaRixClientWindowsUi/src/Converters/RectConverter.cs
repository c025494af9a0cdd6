/*
 * Builds a WPF Rect from multi-binding values. With four values they are used directly as x, y,
 * width and height. With eight values each consecutive pair is combined by the operation named in
 * the converter parameter. Any other count, a null array, or a missing or unrecognized parameter
 * yields an empty Rect at the origin.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace MeldaRix.Client.Windows.Ui.Converters
{
    public class RectConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // Zero defaults are what get returned whenever no branch below assigns them.
            double x = 0;
            double y = 0;
            double width = 0;
            double height = 0;

            if (values != null)
            {
                if (values.Length == 4)
                {
                    // Invariant culture means string inputs must use "." as the decimal separator
                    // whatever the UI culture, and a null value converts to 0.
                    x = System.Convert.ToDouble(values[0], CultureInfo.InvariantCulture);
                    y = System.Convert.ToDouble(values[1], CultureInfo.InvariantCulture);
                    width = System.Convert.ToDouble(values[2], CultureInfo.InvariantCulture);
                    height = System.Convert.ToDouble(values[3], CultureInfo.InvariantCulture);
                }
                else if (values.Length == 8)
                {
                    // The eight-value form needs a parameter of "multiplication" or "addition",
                    // matched case-insensitively; anything else leaves every coordinate at zero.
                    var oper = parameter as string;
                    if (oper != null)
                    {
                        if (oper.Equals("multiplication", StringComparison.InvariantCultureIgnoreCase))
                        {
                            // Pairs map as (0,1) to x, (2,3) to y, (4,5) to width and (6,7) to
                            // height. Example: 10,2,5,3,100,0.5,40,1 gives Rect(20,15,50,40).
                            x = System.Convert.ToDouble(values[0], CultureInfo.InvariantCulture) *
                                System.Convert.ToDouble(values[1], CultureInfo.InvariantCulture);
                            y = System.Convert.ToDouble(values[2], CultureInfo.InvariantCulture) *
                                System.Convert.ToDouble(values[3], CultureInfo.InvariantCulture);
                            width = System.Convert.ToDouble(values[4], CultureInfo.InvariantCulture) *
                                    System.Convert.ToDouble(values[5], CultureInfo.InvariantCulture);
                            height = System.Convert.ToDouble(values[6], CultureInfo.InvariantCulture) *
                                     System.Convert.ToDouble(values[7], CultureInfo.InvariantCulture);
                        }
                        else if (oper.Equals("addition", StringComparison.InvariantCultureIgnoreCase))
                        {
                            // Same pairing as multiplication. Example: 10,2,5,3,100,-20,40,0 gives
                            // Rect(12,8,80,40).
                            x = System.Convert.ToDouble(values[0], CultureInfo.InvariantCulture) +
                                System.Convert.ToDouble(values[1], CultureInfo.InvariantCulture);
                            y = System.Convert.ToDouble(values[2], CultureInfo.InvariantCulture) +
                                System.Convert.ToDouble(values[3], CultureInfo.InvariantCulture);
                            width = System.Convert.ToDouble(values[4], CultureInfo.InvariantCulture) +
                                    System.Convert.ToDouble(values[5], CultureInfo.InvariantCulture);
                            height = System.Convert.ToDouble(values[6], CultureInfo.InvariantCulture) +
                                     System.Convert.ToDouble(values[7], CultureInfo.InvariantCulture);
                        }
                    }
                }
            }

            // Rect throws ArgumentException for a negative width or height, so the combined sizes
            // must not go below zero.
            return new Rect(x, y, width, height);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
