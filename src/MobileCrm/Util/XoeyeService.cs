/*
 * Makes the HTTP calls to the login server, whose base address comes from the XOEyeLoginUrl setup
 * option. GetAccessToken posts a form-encoded authorization-code grant. It saves the returned
 * access and refresh tokens into app settings and returns the access token. GetAccountInfo sends
 * AccessToken as a bearer header and returns the fullName field of the reply, so callers set
 * AccessToken between the two calls. The response in both is read in full, parsed as a JSON
 * dictionary and disposed in a finally block.
 */
using System;
using System.Net;
using System.Text;
using System.IO;
using Renvaren.Data;
using MobileCrm.Data;
using MobileCrm.Data.WebService;

namespace MobileCrm.Util
{
    public class XoeyeService : WebServiceBase
    {
        /// <summary>
        /// Sent as the Bearer header by GetAccountInfo, so it must be set before that call.
        /// </summary>
        public string AccessToken {get; set;}

        public string GetAccessToken(string code, string clientId, string clientSecret, string redirectUri)
        {
            var authBase = SetupOptionLookup.GetSetupOptionValue<string>("XOEyeLoginUrl", "https://login.xoeye.io");
            var req = this.CreateRequestForUri(new Uri(string.Format("{0}/oauth/token", authBase)));
            req.Method = "POST";
            req.ContentType = "application/x-www-form-urlencoded";

            var sbContext = new StringBuilder();
            AppendUrlEncoded(sbContext, "code", code);
            AppendUrlEncoded(sbContext, "client_id", clientId);
            AppendUrlEncoded(sbContext, "client_secret", clientSecret);
            AppendUrlEncoded(sbContext, "grant_type", "authorization_code");
            AppendUrlEncoded(sbContext, "redirect_uri", redirectUri);

            var requestContext = sbContext.ToString();
            // The form body is sent as UTF-8 bytes.
            SetRequestData(req, Encoding.UTF8.GetBytes(requestContext));
            // Errors from the request or response propagate to the caller, which reports them.
            var resp = req.GetResponse();
            try
            {
                using (var stream = resp.GetResponseStream())
                {
                    var reader = new StreamReader(stream);
                    var txt = reader.ReadToEnd();
                    var json = JsonFactory.ParseAsDictionary(txt);
                    object objAccessToken;
                    // A missing key leaves its object null, and Convert.ToString then stores an
                    // empty string in settings.
                    json.TryGetValue("access_token", out objAccessToken);
                    object objRefreshToken;
                    json.TryGetValue("refresh_token", out objRefreshToken);
                    object objExpire;
                    json.TryGetValue("expires_in", out objExpire);

                    AppSettings.Instance.XOEyeAccessToken = Convert.ToString(objAccessToken);
                    AppSettings.Instance.XOEyeRefreshToken = Convert.ToString(objRefreshToken);
                    // Both tokens are saved before returning, so they are kept even if the
                    // caller's next step fails.
                    AppSettings.SaveInstance();

                    // Returns null when access_token is absent or not a string.
                    return objAccessToken as string;
                }

            }
            finally
            {
                DisposeResponse(resp);
            }
        }

        /// <summary>
        /// Builds key=value pairs joined by &amp; and encodes only the value; code abc then
        /// client_id xyz gives code=abc&amp;client_id=xyz.
        /// </summary>
        static void AppendUrlEncoded(StringBuilder sb, string param, string value)
        {
            // The first pair gets no leading &.
            if (sb.Length > 0)
                sb.Append('&');
            sb.Append(param);
            sb.Append('=');
            sb.Append(HttpUtility.UrlEncode(value));
        }

        public string GetAccountInfo()
        {
            var authBase = SetupOptionLookup.GetSetupOptionValue<string>("XOEyeLoginUrl", "https://login.xoeye.io");
            var req = this.CreateRequestForUri(new Uri(string.Format("{0}/account", authBase)));
            req.Headers["Authorization"] = "Bearer " + AccessToken;
            req.Method = "GET";
            var resp = req.GetResponse();
            try
            {
                using (var stream = resp.GetResponseStream())
                {
                    var reader = new StreamReader(stream);
                    var txt = reader.ReadToEnd();
                    var json = JsonFactory.ParseAsDictionary(txt);
                    object objName;
                    json.TryGetValue("fullName", out objName);
                    // Null when fullName is absent or not a string, which the form treats as
                    // failure.
                    return objName as string;
                }
            }
            finally
            {
                DisposeResponse(resp);
            }
        }

        /// <summary>
        /// Creates a request for a URL, carrying the same bearer header as GetAccountInfo.
        /// </summary>
        HttpWebRequestSync CreateRequest(string url)
        {

            var req = this.CreateRequestForUri(new Uri(url));
            req.Headers["Authorization"] = "Bearer " + AccessToken;
            return req;
        }

        /// <summary>
        /// Takes object so that it disposes only when the response implements IDisposable; a null
        /// response is skipped.
        /// </summary>
        static void DisposeResponse(object resp)
        {
            var disp = resp as IDisposable;
            if (disp != null)
                disp.Dispose();
        }
    }
}
