/*
 * Shows a DateTimeOffset as the short date text from
 * ConverterLogic.DateTimeOffsetToShortDateString, which holds the formatting rules.
 */
using System;
using System.Globalization;

namespace TelvoLia.SDK.UI.Converters
{
	public class DateTimeOffsetToShortDateConverter : ConverterBase<DateTimeOffset, string>
	{
		public override string Convert(DateTimeOffset value, CultureInfo culture) => ConverterLogic.DateTimeOffsetToShortDateString(value);

		public override DateTimeOffset ConvertBack(string value, CultureInfo culture) => throw new NotImplementedException();
	}
}
