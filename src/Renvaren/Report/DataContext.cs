using System;
using System.Globalization;

namespace Renvaren.Report
{
	/// <summary>
	/// Source of values for report bindings (one record, or the report's root values).
	/// </summary>
	public abstract class DataContext
	{
		/// <summary>
		/// Value of a binding; asText asks for the display text, format is a composite format
		/// ("{0:N2}") applied to the value. rawValue gets the unformatted value.
		/// </summary>
		public abstract object GetValue(string binding, bool asText, string format, out object rawValue);

		public virtual CrmType GetValueType(string binding)
		{
			return CrmType.Virtual;
		}

		/// <summary>
		/// Splits a binding format "{0:N2}|empty text" into the composite format and the text shown
		/// for a missing value; formatting uses the current culture.
		/// </summary>
		protected static IFormatProvider ParseFormat(ref string format, out string emptyString)
		{
			emptyString = string.Empty;
			int sep = format.LastIndexOf('|');
			if (sep >= 0)
			{
				emptyString = format.Substring(sep + 1);
				format = format.Substring(0, sep);
			}
			return CultureInfo.CurrentCulture;
		}
	}
}
