/*
 * Runs an OAuth 2.0 authorization-code sign-in with a PKCE code challenge against the Microsoft
 * identity platform endpoints, and renews tokens with a refresh token. GetLoginUrl creates a
 * random state and code verifier and keeps them on the instance, so RedeemCode must be called
 * afterwards on the same instance with the code returned to the redirect URI. RedeemCode and
 * RefreshToken post form-encoded bodies through WebServiceBase and read the JSON reply into an
 * OAuthToken. RefreshToken needs only the endpoint, client and scopes stored on the token itself.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using MobileCrm.Data.Crypto;
using Renvaren.Data;

namespace MobileCrm.Data.WebService
{
    public class OAuthClient : WebServiceBase
	{
        /// <summary>
        /// Sixty-six characters that are safe in URLs, so generated state and verifier values are
        /// appended to queries and form bodies without encoding.
        /// </summary>
        static readonly string _codeChars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-._~";
	    private const string ExchangeScopes = "https://outlook.office365.com/Calendars.ReadWrite"
                                        + " https://outlook.office365.com/Contacts.ReadWrite"
                                        + " https://outlook.office365.com/Mail.ReadWrite"
                                        + " https://outlook.office365.com/Mail.Send";

        /// <summary>
        /// Scopes with no resource prefix; SharePointInstanceScopes puts a site address in front of
        /// each one through {0}.
        /// </summary>
        const string SharePointScopes = "Sites.Manage.All Sites.ReadWrite.All Files.ReadWrite.All";
        const string SharePointInstanceScopes = "{0}/Sites.Manage.All {0}/Sites.ReadWrite.All {0}/Files.ReadWrite.All";
     
		string _clientId;
		string _authorizeUri;
		string _tokenUri;
		string _redirectUri;
		string _scopes;
        String _state;
        String _codeVerifier;

        #region Properties

        public string RedirectUri
        {
            get
            {
                return _redirectUri;
            }
        }

        public String State
        {
            get
            {
                return _state;
            }
        }
        
        #endregion

        #region Constructors
        
        /// <summary>
        /// Endpoints and scopes are set only when resources is non-null and holds no flags beyond
        /// Exchange and SharePoint; otherwise every field stays null. For Exchange | SharePoint
        /// both scope lists are appended to the base OpenID scopes, and a zero value passes the
        /// subset check and keeps only the base scopes.
        /// </summary>
        public OAuthClient(OAuthResource? resources = null)
        {
            if (resources != null)
            {
                if ((resources.Value & (OAuthResource.Exchange | OAuthResource.SharePoint)) == resources.Value)
                {
                        _clientId = "YOUR_CLIENT_ID";
                        _authorizeUri = "https://login.microsoftonline.com/common/oauth2/v2.0/authorize";
                        _tokenUri = "https://login.microsoftonline.com/common/oauth2/v2.0/token";
                        _redirectUri = "https://login.microsoftonline.com/common/oauth2/nativeclient";
                        _scopes = "openid profile email offline_access";

                        if (resources.Value.HasFlag(OAuthResource.Exchange))
                            _scopes += " " + ExchangeScopes;
                        if (resources.Value.HasFlag(OAuthResource.SharePoint))
                            _scopes += " " + SharePointScopes;
                }
            }
        }

        #endregion

        public static String GetScopes(OAuthResource resource, String instanceUri = null)
        {
            if (resource == OAuthResource.Exchange)
                return ExchangeScopes;
            if (resource == OAuthResource.SharePoint)
                return instanceUri == null ? SharePointScopes : String.Format(SharePointInstanceScopes, instanceUri.TrimEnd('/'));
            return null;
        }

        #region Methods

        #region Security and encoding

        public String GetLoginUrl()
        {
            // State and verifier are replaced on every call, so a code obtained through an earlier
            // URL no longer matches the stored verifier.
            _state = GenerateRandomCode(64);
            _codeVerifier = GenerateRandomCode(64);

            StringBuilder sb = new StringBuilder(_authorizeUri);
            sb.AppendFormat("?client_id={0}", _clientId);
            sb.Append("&response_type=code&response_mode=query");
            sb.AppendFormat("&scope={0}", HttpUtility.UrlEncode(_scopes));
            sb.AppendFormat("&redirect_uri={0}", HttpUtility.UrlEncode(_redirectUri));
            sb.AppendFormat("&state={0}", _state);
            sb.Append("&prompt=select_account");
            // The server receives only the SHA-256 hash of the verifier; RedeemCode later sends
            // the verifier itself so the server can check it against this challenge.
            sb.AppendFormat("&code_challenge={0}", ComputeHash(_codeVerifier));
            sb.Append("&code_challenge_method=S256");
            return sb.ToString();
        }

        /// <summary>
        /// Exchanges an authorization code for tokens; GetLoginUrl must have run on this instance
        /// first so that _codeVerifier is set.
        /// </summary>
        public OAuthToken RedeemCode(String code)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("client_id={0}", _clientId);
            sb.Append("&grant_type=authorization_code");
            sb.AppendFormat("&code={0}", HttpUtility.UrlEncode(code));
            sb.AppendFormat("&redirect_uri={0}", HttpUtility.UrlEncode(_redirectUri));
            sb.AppendFormat("&scope={0}", HttpUtility.UrlEncode(_scopes));
            sb.AppendFormat("&code_verifier={0}", _codeVerifier);
            var request = CreateRequest(_tokenUri);
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";
            request.AllowAutoRedirect = true;
            WebServiceBase.SetRequestData(request, Encoding.UTF8.GetBytes(sb.ToString()));
            // Captured before sending, so the expiry is measured from the request time and errs
            // early rather than late; for example, expires_in '3600' gives start plus one hour.
            DateTime start = DateTime.UtcNow;

            var response = WebServiceBase.GetJsonResponse(request);
            // id_token and refresh_token are optional in the reply and become null when absent,
            // while access_token and expires_in are read unconditionally.
            var token = new OAuthToken 
            { 
                AuthorityEndpoint = _tokenUri,
                ClientId = _clientId, 
                AccessToken = (String)response["access_token"],
                AccessExpireDate = start.AddSeconds(Int32.Parse((String)response["expires_in"])),
                IdToken = response.ContainsKey("id_token") ? (String)response["id_token"] : null,
                RefreshToken = response.ContainsKey("refresh_token") ? (String)response["refresh_token"] : null,
                Scopes = _scopes
            };
            token.DefineUserUniqueName();
            return token;
        }

		/// <summary>
		/// Updates the given token in place, and keeps its old refresh token and id token when the
		/// reply omits new ones.
		/// </summary>
		public void RefreshToken(OAuthToken token)
		{
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("client_id={0}", token.ClientId);
            sb.Append("&grant_type=refresh_token");
            sb.AppendFormat("&scope={0}", HttpUtility.UrlEncode(token.Scopes));
            sb.AppendFormat("&refresh_token={0}", HttpUtility.UrlEncode(token.RefreshToken));

            var request = CreateRequest(token.AuthorityEndpoint);
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";
            request.AllowAutoRedirect = true;
            WebServiceBase.SetRequestData(request, Encoding.UTF8.GetBytes(sb.ToString()));
            DateTime start = DateTime.UtcNow;

            var response = WebServiceBase.GetJsonResponse(request);
            token.AccessToken = (String)response["access_token"];
            token.AccessExpireDate = start.AddSeconds(Int32.Parse((String)response["expires_in"]));
            if (response.ContainsKey("id_token"))
                token.IdToken = (String)response["id_token"];
            if (response.ContainsKey("refresh_token"))
                token.RefreshToken = (String)response["refresh_token"];
        }
        
        /// <summary>
        /// Draws one random byte per output character and maps it by modulo 66; for example, byte
        /// 200 gives 200 % 66 = 2, the character 'C'.
        /// </summary>
        public static string GenerateRandomCode(int length)
        {
            byte[] data = EncryptedFile.GetRandomBytes(length);
            char[] result = new char[length];

            for (int i = 0; i < length; i++)
            {
                result[i] = OAuthClient._codeChars[data[i] % OAuthClient._codeChars.Length];
            }
            return new string(result);
        }

        /// <summary>
        /// Returns the base64url form of the SHA-256 of the UTF-8 text: '=' padding removed, '+'
        /// turned into '-' and '/' into '_', so the 43-character result fits in a URL.
        /// </summary>
        public static string ComputeHash(string data)
        {
            using (var hash = SHA256.Create())
            {
                return Convert.ToBase64String(hash.ComputeHash(Encoding.UTF8.GetBytes(data))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            }
        }
        #endregion

        #endregion
    }
}
