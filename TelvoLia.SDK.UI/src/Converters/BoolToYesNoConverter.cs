/*
 * Shows a bool as the yes/no text that ConverterLogic.BoolToYesNo builds; the wording lives there.
 */
using System;
using System.Globalization;

namespace TelvoLia.SDK.UI.Converters
{
	public class BoolToYesNoConverter : ConverterBase<bool, string>
	{
		public override string Convert(bool value, CultureInfo culture) => ConverterLogic.BoolToYesNo(value);

		public override bool ConvertBack(string value, CultureInfo culture) => throw new NotImplementedException();
	}
}
