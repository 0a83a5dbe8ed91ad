/*
 * Collects HTTP request settings in plain properties and turns them into a framework
 * HttpWebRequest only when GetResponse runs, which copies each setting across, writes any body and
 * sends the request. Instances come from the two Create methods, which HttpRequestFactory uses as
 * its default factories. The constructor's keep-alive default and the user agent fallback in
 * SetupHeaders come from that factory's static settings. Headers and client certificates are
 * created lazily, so GetResponse copies them only after a caller has touched them. An optional
 * certificate pin installs a callback that accepts a server certificate by comparing its hash byte
 * by byte.
 */
using System.Security.Cryptography.X509Certificates;

namespace Renvaren.Data
{
    public class DotNetHttpWebRequest : System.Net.HttpWebRequestSync, System.Net.IClientCertificateStorage
    {
        System.Net.WebHeaderCollection m_headers;
        X509CertificateCollection _ClientCertificates;

        /// <summary>
        /// Defaults are a 60-second timeout, redirects followed and GET; the constructor is
        /// private, so instances come only through Create.
        /// </summary>
        private DotNetHttpWebRequest()
        {
            this.Timeout = 60000;
            this.AllowAutoRedirect = true;
            this.KeepAlive = System.Net.HttpRequestFactory.DefaultKeepAlive;
            this.Method = "GET";
        }

        public static DotNetHttpWebRequest Create(string url)
        {
            // A malformed url makes the Uri constructor throw here, before any request exists.
            return new DotNetHttpWebRequest() { RequestUri = new System.Uri(url) };
        }

        public static DotNetHttpWebRequest Create(System.Uri uri)
        {
            return new DotNetHttpWebRequest() { RequestUri = uri };
        }

        public string Method { get; set; }

        public System.Net.DecompressionMethods AutomaticDecompression { get; set; }

        public System.Net.ICredentials Credentials { get; set; }

        public bool PreAuthenticate { get; set; }

        public bool AllowAutoRedirect { get; set; }

        public int Timeout { get; set; }

        public System.Uri RequestUri { get; internal set; }

        public string ContentType { get; set; }

        public string UserAgent { get; set; }

        /// <summary>
        /// Created on first read, so SetupHeaders can tell whether any header was ever set by
        /// checking the field for null.
        /// </summary>
        public System.Net.WebHeaderCollection Headers
        {
            get
            {
                if (m_headers == null)
                    m_headers = new System.Net.WebHeaderCollection();
                return m_headers;
            }
            set
            {
                m_headers = value;
            }
        }

        /// <summary>
        /// Assigns the stored header collection first, then UserAgent, ContentType and Accept,
        /// using the factory-wide user agent when none is set here.
        /// </summary>
        private void SetupHeaders(System.Net.HttpWebRequest request)
        {
            if (m_headers != null)
                request.Headers = m_headers;

            request.UserAgent = this.UserAgent ?? System.Net.HttpRequestFactory.DefaultUserAgent;
            request.ContentType = this.ContentType;
            request.Accept = this.Accept;

        }

        public System.Security.Cryptography.X509Certificates.X509CertificateCollection ClientCertificates
        {
            get
            {
                if (this._ClientCertificates == null)
                    this._ClientCertificates = new X509CertificateCollection();
                return this._ClientCertificates;
            }
            set
            {
                this._ClientCertificates = value;
            }
        }

        public System.Net.CookieContainer CookieContainer { get; set; }

        public void SetBody(byte[] body)
        {
            this.Body = body;
        }

        public bool UnsafeAuthenticatedConnectionSharing { get; set; }

        public bool UseDefaultCredentials { get; set; }

        public string ConnectionGroupName { get; set; }

        public string Accept { get; set; }

        public bool KeepAlive { get; set; }

        /// <summary>
        /// Goes through the Headers getter, so this creates the collection if needed; a later call
        /// replaces the Cookie value rather than appending to it.
        /// </summary>
        public void SetCookies(string cookies)
        {
            ((System.Collections.Specialized.NameValueCollection)this.Headers)["Cookie"] = cookies;
        }

        void System.Net.HttpWebRequestSync.Abort()
        {
        }

        System.Net.IWebProxy System.Net.HttpWebRequestSync.Proxy { get; set; }

        public byte[] Body { get; set; }

        public string PinnedCertificates { get; set; }

