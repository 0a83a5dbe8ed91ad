/*
 * Creates HttpWebRequestSync instances and reads status details from responses. Create delegates
 * to two replaceable static factories, which default to DotNetHttpWebRequest, and those requests
 * read the static defaults kept here. The response helpers accept either a framework
 * HttpWebResponse or an IHttpResponse.
 */
using System;

namespace System.Net
{
    public static class HttpRequestFactory
    {
        static Func<string, HttpWebRequestSync> _urlBasedFactory = Renvaren.Data.DotNetHttpWebRequest.Create;
        static Func<Uri, HttpWebRequestSync> _uriBasedFactory = Renvaren.Data.DotNetHttpWebRequest.Create;

        /// <summary>
        /// Null unless assigned; DotNetHttpWebRequest uses it when it has no user agent of its own.
        /// </summary>
        public static string DefaultUserAgent { get; set; }
        public static bool DefaultKeepAlive { get; set; } = true;

        /// <summary>
        /// Both factories are required and are replaced together, so the string and Uri paths never
        /// mix a new factory with the old one.
        /// </summary>
        public static void SetWebRequestFactory(Func<string, HttpWebRequestSync> urlBasedFactory, Func<Uri, HttpWebRequestSync> uriBasedFactory)
        {
            if (urlBasedFactory == null)
                throw new ArgumentNullException(nameof(urlBasedFactory));
            if (uriBasedFactory == null)
                throw new ArgumentNullException(nameof(uriBasedFactory));
            _urlBasedFactory = urlBasedFactory;
            _uriBasedFactory = uriBasedFactory;
        }

        public static HttpWebRequestSync Create(string url)
        {
            return _urlBasedFactory(url);
        }

        public static HttpWebRequestSync Create(Uri uri)
        {
            return _uriBasedFactory(uri);
        }

        /// <summary>
        /// Returns -1 for a response of neither type, including null.
        /// </summary>
        public static int GetResponseCode(WebResponse resp)
        {
            if (resp is HttpWebResponse r)
            {
                return (int)r.StatusCode;

            }
            else if (resp is IHttpResponse r1)
            {
                return r1.StatusCode;
            }
            return -1;
        }

        /// <summary>
        /// The outputs are reset first, so a response of neither type gives false with statusCode
        /// -1 and null uri and description. Any exception while reading the properties is swallowed
        /// and gives false, and outputs assigned before the failure keep their values.
        /// </summary>
        public static bool ParseResponse(WebResponse resp, out int statusCode, out Uri uri, out string description)
        {
            statusCode = -1;
            uri = null;
            description = null;
            try
            {
                if (resp is HttpWebResponse r)
                {
                    statusCode = (int)r.StatusCode;
                    description = r.StatusDescription;
                    uri = r.ResponseUri;
                    return true;
                }
                else if (resp is IHttpResponse r1)
                {
                    statusCode = r1.StatusCode;
                    description = r1.StatusDescription;
                    uri = r1.ResponseUri;
                    return true;
                }
            }
            catch
            {
            }
            return false;
        }
    }
}
