using System.Globalization;

public static class StringEx {
	/// <summary>
	/// Lower-cases with the invariant culture, so the result does not depend on the device locale.
	/// </summary>
	public static string ToLowerInvariant(this string s) {
		return s.ToLower(CultureInfo.InvariantCulture);
	}
}
