using System;
using System.Text;

namespace MobileCrm.Data.Google
{
	partial class Google
	{
		/// <summary>
		/// The URL-safe base64 of the Gmail API ("-" and "_" for "+" and "/", padding left off).
		/// </summary>
		internal static class SafeBase64
		{
			public static string ConverToUrlSafeBase64(string text)
			{
				return Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
			}

			public static string ConverUrlSafeBase64ToBase64(string text)
			{
				var s = text.Replace('-', '+').Replace('_', '/');
				return s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=');
			}

			public static string ConverFromUrlSafeBase64(string text)
			{
				return Encoding.UTF8.GetString(Convert.FromBase64String(ConverUrlSafeBase64ToBase64(text)));
			}
		}
	}
}
