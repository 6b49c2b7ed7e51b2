using System;
using System.Drawing;

namespace TelvoLia.SDK.UI.Utils
{
    /// <summary>
    /// A color as hue, saturation and luminosity, each from 0 to 1 (the HSL model of
    /// System.Drawing.Color); alpha is kept. Luminosity can be changed and the color read back.
    /// </summary>
    public class HSLColor
    {
        private readonly int _alpha;
        private readonly double _hue;
        private readonly double _saturation;
        private double _luminosity;

        public HSLColor(Color color)
        {
            _alpha = color.A;
            _hue = color.GetHue() / 360;
            _saturation = color.GetSaturation();
            _luminosity = color.GetBrightness();
        }

        /// <summary>0 is black, 1 white; values outside are clamped.</summary>
        public double Luminosity
        {
            get => _luminosity;
            set => _luminosity = Math.Clamp(value, 0, 1);
        }

        public static explicit operator Color(HSLColor hsl)
        {
            var l = hsl._luminosity;
            var s = hsl._saturation;
            var q = l < 0.5 ? l * (1 + s) : l + s - l * s;
            var p = 2 * l - q;

            int Channel(double t)
            {
                t = t < 0 ? t + 1 : t > 1 ? t - 1 : t;
                var value = t < 1d / 6 ? p + (q - p) * 6 * t
                    : t < 0.5 ? q
                    : t < 2d / 3 ? p + (q - p) * (2d / 3 - t) * 6
                    : p;
                return (int)Math.Round(value * 255);
            }

            return Color.FromArgb(hsl._alpha, Channel(hsl._hue + 1d / 3), Channel(hsl._hue), Channel(hsl._hue - 1d / 3));
        }
    }
}
