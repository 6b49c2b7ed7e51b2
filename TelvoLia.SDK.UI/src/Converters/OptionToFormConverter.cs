using System.Globalization;
using LanguageExt;
using TelvoLia.SDK.Interfaces.UI.Forms;

namespace TelvoLia.SDK.UI.Converters
{
	/// <summary>
	/// Lets a list's SelectedItem bind to an Option of a form: None shows as no selection, and a
	/// cleared selection goes back as None.
	/// </summary>
	public class OptionToFormConverter : ConverterBase<Option<IFormViewModel>, IFormViewModel>
	{
		public override IFormViewModel Convert(Option<IFormViewModel> value, CultureInfo culture) => ConverterLogic.OptionToValue(value);

		public override Option<IFormViewModel> ConvertBack(IFormViewModel value, CultureInfo culture) => ConverterLogic.ValueToOption(value);
	}
}
