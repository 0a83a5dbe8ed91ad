using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Xml;
using MobileCrm.Data.WebService;
using MobileCrm.Data.WebService.Crm2011;

namespace MobileCrm.Data.SharePoint
{
    // web service object, sharepoint-online.com authentication
    // this is managed CRM 2011 web api code - left it unmodified as much as possible
    public class FederatedAuthenticationService : MobileCrm.Data.WebService.WebServiceBase
    {
        /// <summary>
        /// Best effort only: any failure while reading or logging is swallowed so that it cannot
        /// mask the login result.
        /// </summary>
        static void LogHtmlServerResponse(WebResponse resp, Action<string, string> Log)
        {
            try
            {
                string respContentType = resp.Headers["Content-Type"];
                if (!string.IsNullOrEmpty(respContentType) && respContentType.Contains("text/html"))
                {
                    using (Stream respStream = resp.GetResponseStream())
                    {
                        // The HTML is stripped before logging so the log holds readable server
                        // error text.
                        string response = HtmlTools.RegexStripHTML(new StreamReader(respStream, System.Text.Encoding.UTF8).ReadToEnd());
                        Log("<AuthenticationResponse>" + response + "\n</AuthenticationResponse>\n\n", null);
                    }
                }
            }
            catch 
            {
            }
        }

        /// <summary>
        /// Uses the federated flow with the form POST. It returns success only when both FedAuth
        /// and rtFa cookies come back, and throws when no token can be obtained.
        /// </summary>
        public LoginResult Login(string baseUrl, string userName, string password, Action<string, string> Log)
        {
            var loginResult = new LoginResult();
            loginResult.ErrorCode = LoginErrorCode.UnknownError;
            loginResult.ErrorText = "FederatedAuthenticationService failed";

            #region Step 2: Authenticate the user against the STS to get an authentication token.
            //-------------------------------------------------------------------------
            // Authenticate the user against the STS to get an authentication token.
            //-------------------------------------------------------------------------

            string replyToUrl = baseUrl + @"/_forms/default.aspx?wa=wsignin1.0";

            // The userName and password are passed as WS-Security UserName token
            string userNameSecurityToken = FederationService.CreateUserNameSecurityToken(userName, password);

            //  Exchange the username and password for an authentication SAML token.
            SecurityToken stsResponse = null;
            RealmInfo realmInfo = RealmInfo.Query(userName);

            // A non-empty STSAuthURL means the user's realm has its own STS. That token is then
            // exchanged through LiveIdService for one scoped to baseUrl.
            if (!string.IsNullOrEmpty(realmInfo.STSAuthURL))
            {
                stsResponse =
                    FederationService.Issue(null, realmInfo.STSAuthURL, "urn:federation:MicrosoftOnline",
                        userNameSecurityToken, "http://docs.oasis-open.org/ws-sx/ws-trust/200512/Bearer");
                using (var liveIdService = new LiveIdService())
                    stsResponse = liveIdService.IssueSecurityToken(null, baseUrl, null, null, true, stsResponse);
            }
            // Fallback to the online STS when the realm has no STS URL, or when the exchange
            // returned null.
            if (stsResponse == null)
            {
                // request from "https://login.microsoftonline.com/extSTS.srf"
                stsResponse =
                    FederationService.Issue(null,
                        "https://login.microsoftonline.com/extSTS.srf", replyToUrl,
                        userNameSecurityToken, "http://schemas.xmlsoap.org/ws/2005/05/identity/NoProofKey",
                        "http://schemas.xmlsoap.org/ws/2005/02/trust");
            }
           
            if (stsResponse == null || stsResponse.Token == null)
            {
                throw new Exception("Unknown authentication error");
            }
            #endregion

            #region Step 3:POST the authentication SAML token to SharePoint to get the authentication cookie.
            //-------------------------------------------------------------------------
            // POST the authentication SAML token to SharePoint to get the authentication cookie.
            //-------------------------------------------------------------------------
            // The reader will be positioned at the root token element, for example, <t:Assertion>.
            XmlReader tokenReader = XmlReader.Create(new StringReader(stsResponse.Token));
            // Moves past the XML declaration and whitespace so that the read below starts at the
            // token's root element.
            tokenReader.MoveToContent();

            // Read the whole token into a string to submit to SharePoint.
            string token = tokenReader.ReadElementContentAsString();

            HttpWebRequestSync request = CreateRequestForUri(new Uri(replyToUrl));
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";
            // The token is posted as the request body to the sign-in reply URL, which answers with
            // the session cookies.
            byte[] data = System.Text.Encoding.UTF8.GetBytes(token);
            MobileCrm.Data.WebService.WebServiceBase.SetRequestData(request, data);

            using (WebResponse cookieResponse = MobileCrm.Data.WebService.WebServiceBase.GetWebResponse(request))
            {
                Dictionary<String, String> cookies = MobileCrm.Data.WebService.WebServiceBase.GetCookies(cookieResponse);
                string cookieFedAuth, cookieRtFa;
                // Both cookies are required. When either is missing, the result stays UnknownError
                // and any HTML error page is logged.
                if (cookies.TryGetValue("FedAuth", out cookieFedAuth) && cookies.TryGetValue("rtFa", out cookieRtFa))
                {
                    loginResult.Cookies = new Dictionary<string, string>
                        {
                            { "FedAuth", cookieFedAuth },
                            { "rtFa", cookieRtFa },
                        };
                    loginResult.ErrorCode = LoginErrorCode.NoError;
                    loginResult.ErrorText = null;
                }
                else
                    LogHtmlServerResponse(cookieResponse, Log);   // can log HTML error from server
            }
            #endregion
            return loginResult;
        }

