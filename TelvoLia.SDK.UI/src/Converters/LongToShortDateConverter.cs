/*
 * Shows a long as a short date through ConverterLogic.LongToShortDate, which decides how the
 * number maps to a date.
 */
using System;
using System.Globalization;

namespace TelvoLia.SDK.UI.Converters
{
	public class LongToShortDateConverter : ConverterBase<long, string>
	{
		public override string Convert(long value, CultureInfo culture) => ConverterLogic.LongToShortDate(value);

		public override long ConvertBack(string value, CultureInfo culture) => throw new NotImplementedException();
	}
}
