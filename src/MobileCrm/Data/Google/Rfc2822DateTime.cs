using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace MobileCrm.Data.Google
{
	/// <summary>
	/// Parses the date of a mail header (RFC 2822, e.g. "Tue, 1 Jul 2003 10:52:37 +0200 (CEST)") to UTC.
	/// </summary>
	public static class Rfc2822DateTime
	{
		static readonly Regex DatePattern = new Regex(@"(\d{1,2})\s+([A-Za-z]{3})[a-z]*\s+(\d{2,4})\s+(\d{1,2}):(\d{2})(?::(\d{2}))?\s*([+-]\d{4}|[A-Za-z]+)?", RegexOptions.Compiled);
		const string Months = "JanFebMarAprMayJunJulAugSepOctNovDec";

		/// <summary>
		/// The date in UTC, or null when the text is no such date.
		/// </summary>
		public static DateTime? StringToDate(string text)
		{
			var m = DatePattern.Match(text);
			if (!m.Success)
				return null;
			int month = Months.IndexOf(CultureInfo.InvariantCulture.TextInfo.ToTitleCase(m.Groups[2].Value.ToLowerInvariant()), StringComparison.Ordinal);
			if (month < 0 || month % 3 != 0)
				return null;
			int year = int.Parse(m.Groups[3].Value);
			// Two-digit years (obsolete syntax): below 50 is 20xx, else 19xx.
			if (year < 100)
				year += year < 50 ? 2000 : 1900;
			var date = new DateTime(year, month / 3 + 1, int.Parse(m.Groups[1].Value), int.Parse(m.Groups[4].Value), int.Parse(m.Groups[5].Value),
				m.Groups[6].Success ? int.Parse(m.Groups[6].Value) : 0, DateTimeKind.Utc);
			return date.AddMinutes(-GetOffsetMinutes(m.Groups[7].Value));
		}

		static int GetOffsetMinutes(string zone)
		{
			if (zone.Length == 5 && (zone[0] == '+' || zone[0] == '-'))
			{
				int minutes = int.Parse(zone.Substring(1, 2)) * 60 + int.Parse(zone.Substring(3, 2));
				return zone[0] == '-' ? -minutes : minutes;
			}
			switch (zone.ToUpperInvariant())
			{
				case "EDT": return -4 * 60;
				case "EST": case "CDT": return -5 * 60;
				case "CST": case "MDT": return -6 * 60;
				case "MST": case "PDT": return -7 * 60;
				case "PST": return -8 * 60;
				default: return 0; // UT, GMT, Z and unknown zones
			}
		}
	}
}
