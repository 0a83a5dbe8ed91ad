/*
 * Lets JSON text be parsed straight from the string, passing each call through to JsonFactory, as
 * an array or, via a success flag, as a dictionary.
 */
using System.Collections.Generic;
using MobileCrm.Data;

namespace MobileCrm.UI
{
    /// <summary>
    /// JSON text parsing called on the text itself.
    /// </summary>
    internal static class JsonStringExtensions
    {
        public static object[] ParseAsArray(this string json)
        {
            return JsonFactory.ParseAsArray(json);
        }

        public static bool TryParseAsDictionary(this string json, out IDictionary<string, object> result)
        {
            bool ok = JsonFactory.TryParseAsDictionary(json, out Dictionary<string, object> dict);
            // Copied whether or not parsing succeeded, so callers should check the returned flag
            // first.
            result = dict;
            return ok;
        }
    }
}