        /// <summary>
        /// The pin must be uppercase hex pairs separated by single spaces and longer than 40
        /// characters; pair i, at offset i*3, is compared with byte i of the certificate hash. For
        /// "3F A0 ..." the first hash byte must be 0x3F and the second 0xA0. A malformed start, a
        /// lowercase digit or any mismatch rejects the certificate; text after the last hash byte
        /// is not checked.
        /// </summary>
        bool ValidateHttpsCertificate(
            object sender,
            X509Certificate certificate,
            X509Chain chain,
            System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            string patt = PinnedCertificates;
            if (patt != null)
            {
                bool res = false;
                if (patt.Length > 40 && ParseHex2(patt, 0) >= 0 && patt[2] == ' ' && ParseHex2(patt, 3) >= 0 && patt[5] == ' ')
                {
                    res = true;
                    byte[] cert = certificate.GetCertHash();
                    for (int i = 0; i < cert.Length; i++)
                    {
                        int chr = ParseHex2(patt, i * 3);
                        if (chr < 0 || chr != cert[i])
                        {
                            res = false;
                            break;
                        }
                    }
                }
                return res;

            }
            return true;
        }

        /// <summary>
        /// Returns the value of one uppercase hex digit, or -1 for any other character or for a
        /// position past the end, so a too-short pin fails instead of throwing.
        /// </summary>
        static int ParseHex1(string s, int pos)
        {
            if (pos < s.Length)
            {
                char c = s[pos];
                if (c >= '0' && c <= '9')
                    return c - '0';
                else if (c >= 'A' && c <= 'F')
                    return 10 + c - 'A';
            }
            return -1;
        }

        /// <summary>
        /// Combines two digits, high nibble first: "3F" gives 3&lt;&lt;4 | 15 = 63; returns -1 if
        /// either digit is invalid.
        /// </summary>
        static int ParseHex2(string s, int pos)
        {
            int b1 = ParseHex1(s, pos);
            int b2 = ParseHex1(s, pos + 1);
            if (b1 >= 0 && b2 >= 0)
                return (b1 << 4) | b2;
            return -1;
        }

        /// <summary>
        /// Builds a new framework request on every call, so settings changed between calls take
        /// effect on the next send.
        /// </summary>
        public System.Net.WebResponse GetResponse()
        {
            var request = System.Net.WebRequest.CreateHttp(RequestUri);
            request.AllowAutoRedirect = AllowAutoRedirect;
            request.AllowWriteStreamBuffering = true;

            request.AutomaticDecompression = AutomaticDecompression;
            // Certificates are added to the framework request's own collection rather than
            // replacing it.
            if (_ClientCertificates != null)
                request.ClientCertificates.AddRange(_ClientCertificates);
            request.ConnectionGroupName = ConnectionGroupName;
            SetupHeaders(request);
            request.Method = Method;
            request.PreAuthenticate = PreAuthenticate;
            request.Timeout = Timeout;
            request.UnsafeAuthenticatedConnectionSharing = UnsafeAuthenticatedConnectionSharing;
            request.KeepAlive = KeepAlive;
            request.CookieContainer = CookieContainer;
            // Proxy is an explicit interface member, hence the cast; when it is null the framework
            // request keeps its default proxy.
            var proxy = ((System.Net.HttpWebRequestSync)this).Proxy;
            if (proxy != null)
                request.Proxy = proxy;
            // The validation callback is installed only for a non-empty pin.
            if (!string.IsNullOrEmpty(PinnedCertificates))
                request.ServerCertificateValidationCallback = ValidateHttpsCertificate;
            request.Credentials = Credentials;
            if (UseDefaultCredentials)
                request.UseDefaultCredentials = UseDefaultCredentials;
            // The body goes into the request stream before GetResponse, because the framework
            // request must have its content before it is sent.
            if (Body != null)
                request.GetRequestStream().Write(Body, 0, Body.Length);
            try
            {
                return request.GetResponse();
            }
            catch (System.Net.WebException ex)
            {
                // A 301 or 302 that surfaces as a protocol error is returned as a normal response;
                // other HTTP error statuses become HttpException, and non-HTTP failures are
                // rethrown unchanged.
                if (ex.Status == System.Net.WebExceptionStatus.ProtocolError)
                {
                    var r = ex.Response as System.Net.HttpWebResponse;
                    if (r != null && r.StatusCode >= System.Net.HttpStatusCode.Moved && r.StatusCode <= System.Net.HttpStatusCode.Redirect)
                        return r;
                    throw new System.Net.HttpException(ex);
                }
                else
                    throw;
            }
        }
    }
}
