/*
 * Logs a user into a SharePoint site through the forms-authentication SOAP service. SetSite sets
 * the Url that Login posts to. Login writes a SOAP Login request holding the user name and
 * password, then reads the child elements of LoginResult from the reply. It copies the cookie
 * named in that reply from the HTTP response into a LoginResult. Errors reported by the server
 * come back through ErrorCode and ErrorText, and a NoError reply without the named cookie is
 * downgraded to UnknownError.
 */
using System.Xml;
using System.Net;
using System.Collections.Generic;
using MobileCrm.Data.WebService;

namespace MobileCrm.Data.SharePoint
{
    public class AuthenticationService : WebServiceBase
    {
        private const string SharePointSoap = "http://schemas.microsoft.com/sharepoint/soap/";

        public void SetSite(string siteUrl)
        {
            this.Url = siteUrl + "/_vti_bin/Authentication.asmx";
        }

        public LoginResult Login(string userName, string password)
        {
            string action = SharePointSoap + "Login";
            // The delegate writes only the Login body element in the SharePoint SOAP namespace.
            // The response stays open until the end of this using block, because the cookies are
            // read from rsp.WebResponse after parsing.
            using (var rsp = new XmlResponse(InternalBeginInvoke(action, null, delegate(XmlWriter writer, object o)
            {
                writer.WriteStartElement("Login", SharePointSoap);
                writer.WriteElementString("username", SharePointSoap, userName);
                writer.WriteElementString("password", SharePointSoap, password);
                writer.WriteEndElement();

            }), !this.IsRaw, this))
            {
                XmlReader reader = rsp.Reader;

                LoginResult loginResult = new LoginResult();
                string cookieName = null;
                // These defaults remain when the reply carries no ErrorCode element, so a reply
                // without one reads as failure.
                loginResult.ErrorCode = LoginErrorCode.UnknownError;
                loginResult.ErrorText = "AuthenticationService failed";

                reader.ReadStartElement("LoginResponse");
                reader.ReadStartElement("LoginResult");
                // Each pass reads one child of LoginResult, and ReadElementContentAsString moves
                // past it, so unrecognised children are consumed and ignored until the closing tag
                // is reached.
                while (reader.NodeType != XmlNodeType.EndElement)
                {
                    string name = reader.LocalName;
                    string value = reader.ReadElementContentAsString();
                    switch (name)
                    {
                        case "CookieName":
                            cookieName = value;
                            break;
                        case "ErrorCode":
                            // ErrorText keeps the raw server code, such as "PasswordNotMatch", and
                            // holds "NoError" on success.
                            loginResult.ErrorText = value;
                            switch (value)
                            {
                                case "NoError":
                                    loginResult.ErrorCode = LoginErrorCode.NoError;
                                    break;
                                case "NotInFormsAuthenticationMode":
                                    loginResult.ErrorCode = LoginErrorCode.NotInFormsAuthenticationMode;
                                    break;
                                case "PasswordNotMatch":
                                    loginResult.ErrorCode = LoginErrorCode.PasswordNotMatch;
                                    break;
                                default:
                                    loginResult.ErrorCode = LoginErrorCode.UnknownError;
                                    break;
                            }
                            break;
                        case "TimeoutSeconds":
                            int timeout;
                            System.NumberParser.IntTryParse(value, out timeout);
                            loginResult.Timeout = timeout;
                            break;
                        default:
                            break;
                    }
                }

                string cookieValue;
                // The HTTP cookie is looked up only when the server reported NoError and supplied
                // a CookieName, and the CookieName value chooses which cookie is copied.
                if (loginResult.ErrorCode == LoginErrorCode.NoError && !string.IsNullOrEmpty(cookieName) && GetCookies(rsp.WebResponse).TryGetValue(cookieName, out cookieValue))
                {
                    loginResult.Cookies = new Dictionary<string, string>
                        {
                            { cookieName, cookieValue },
                        };
                }

                // For example, a NoError reply with no matching Set-Cookie ends here as
                // UnknownError, so callers can rely on a NoError result holding a cookie.
                if (loginResult.ErrorCode == LoginErrorCode.NoError && (loginResult.Cookies == null || loginResult.Cookies.Count == 0))
                {
                    loginResult.ErrorCode = LoginErrorCode.UnknownError;
                    loginResult.ErrorText = "Could not retrieve authentication cookie.";
                }
                return loginResult;
            }
        }
    }

    /// <summary>
    /// Shared result of the login services in this namespace. Cookies is set only on success, and
    /// Timeout is filled only from the forms login reply.
    /// </summary>
    public class LoginResult
    {
        public Dictionary<string, string> Cookies { get; set; }
        public LoginErrorCode ErrorCode { get; set; }
        public string ErrorText { get; set; }
        public int Timeout { get; set; }
    }
}
