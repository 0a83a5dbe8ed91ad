/*
 * Culture-fixed wrappers over TryParse, and a formatter for byte counts.
 */
using System;
using System.Globalization;

namespace System {
	public static class NumberParser {
		/// <summary>
		/// Uses the current culture, unlike the hex and double parsers.
		/// </summary>
		public static bool IntTryParse(string s, out int v) {
			return Int32.TryParse(s, out v);
		}

		public static bool HexTryParse(string s, out int v) {
			return Int32.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out v);
		}

		public static bool DoubleTryParse(string s, out double v) {
			return Double.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out v);
		}

		/// <summary>
		/// Divides by 1024 until the value drops below 1024. Example: 1536 gives order 1 and value
		/// 1, so the result is "1 KB".
		/// </summary>
		public static string PrintPrettySize(int bytes) {
			int order = 0;
			while (bytes >= 1024 && order < 4) {
				order++;
				bytes /= 1024;
			}
			return String.Format("{0:N0} ", bytes) + " KMG"[order] + "B";
		}
	}
}
