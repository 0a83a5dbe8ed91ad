/*
 * Gets a FedAuth cookie from a SharePoint server that uses Windows authentication. It sends a GET
 * request to _windows/default.aspx with the given NetworkCredential and reads the cookies from
 * that single response. The result is NoError holding only FedAuth when that cookie is present,
 * and otherwise keeps the UnknownError defaults.
 */
using System;
using System.Collections.Generic;
using System.Net;
using MobileCrm.Data.WebService;

namespace MobileCrm.Data.SharePoint
{
    // web service object, WINDOWS NTLM authenticated SharePoint server
    public class WindowsAuthenticationService : WebServiceBase
    {
        public LoginResult Login(string baseUrl, string redirectTo, NetworkCredential credentials, Action<string, string> Log)
        {
            var loginResult = new LoginResult();
            loginResult.ErrorCode = LoginErrorCode.UnknownError;
            loginResult.ErrorText = "WindowsAuthenticationService failed";

            #region Step A: Authenticate the user against the _windows/default.aspx to get an authentication cookie.

            // redirectTo is URL-encoded so that characters such as "/", "?" and "&" stay inside
            // the ReturnUrl parameter.
            string replyToUrl = baseUrl + @"/_windows/default.aspx?ReturnUrl=" + Renvaren.Data.HttpUtility.UrlEncode(redirectTo);

            HttpWebRequestSync request = CreateRequestForUri(new Uri(replyToUrl));
            request.Method = "GET";
            // Redirects are not followed, so GetCookies reads the Set-Cookie headers of this
            // response itself.
            request.AllowAutoRedirect = false;
            request.Credentials = credentials;

            // Get the cookies
            using (WebResponse cookieResponse = WebServiceBase.GetWebResponse(request))
            {
                Dictionary<String, String> cookies = WebServiceBase.GetCookies(cookieResponse);
                string cookieFedAuth;
                // If the FedAuth cookie is missing, the result keeps the UnknownError code and the
                // "WindowsAuthenticationService failed" text.
                if (cookies.TryGetValue("FedAuth", out cookieFedAuth))
                {
                    loginResult.Cookies = new Dictionary<string, string>
                        {
                            { "FedAuth", cookieFedAuth },
                        };
                    loginResult.ErrorCode = LoginErrorCode.NoError;
                    loginResult.ErrorText = null;
                }
            }
            #endregion

            return loginResult;
        }
    }
}
