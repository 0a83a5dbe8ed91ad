/*
 * Reads typed values, including nested dictionaries, from string-keyed object dictionaries,
 * returning null for a null dictionary, missing key or mismatched type.
 */
using System.Collections.Generic;

namespace MobileCrm.Data.WebService.Salesforce
{
  internal static class JsonDictionaryExtensions
  {
    internal static Dictionary<string, object> GetChildDict(this IDictionary<string, object> dict, string key)
    {
      return dict.GetValue<Dictionary<string, object>>(key);
    }

    internal static T GetValue<T>(this IDictionary<string, object> dict, string key)
      where T : class
    {
      if (dict == null)
        return default(T);
      object value;
      dict.TryGetValue(key, out value);
      // A missing key leaves value null, and a mistyped value fails the cast, so both yield null.
      return value as T;
    }
  }
}
