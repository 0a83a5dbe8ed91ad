/*
 * Read-only view of an HTTP response; HttpRequestFactory reads its status code, description and
 * URI.
 */
namespace System.Net
{
    public interface IHttpResponse : IDisposable
    {
        int StatusCode { get; }
        string StatusDescription { get; }

        Uri ResponseUri { get; }
        string ContentEncoding { get; }

        string ContentType { get; }
    
        Version ProtocolVersion { get; }

        WebHeaderCollection Headers { get; }

        System.IO.Stream GetResponseStream();
    }
}
