/*
 * Declares a blocking HTTP request as an interface. Each property except PinnedCertificates has
 * the name and type of an HttpWebRequest property. The body goes in as one byte array through
 * SetBody rather than through a request stream. Abort and GetResponse end the request.
 */
namespace System.Net
{
    /// <summary>
    /// A synchronous HTTP request: settings are collected first and sent by GetResponse.
    /// HttpRequestFactory creates the implementation (DotNetHttpWebRequest by default).
    /// </summary>
    public interface HttpWebRequestSync
    {
        string Method { get; set; }
        DecompressionMethods AutomaticDecompression { get; set; }
        ICredentials Credentials { get; set; }
        bool PreAuthenticate { get; set; }
        bool AllowAutoRedirect { get; set; }
        int Timeout { get; set; }
        /// <summary>
        /// RequestUri has no setter here, so the address is fixed before a caller gets the request.
        /// </summary>
        Uri RequestUri { get; }
        string ContentType { get; set; }
        string UserAgent { get; set; }
        WebHeaderCollection Headers { get; set; }
        CookieContainer CookieContainer { get; set; }
        bool UnsafeAuthenticatedConnectionSharing { get; set; }
        bool UseDefaultCredentials { get; set; }
        string ConnectionGroupName { get; set; }
        string Accept { get; set; }
        bool KeepAlive { get; set; }
        IWebProxy Proxy { get; set; }
        string PinnedCertificates { get; set; }
        void SetBody(byte[] body);
        void SetCookies(string cookies);
        void Abort();
        WebResponse GetResponse();
    }
}
