/*
 * Supplies IValueConverter implementations for WinUI bindings. Two formatters turn a value into
 * text using either a string parameter or an IFormattingProvider's FormatString and NullText.
 * Another converter collapses elements bound to empty text. HighlightTextConverter builds a
 * TextBlock that highlights a search term, and LambdaConverter forwards to caller-supplied
 * delegates. ConvertBack returns null or throws, except in LambdaConverter when a second delegate
 * is given.
 */
using System;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;

namespace Renvaren.UI.WindowsRT
{
    public class TextFormattingConverter : IValueConverter
    {
        public TextFormattingConverter()
        { }

        public object Convert(object value, Type targetType, object parameter, string language)
        {
            // A string parameter takes priority. Any other parameter is cast to
            // IFormattingProvider, and the cast throws if it is not one.
            string format = parameter as string;
            if (format != null)
            {
                // A bare specifier is wrapped as a composite format, so "N2" becomes "{0:N2}".
                if (format.Length > 0 && format.IndexOf('{') < 0)
                    format = "{0:" + format + "}";
                // Numeric strings are parsed first so numeric specifiers apply to them. For
                // example, "3.5" with "N2" formats the double 3.5 rather than the string. Parsing
                // and formatting both use the current culture.
                if ((value is string) && Double.TryParse((string)value, out double d))
                    return string.Format(format, d);
                return string.Format(format, value);
            }

            IFormattingProvider formattingProvider = (IFormattingProvider)parameter;
            if (value == null)
            {
                // A null value shows the provider's NullText, or an empty string when none is set.
                return formattingProvider.NullText ?? string.Empty;
			}

			string formatString = formattingProvider.FormatString;
			if (!string.IsNullOrEmpty(formatString))
			{
				if (formatString.Length > 0 && formatString.IndexOf('{') < 0)
					formatString = "{0:" + formatString + "}";

				  return string.Format(formatString, value);
			}

			// Without a format string, the value is returned unchanged for the binding to display.
			return value;
		}

		public object ConvertBack(object value, Type targetType, object parameter, string language)
		{
			return null;
		}
	}

	public class ViewFormattingConverter : IValueConverter
	{
		public ViewFormattingConverter()
		{ }

		public object Convert(object value, Type targetType, object parameter, string language)
		{
            // Unlike TextFormattingConverter, the parameter is used as given. It must already be a
            // composite format such as "{0:d}", and numeric strings are not parsed.
            string format = parameter as string;
            if (format != null)
            {
                return string.Format(format, value);
            }


            IFormattingProvider formattingProvider = (IFormattingProvider)parameter;
			if (value == null)
			{
				return formattingProvider.NullText ?? string.Empty;
			}

			string formatString = formattingProvider.FormatString;
			if (!string.IsNullOrEmpty(formatString))
			{

				  return string.Format(formatString, value);
			}

			return value;
		}

		public object ConvertBack(object value, Type targetType, object parameter, string language)
		{
			return null;
		}
	}

	public class TextVisibilityConverter : IValueConverter
	{
		public TextVisibilityConverter()
		{ }

		public object Convert(object value, Type targetType, object parameter, string language)
		{
			// Any non-string value, a number included, counts as empty and collapses the element.
			return string.IsNullOrEmpty(value as string) ? Visibility.Collapsed : Visibility.Visible;
		}

		public object ConvertBack(object value, Type targetType, object parameter, string language)
		{
			return null;
		}
	}

	public class HighlightTextConverter : IValueConverter
	{
		public HighlightTextConverter()
		{ }

