/*
 * Static helpers that turn custom property text into comparable values. Numbers become a boxed
 * double or null, and dates become DateTime ticks, with 0L when parsing fails.
 */
using System.Globalization;

namespace TelvoLia.SDK.UI.ViewModels.Tasks;
public partial class MyTaskViewModel
{
    internal static object TryParseToNumber(string value)
    {
        var strValue = RemoveComas(value);
        var parsed = double.TryParse(strValue, NumberStyles.Number, CultureInfo.InvariantCulture, out var result);
        return parsed ? result : null;
    }

    internal static object TryParseToDate(string value, string format)
    {
        if (string.IsNullOrEmpty(format))
        {
            // With no format given, the value is parsed with the current culture. With a format,
            // it must match exactly under the invariant culture.
            if (DateTime.TryParse(value, out var date))
            {
                return date.Ticks;
            }
        }
        else
        {
            if (DateTime.TryParseExact(value, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
            {
                return date.Ticks;
            }
        }

        return 0L;
    }

    /// <summary>
    /// Skips leading characters until a digit, punctuation or '-' appears, then keeps the run of
    /// digits and punctuation. For example, "$1,234.50 USD" becomes "1,234.50", which
    /// TryParseToNumber reads as 1234.5.
    /// </summary>
    internal static string RemoveComas(string formattedValue) => string.IsNullOrEmpty(formattedValue) ? string.Empty :
            string.Join(string.Empty, formattedValue.SkipWhile(c => !char.IsDigit(c) && !char.IsPunctuation(c) && c != '-').TakeWhile(c => char.IsDigit(c) || char.IsPunctuation(c)));
}
