/*
 * Adds stream and buffer ways to set a request body, all ending in SetBody(byte[]).
 * GetRequestStream returns an in-memory stream whose contents become the body only when it is
 * disposed.
 */
using System.IO;

namespace System.Net
{
    public static class HttpWebRequestExtension
    {
        public static Stream GetRequestStream(this HttpWebRequestSync request)
        {
            return new RequestStream(request);
        }

        public static void SetBody(this HttpWebRequestSync request, MemoryStream ms)
        {
            // GetBuffer returns the whole backing array, which can be longer than the data; with
            // capacity 256 and 10 bytes written, ToArray copies just those 10.
            byte[] b = ms.GetBuffer();
            if (b == null || b.Length != ms.Length)
                b = ms.ToArray();
            request.SetBody(b);
        }

        public static void SetRequestData(this HttpWebRequestSync request, byte[] data)
        {
            request.SetBody(data);
        }

        class RequestStream : MemoryStream
        {
            HttpWebRequestSync _request;

            public RequestStream(HttpWebRequestSync request)
            {
                _request = request;
            }

            /// <summary>
            /// Clearing the request makes a second Dispose skip setting the body again.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                if (disposing && _request != null)
                    HttpWebRequestExtension.SetBody(_request, this);

                _request = null;
                base.Dispose(disposing);
            }
        }

    }
}
