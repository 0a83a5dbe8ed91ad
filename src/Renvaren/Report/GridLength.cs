/*
 * Converts grid sizes between text and a value plus unit. The string constructor reads null, empty
 * or "Auto" in any letter case as Auto with value 0, a lone "*" as Star 1, and a number with a
 * trailing "*" as Star. Any other text is read as a Pixel number. ToString writes text that this
 * constructor reads back.
 */
using System;
using System.Globalization;
using System.Xml.Serialization;

namespace Renvaren.Report
{
	public struct GridLength {
		
		public double Value;
		public GridUnitType GridUnitType;

		public GridLength(string text) {
			Value = 0;
			this.GridUnitType = GridUnitType.Auto;

			// Unparseable text such as "abc" makes double.Parse throw a FormatException. For
			// example, "2.5*" becomes Star 2.5 and "40" becomes Pixel 40.
			if (!string.IsNullOrEmpty(text) && string.Compare(text, "Auto", StringComparison.OrdinalIgnoreCase) != 0) {
				if (text == "*") {
					Value = 1.0;
					this.GridUnitType = GridUnitType.Star;
				}
				else {
					this.GridUnitType = GridUnitType.Pixel;
					// parse Value*
					if (text[text.Length - 1] == '*') {
						this.GridUnitType = GridUnitType.Star;
						// remove *
						text = text.Substring(0, text.Length - 1);
					}
					// parse Value
					if (!string.IsNullOrEmpty(text))
						Value = double.Parse(text, CultureInfo.InvariantCulture);
				}
			}
		}
		/// <summary>
		/// Writes text that the string constructor reads back, e.g. Star 2 becomes "2*". Star 1
		/// becomes plain "*".
		/// </summary>
		public override string ToString() {
			if (this.GridUnitType == GridUnitType.Auto)
				return "Auto";
			// Invariant culture keeps the decimal point the same as what the constructor parses.
			string s = Value.ToString(CultureInfo.InvariantCulture);
			if (this.GridUnitType == GridUnitType.Star)
				s = (Value == 1 ? string.Empty : s) + "*";
			return s;
		}

		public GridLength(double pixels)
			: this(pixels, GridUnitType.Pixel) {
		}

		public GridLength(double value, GridUnitType unit) {
			this.Value = value;
			this.GridUnitType = unit;
		}
	}
}
