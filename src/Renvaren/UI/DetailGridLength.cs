using System;
using System.Globalization;

namespace Renvaren.UI
{
	/// <summary>
	/// Represents the length of a column or row of a detail item grid.
	/// </summary>
	public struct DetailGridLength
	{
		/// <summary>
		/// Length value; pixels or star weight depending on <see cref="GridUnitType"/>.
		/// </summary>
		public int Value;

		/// <summary>
		/// Unit of the <see cref="Value"/>.
		/// </summary>
		public DetailGridUnitType GridUnitType;

		/// <summary>
		/// Parses the length from text like "Auto", "*", "2*" or "100".
		/// </summary>
		public DetailGridLength(string text)
		{
			Value = 0;
			GridUnitType = DetailGridUnitType.Auto;
			// Null, empty, or "Auto" in any case give Auto with Value 0.
			if (!string.IsNullOrEmpty(text) && string.Compare(text, "Auto", StringComparison.OrdinalIgnoreCase) != 0)
			{
				if (text == "*")
				{
					Value = 1;
					GridUnitType = DetailGridUnitType.Star;
					return;
				}
				GridUnitType = DetailGridUnitType.Pixel;
				// A trailing '*' marks star units; "2*" gives Star with value 2. A bare "*" is
				// handled above as 1.
				if (text[text.Length - 1] == '*')
				{
					GridUnitType = DetailGridUnitType.Star;
					text = text.Substring(0, text.Length - 1);
				}
				if (!string.IsNullOrEmpty(text))
				{
					// Non-numeric text makes int.Parse throw FormatException. Surrounding
					// whitespace is accepted by int.Parse's default style.
					Value = int.Parse(text, CultureInfo.InvariantCulture);
				}
			}
		}

		/// <summary>
		/// Constructor for a length in pixels.
		/// </summary>
		public DetailGridLength(int pixels) : this(pixels, DetailGridUnitType.Pixel)
		{
		}

		/// <summary>
		/// Constructor
		/// </summary>
		public DetailGridLength(int value, DetailGridUnitType unit)
		{
			Value = value;
			GridUnitType = unit;
		}

		/// <summary>
		/// Returns the text form of the length.
		/// </summary>
		public override string ToString()
		{
			if (GridUnitType == DetailGridUnitType.Auto)
			{
				return "Auto";
			}
			string text = Value.ToString(CultureInfo.InvariantCulture);
			if (GridUnitType == DetailGridUnitType.Star)
			{
				// Star with value 0 prints "*", but "*" parses back as value 1, so a 0-star length
				// does not round-trip.
				text = (Value == 0 ? string.Empty : text) + "*";
			}
			return text;
		}
	}
}
