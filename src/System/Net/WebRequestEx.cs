/*
 * Adds a blocking GetResponse and string- and enum-keyed header helpers to WebRequest and
 * WebHeaderCollection. Set replaces a header's value. Add appends to an existing value with a
 * comma. Removing by enum key first turns the enum member's name into a hyphenated header name.
 */
using System.Collections.Specialized;
using System.Text;
using System.Threading.Tasks;

namespace System.Net;

public static class WebRequestEx
{
    public static WebResponse? GetResponse(this WebRequest req)
    {
        Task<WebResponse> task = req.GetResponseAsync();
        // Blocks the calling thread until the response arrives, and a failed request surfaces from
        // Wait as an AggregateException.
        task.Wait();
        return task.Result;
    }
}

public static class WebHeaderCollectionEx
{
    public static string? Get(this WebHeaderCollection headers, string key)
    {
        return headers[key];
    }

    public static void Set(this WebHeaderCollection headers, string key, string value)
    {
        ((NameValueCollection)headers)[key] = value;
    }

    /// <summary>
    /// An existing "gzip" plus "br" becomes "gzip,br". A missing or empty current value is simply
    /// replaced.
    /// </summary>
    public static void Add(this WebHeaderCollection headers, string key, string value)
    {
        string? currentValue = headers[key];
        if (string.IsNullOrEmpty(currentValue)) ((NameValueCollection)headers)[key] = value;
        else ((NameValueCollection)headers)[key] = currentValue + "," + value;
    }

    public static string? Get(this WebHeaderCollection headers, HttpRequestHeader key)
    {
        return headers[key];
    }

    public static void Set(this WebHeaderCollection headers, HttpRequestHeader key, string value)
    {
        headers[key] = value;
    }

    public static void Add(this WebHeaderCollection headers, HttpRequestHeader key, string value)
    {
        string? currentValue = headers[key];
        if (string.IsNullOrEmpty(currentValue)) headers[key] = value;
        else headers[key] = currentValue + "," + value;
    }

    public static void Remove(this WebHeaderCollection headers, HttpRequestHeader key)
    {
        // Removes by the header name derived from the enum member's name.
        headers.Remove(GetHeaderName(key));
    }

    /// <summary>
    /// Puts a hyphen before each capital letter after the first, so ContentType becomes
    /// "Content-Type" and IfModifiedSince becomes "If-Modified-Since". The extra capacity of 4 only
    /// sizes the builder and does not limit the output.
    /// </summary>
    private static string GetHeaderName(HttpRequestHeader key)
    {
        string name = key.ToString();
        var sb = new StringBuilder(name.Length + 4);
        for (int i = 0; i < name.Length; i++)
        {
            if (i > 0 && char.IsUpper(name[i])) sb.Append('-');
            sb.Append(name[i]);
        }
        return sb.ToString();
    }
}
