using System;
using System.Net;
using System.Security;
using System.Text;

namespace Renvaren.Data
{
    /// <summary>
    /// Encoding helpers for URLs and XML text. UrlEncode escapes spaces as %20, UrlFormEncode as '+',
    /// and UrlPathEncode leaves the URL's own separators (/ ? & =) as they are.
    /// </summary>
    public static class HttpUtility
    {
        public static string UrlEncode(string value)
        {
            return value == null ? null : Uri.EscapeDataString(value);
        }

        public static string UrlFormEncode(string value)
        {
            return WebUtility.UrlEncode(value);
        }

        public static string UrlPathEncode(string value)
        {
            return value == null ? null : Uri.EscapeUriString(value);
        }

        /// <summary>
        /// Escapes &lt; &gt; &amp; &quot; and &apos;; null stays null.
        /// </summary>
        public static string XmlEncode(string value)
        {
            return SecurityElement.Escape(value);
        }

        /// <summary>
        /// Drops the characters XML 1.0 cannot hold (controls other than tab, LF and CR, lone surrogates).
        /// </summary>
        public static string XmlNormalizeString(string value)
        {
            if (value == null)
                return null;
            var sb = new StringBuilder(value.Length);
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (char.IsHighSurrogate(c) && i + 1 < value.Length && char.IsLowSurrogate(value[i + 1]))
                {
                    sb.Append(c).Append(value[++i]);
                    continue;
                }
                if (c == '\t' || c == '\n' || c == '\r' || (c >= 0x20 && c <= 0xFFFD && !char.IsSurrogate(c)))
                    sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Puts path (with its query) on the scheme, host and port of baseUrl.
        /// </summary>
        public static string BuildUrl(string baseUrl, string path)
        {
            return new Uri(new Uri(baseUrl), path).ToString();
        }
    }
}
