/*
 * Base for issued tokens. It holds a lifetime, an absolute UTC expiry, a type, the raw token XML,
 * a base64 proof secret and a key identifier, and subclasses render it as a header through
 * CreateXmlToken. CreateTokenFrom rebuilds a token from string values in a dictionary, parsing
 * dates and spans with the invariant culture.
 */
using Renvaren.Data;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace MobileCrm.Data.WebService
{
	public abstract class SecurityToken
	{
		public TimeSpan Lifetime;

		public DateTime Expires;

		public string TokenType;

		public string Token;

		public string BinarySecret;

		public string KeyIdentifier;

		/// <summary>
		/// A token never given an expiry has DateTime.MinValue and so is never valid.
		/// </summary>
		public bool IsValid => DateTime.UtcNow < Expires;

		/// <summary>
		/// The timestamp is valid for 10 minutes: created 12:00:00.000Z expires 12:10:00.000Z. Its
		/// Id "_0" is the reference the federation signature digests.
		/// </summary>
		public static string CreateXmlTimestamp()
		{
			DateTime utcNow = DateTime.UtcNow;
			DateTime expires = utcNow.AddMinutes(10.0);
			return string.Format(CultureInfo.InvariantCulture, "<wsu:Timestamp xmlns:wsu=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd\" wsu:Id=\"_0\"><wsu:Created>{0:yyyy-MM-ddTHH:mm:ss.fffZ}</wsu:Created><wsu:Expires>{1:yyyy-MM-ddTHH:mm:ss.fffZ}</wsu:Expires></wsu:Timestamp>", utcNow, expires);
		}

		public abstract string CreateXmlToken();

		/// <summary>
		/// Every present value must be a string, or the cast throws. Absent keys leave defaults, so
		/// a missing Expires makes IsValid false.
		/// </summary>
		public static T CreateTokenFrom<T>(Dictionary<string, object> source) where T : SecurityToken, new()
		{
			T result = new T();
			if (source.TryGetValue("Lifetime", out object value))
			{
				result.Lifetime = TimeSpan.Parse((string)value, CultureInfo.InvariantCulture);
			}
			if (source.TryGetValue("Expires", out value))
			{
				result.Expires = DateTime.Parse((string)value, CultureInfo.InvariantCulture);
			}
			if (source.TryGetValue("KeyIdentifier", out value))
			{
				result.KeyIdentifier = (string)value;
			}
			if (source.TryGetValue("BinarySecret", out value))
			{
				result.BinarySecret = (string)value;
			}
			if (source.TryGetValue("TokenType", out value))
			{
				result.TokenType = (string)value;
			}
			if (source.TryGetValue("Token", out value))
			{
				result.Token = (string)value;
			}
			return result;
		}
	}
}
