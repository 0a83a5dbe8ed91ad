/*
 * Builds URL query-string text on a StringBuilder, one key=value pair per call, putting '&' before
 * each pair unless the pair is marked first. The string overload does the writing, and most other
 * overloads turn ints, nullable longs and bools into invariant-culture text and pass it there. The
 * Dimensions overload writes its pair directly.
 */
using System;
using System.Text;
using System.Globalization;

namespace MobileCrm.Data.Logging.Usage.Impl.GA.SDK {
	internal static class StringBuilderExtensions {
		#region Constants

		private const char EqualSign = '=';
		private const char DimensionSeparator = 'x';

		internal const char AndSign = '&';

		#endregion Constants

		#region Public methods

		public static void Add(this StringBuilder sb, string key, string value, bool escapeValue = true, bool isFirst = false) {
			// A null or empty value writes nothing, not even the separator, so optional fields
			// drop out of the output.
			if (sb == null || string.IsNullOrEmpty(value)) {
				return;
			}

			if (!isFirst) {
				sb.Append(AndSign);
			}

			// By default the value is percent-encoded with Uri.EscapeDataString. The key is never
			// escaped.
			sb.Append(key).Append(EqualSign).Append(escapeValue ? Uri.EscapeDataString(value) : value);
		}

		public static void Add(this StringBuilder sb, int key, string value) {
			// The value is written unescaped here, so key 3 with value "a b" appends "&3=a b".
			sb.Add(key.ToString(CultureInfo.InvariantCulture), value, false);
		}

		public static void Add(this StringBuilder sb, string key, long? value) {
			if (value.HasValue) {
				// A null value writes nothing. Otherwise the number is written as invariant text,
				// so -5 becomes "-5".
				sb.Add(key, value.Value.ToString(CultureInfo.InvariantCulture));
			}
		}

		public static void Add(this StringBuilder sb, int key, int value) {
			sb.Add(key.ToString(CultureInfo.InvariantCulture), value.ToString(CultureInfo.InvariantCulture), false);
		}

		public static void Add(this StringBuilder sb, string key, bool value) {
			// false adds nothing; true appends key=1 unescaped.
			if (value) {
				sb.Add(key, Tracker.ValueBoolTrue, false);
			}
		}

		public static void Add(this StringBuilder sb, string key, Dimensions value, bool isFirst = false) {
			if (!isFirst) {
				sb.Append(AndSign);
			}

			// Neither part is escaped or checked for empty, so width 800 and height 600 under key
			// sr append "&sr=800x600".
			sb.Append(key)
				.Append(EqualSign)
				.Append(value.Width)
				.Append(DimensionSeparator)
				.Append(value.Height);
		}

		#endregion Public methods
	}
}
