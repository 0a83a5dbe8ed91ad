using System;
using System.Globalization;
using Microsoft.UI.Xaml.Data;

namespace Renvaren.UI.WindowsRT
{
	/// <summary>Formats a list cell's value with the cell's format string ("{0:N2}" or "N2").</summary>
	public class CellFormatConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, string language)
		{
			string format = parameter as string;
			// A null value gives an empty string, and a missing format gives plain ToString.
			if (value == null || string.IsNullOrEmpty(format))
				return value?.ToString() ?? string.Empty;
			// Text containing "{0" is treated as a composite format and anything else as a format
			// string. "{0:N2}" and "N2" both turn 3.5 into "3.50".
			if (format.Contains("{0"))
				return string.Format(CultureInfo.CurrentCulture, format, value);
			return value is IFormattable f ? f.ToString(format, CultureInfo.CurrentCulture) : value.ToString();
		}

		public object ConvertBack(object value, Type targetType, object parameter, string language)
		{
			throw new NotSupportedException();
		}
	}
}
