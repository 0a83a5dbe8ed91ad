using System.Globalization;

public static class StringEx {
	/// <summary>
	/// Lower-cases with the invariant culture, so the result does not depend on the device locale.
	/// </summary>
	public static string ToLowerInvariant(this string s) {
		return s.ToLower(CultureInfo.InvariantCulture);
	}

	/// <summary>
	/// Whether the two names are equal, ignoring case (ordinal), as entity and attribute names compare.
	/// </summary>
	public static bool Compare(string a, string b) {
		return string.Equals(a, b, System.StringComparison.OrdinalIgnoreCase);
	}
}