        // second method, used in FederatedLogin2
        public LoginResult Login2(string baseUrl, string userName, string password)
        {
            var loginResult = new LoginResult();
            loginResult.ErrorCode = LoginErrorCode.UnknownError;
            loginResult.ErrorText = "FederatedAuthenticationService failed";

            #region Step 2: Authenticate the user against the STS to get an authentication token.
            //-------------------------------------------------------------------------
            // Authenticate the user against the STS to get an authentication token.
            //-------------------------------------------------------------------------

            string replyToUrl = baseUrl + @"/_forms/default.aspx?wa=wsignin1.0";

            // The userName and password are passed as WS-Security UserName token
            string userNameSecurityToken = FederationService.CreateUserNameSecurityToken(userName, password);

            //  Exchange the username and password for an authentication SAML token.
            SecurityToken stsResponse = null;
            RealmInfo realmInfo = RealmInfo.Query(userName);

            if (!string.IsNullOrEmpty(realmInfo.STSAuthURL))
            {
                stsResponse = FederationService.Issue(null, realmInfo.STSAuthURL, "urn:federation:MicrosoftOnline", userNameSecurityToken, "http://docs.oasis-open.org/ws-sx/ws-trust/200512/Bearer");
                using (var liveIdService = new LiveIdService())
                    stsResponse = liveIdService.IssueSecurityToken(null, baseUrl, null, null, true, stsResponse);
            }
            // Unlike Login, there is no null-token check after this fallback, so a null
            // stsResponse leads to a NullReferenceException below.
            if (stsResponse == null)
            {
                // request from "https://login.microsoftonline.com/extSTS.srf"
                stsResponse = FederationService.Issue(null, "https://login.microsoftonline.com/extSTS.srf", replyToUrl, userNameSecurityToken, "http://schemas.xmlsoap.org/ws/2005/05/identity/NoProofKey", "http://schemas.xmlsoap.org/ws/2005/02/trust");
            }
            #endregion

            #region Step 3: Use the SAML token with the BPOSIDCRL API to get a BPOS Identity Cookie.
            //-------------------------------------------------------------------------
            // Use the SAML token with the BPOSIDCRL API to get a BPOS Identity Cookie.
            //-------------------------------------------------------------------------

            // The reader will be positioned at the root token element, for example, <t:Assertion>.
            XmlReader tokenReader = XmlReader.Create(new StringReader(stsResponse.Token));
            tokenReader.MoveToContent();

            // Read the whole token into a string to submit to SharePoint.
            string token = tokenReader.ReadElementContentAsString();

            string idCrlRequestUrl = baseUrl + @"/_vti_bin/idcrl.svc/";
            HttpWebRequestSync request = CreateRequestForUri(new Uri(idCrlRequestUrl));
            request.Method = "GET";
            // The token goes in the Authorization header with the BPOSIDCRL scheme instead of a
            // POST body.
            request.Headers["Authorization"] = "BPOSIDCRL " + token;

            // Get the cookies
            using (WebResponse cookieResponse = MobileCrm.Data.WebService.WebServiceBase.GetWebResponse(request))
            {
                Dictionary<String, String> cookies = MobileCrm.Data.WebService.WebServiceBase.GetCookies(cookieResponse);
                string cookieSPOIDCRL;
                if (cookies.TryGetValue("SPOIDCRL", out cookieSPOIDCRL))
                {
                    loginResult.Cookies = new Dictionary<string, string>
                        {
                            { "SPOIDCRL", cookieSPOIDCRL },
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
