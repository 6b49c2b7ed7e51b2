/*
 * Adapts a typed conversion pair to WPF's IValueConverter: the object-typed interface methods cast
 * the incoming value and call the abstract typed Convert or ConvertBack, ignoring targetType and
 * parameter.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Markup;

namespace TelvoLia.SDK.UI.Converters
{
	public abstract class ConverterBase<TFrom, TTo>: ConverterBase, IValueConverter
	{
		public abstract TTo Convert(TFrom value, System.Globalization.CultureInfo culture);
		public abstract TFrom ConvertBack(TTo value, System.Globalization.CultureInfo culture);
    
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// A null input becomes default(TFrom), so value types get their zero value; a non-null
			// value of another type makes the cast throw InvalidCastException.
			var val = value != null ? (TFrom)value : default(TFrom);
			return Convert(val, culture);
		}
    
		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			var val = value != null ? (TTo)value : default(TTo);
			return ConvertBack(val, culture);
		}
    
    
	}

	public abstract class ConverterBase
	{
        public object[] ThrowNotImplementedException() => 
			throw new NotImplementedException($"Backward conversion is not supported in {this.GetType()}");
    }
}
