/*
 * Converts a style name bound from WPF into a brush. A string value is matched against known names
 * in invariant upper case. A match builds the gradient for that name. Any non-string value, or a
 * name with no match, gets the AntiqueWhite default. Converting a brush back to a name is not
 * supported and throws.
 */
using System;

using Pelvotra.Auxiliary;
using System.Windows.Media;

namespace Pelvotra.Manager.UI
{
    internal class BrushConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType,
                                object parameter, System.Globalization.CultureInfo culture)
        {
            // Default result for non-string values and for names that no case matches.
            Brush brush = System.Windows.Media.Brushes.AntiqueWhite;
            if (value is string)
            {
                // Both colors start with every channel at zero and are only filled in by a
                // matching case.
                Color clrGradientStart = new Color();
                Color clrGradientStop = new Color();
                // The name is compared in invariant upper case, so the style name matches
                // regardless of its case or the culture.
                switch (value.ToString().ToUpperInvariant())
                {
                    case "LINEARVERTICALREDPINK":
                        clrGradientStart.R = 211;
                        clrGradientStart.G = 87;
                        clrGradientStart.B = 87;
                        // Alpha 200 of 255 leaves both stops about 78% opaque, so content behind
                        // shows through slightly.
                        clrGradientStart.A = 200;

                        clrGradientStop.R = 255;
                        clrGradientStop.G = 199;
                        clrGradientStop.B = 199;
                        clrGradientStop.A = 200;

                        // At a 90 degree angle the gradient runs vertically, with the darker start
                        // color at the top and the lighter stop color at the bottom.
                        brush = new LinearGradientBrush(clrGradientStart, clrGradientStop, 90);
                        break;
                }
            }

            return brush;
        }

        public object ConvertBack(object value, Type targetType,
                                  object parameter, System.Globalization.CultureInfo culture)
        {
            throw new Exception("Not implemented yet.");
        }
    }
}
