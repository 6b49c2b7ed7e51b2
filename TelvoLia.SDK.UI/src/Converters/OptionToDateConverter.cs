/*
 * Binds an Option of DateTime to a nullable DateTime in both directions through ConverterLogic:
 * OptionToDate going out and DateToOption coming back.
 */
using System;
using System.Globalization;
using LanguageExt;

namespace TelvoLia.SDK.UI.Converters
{
	public class OptionToDateConverter : ConverterBase<Option<DateTime>, DateTime?>
	{
		public override DateTime? Convert(Option<DateTime> value, CultureInfo culture) => ConverterLogic.OptionToDate(value);

		public override Option<DateTime> ConvertBack(DateTime? value, CultureInfo culture) => ConverterLogic.DateToOption(value);
	}
}