		public object Convert(object value, Type targetType, object parameter, string language)
		{
			try
			{
				Brush highlightColor = (SolidColorBrush)Platform.AppStyle.AlertBackground;
				Brush highlightTextColor = (SolidColorBrush)Platform.AppStyle.AlertText;
				if (value == null)
					return null;
				// The parameter layout is search text | highlight colour | text colour, optionally
				// followed by trimming, wrapping and decoration names. Fewer than three parts
				// yields null.
				var param = parameter as string;
				if (string.IsNullOrEmpty(param) || !param.Contains('|'))
					return null;
				string[] pparam = param.Split('|');
				if (pparam.Length < 3)
					return null;
				string text = value.ToString();
				string boldText = pparam[0];
				string color = pparam[1];
				string textColor = pparam[2];
				string textTimming = (pparam.Length > 3 ? pparam[3] : "None");
				string textWrapping = (pparam.Length > 4 ? pparam[4] : "NoWrap");
				string textDecoration = (pparam.Length > 5 ? pparam[5] : "None");

				// An empty colour part keeps the app style alert colour. A non-empty part must be
				// a decimal integer that int.Parse accepts.
				if (!string.IsNullOrEmpty(color))
					highlightColor = Platform.GetColorBrush(int.Parse(color));
				if (!string.IsNullOrEmpty(textColor))
					highlightTextColor = Platform.GetColorBrush(int.Parse(textColor));
				
				// Enum.Parse needs exact member names such as "CharacterEllipsis" or "Wrap". An
				// unknown name, like a bad colour, is caught below, logged and turned into null.
				TextBlock ret = new TextBlock()
				{
					Text = text, 
					TextTrimming = (TextTrimming)Enum.Parse(typeof(TextTrimming), textTimming),
					TextWrapping = (TextWrapping)Enum.Parse(typeof(TextWrapping), textWrapping),
					TextDecorations = (Windows.UI.Text.TextDecorations)Enum.Parse(typeof(Windows.UI.Text.TextDecorations), textDecoration),
				};

                if (string.IsNullOrEmpty(boldText))
                {
                    ret.Text = text;
                    return ret;
                }

				if (!string.IsNullOrEmpty(boldText))
				{
					int i;
					// Only the first case-insensitive match is highlighted. For example, "Hello
					// World" with "world" gives a range starting at 6 with length 5. When there is
					// no match, the plain TextBlock is returned.
					if ((i = text.IndexOf(boldText, StringComparison.CurrentCultureIgnoreCase)) >= 0)
					{
						TextRange textRange = new TextRange() { StartIndex = i, Length = boldText.Length };
                        var thigh = new Microsoft.UI.Xaml.Documents.TextHighlighter()
                        {
                            Foreground = highlightTextColor,
                            Background = highlightColor,
                            Ranges = { textRange },
                        };

                        ret.TextHighlighters.Add(thigh);
					}
				}

				return ret;
			}
			catch (Exception ex)
			{
				Platform.ExceptionLogger?.Invoke(ex);
				return null;
			}
		}

		public object ConvertBack(object value, Type targetType, object parameter, string language)
		{
			// Highlighting produces a TextBlock, so there is no way back to the source value.
			throw new NotSupportedException();
		}
	}
	public class LambdaConverter : IValueConverter
	{
		/// <summary>
		/// Both delegates receive the same four arguments that the binding passes to Convert and
		/// ConvertBack.
		/// </summary>
		private Func<object, Type, object, string, object> m_convert;
		private Func<object, Type, object, string, object> m_convertBack;
		/// <summary>
		/// The one-delegate form leaves m_convertBack null, which makes ConvertBack throw
		/// NotSupportedException.
		/// </summary>
		public LambdaConverter (Func<object,Type,object,string,object> convert) : this (convert, null) { }
		public LambdaConverter (Func<object,Type,object,string,object> convert, Func<object,Type,object,string,object> convertBack ) 
		{
			m_convert = convert;
			m_convertBack = convertBack;
		}
		
		public object Convert(object value, Type targetType, object parameter, string culture) { return m_convert (value, targetType, parameter, culture); }
		public object ConvertBack(object value, Type targetType, object parameter, string culture) 
		{
			if (m_convertBack == null) throw new NotSupportedException ("LambdaConverter is one-way only");
			return m_convertBack (value, targetType, parameter, culture); 
		}
	}

}
