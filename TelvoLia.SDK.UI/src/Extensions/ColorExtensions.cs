/*
 * Color helpers that copy a WPF color's ARGB into a System.Drawing color so that HSLColor and
 * GetBrightness can work on it, plus a weighted-channel test for light colors.
 */
using System.Windows.Media;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.UI.Utils;

namespace TelvoLia.SDK.UI.Extensions
{
    public static class ColorExtensions
    {
        public static Color WithHslLuminosity(this Color color, double luminosity)
        {
            // The ARGB values go into HSLColor, its luminosity is replaced, and the result is cast
            // back, so alpha carries through unchanged.
            var hslColor = (System.Drawing.Color)new HSLColor(System.Drawing.Color.FromArgb(color.A, color.R, color.G, color.B)) { Luminosity = luminosity };

            return Color.FromArgb(hslColor.A, hslColor.R, hslColor.G, hslColor.B);
        }

        extension(Color color)
        {
            public double HslLuminosity
            {
                get
                {
                    var hslColor = new HSLColor(System.Drawing.Color.FromArgb(color.A, color.R, color.G, color.B));
                    return hslColor.Luminosity;
                }
            }

            public float Brightness
            {
                get
                {
                    return System.Drawing.Color.FromArgb(color.A, color.R, color.G, color.B).GetBrightness();
                }
            }

            public bool IsLight
            {
                get
                {
                    // Pure green (0,255,0) scores 0.7152 and pure blue only 0.0722; the color is
                    // light when the score exceeds Constants.DarkColorLimit, and alpha is ignored.
                    return (0.2126 * color.R + 0.7152 * color.G + 0.0722 * color.B) / 255 > Constants.DarkColorLimit;
                }
            }
        }
    }
}
