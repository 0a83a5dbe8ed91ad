/*
 * Talks to the DocuSign OAuth and REST endpoints to obtain and refresh tokens, create signing
 * envelopes, produce embedded signer URLs and download signed documents. Tokens come either from
 * the stored server account in TryGetTokens or lazily through the AccessToken getter, which calls
 * RefreshAccessToken. The resulting bearer header feeds every eSignature call unless the caller
 * passes a valid header of its own. CreateTransaction builds the envelope JSON from string
 * fragments with placeholders, posts it and keeps the envelope id in m_envelopeId. CreateSignerUrl
 * and RequestSignedDocument read that id, so on a given instance they must follow
 * CreateTransaction or CreateOfflineTransaction. Before each REST call the account id and base URI
 * are looked up again from the userinfo endpoint.
 */
using System.Collections.Generic;
using MobileCrm.Data.Integration.eSignature;
using System;
using System.Linq;
using System.Xml.Serialization;
using MobileCrm.Data.Integration.Universign;
using System.Text;
using System.Net;
using Encoding = System.Text.Encoding;
using Convert = System.Convert;
using System.IO;
using MobileCrm.Data.Synchronization;
using MobileCrm.Data.WebService;

namespace MobileCrm.Data.Integration.Docusign
{
    public class DocusignService : WebServiceBase, IESignatureService, IOAuthService
    {
        #region Properties
        /// <summary>
        /// Cached bearer token; filled on demand by the AccessToken getter, by FetchAccessToken, or
        /// from the stored account in TryGetTokens.
        /// </summary>
        string _accessToken;
        /// <summary>
        /// Envelope id written by CreateTransaction and CreateOfflineTransaction and read by
        /// CreateSignerUrl and RequestSignedDocument; it is per instance, so only one envelope is
        /// tracked at a time.
        /// </summary>
        string m_envelopeId = null;
        /// <summary>
        /// Backing field for RefreshToken; RefreshAccessToken overwrites it when the token endpoint
        /// returns a rotated refresh token.
        /// </summary>
        string _refreshToken;

        public string AccessToken
        {
            get
            {
                // A null or empty token triggers a network refresh. RefreshAccessToken returns
                // null when no refresh token is configured, so this getter can still return null,
                // and then the next read tries again.
                if (String.IsNullOrEmpty(_accessToken))
                {
                    _accessToken = RefreshAccessToken();
                }
                return _accessToken;
            }
            set
            {
                _accessToken = value;
            }
        }
        /// <summary>
        /// UTC expiry, computed as the time just before the token request plus the returned
        /// expires_in seconds.
        /// </summary>
        public DateTime Expiration { get; private set; }

        const string AppName = @"Mobile CRM";

        /// <summary>
        /// Evaluated once when the instance is constructed, so a later change to the sandbox
        /// setting does not affect an existing instance.
        /// </summary>
        readonly string _oauthUrl = Configuration.Instance.Settings.IsDocusignSandbox ? @"https://account-d.docusign.com/oauth/" : @"https://account.docusign.com/oauth/";

        public const string RedirectUrl = @"https://www.crmvendor.example/oauth.html";
        /// <summary>
        /// Sent as returnUrl for the last signer; the earlier signers get PartialSignerRedirectUrl
        /// (see CreateSignerArrayForJson).
        /// </summary>
        public const string FinalSignerRedirectUrl = RedirectUrl + "?success=true";
        public const string PartialSignerRedirectUrl = RedirectUrl + "?success=partial";
        public const string FinishLaterUrlFragment = "event=cancel";
        
        public string UserName { get; private set; }
        public string UserEmail { get; private set; }
        public string UserId { get; private set; }
        public string AccountId { get; private set; }
        public string BaseUri { get; set; }

        public string RefreshToken
        {
            get
            {
                // When no token has been assigned, the stored server-account token is used. If
                // that is also empty, a SecurityException is thrown, and HasRefreshToken turns
                // that exception into false.
                if (String.IsNullOrEmpty(_refreshToken))
                {
                    _refreshToken = Configuration.Instance.GetServerAccountAccessToken("Docusign");
                    if (String.IsNullOrEmpty(_refreshToken))
                    {
                        throw new System.Security.SecurityException("Docusign authentication information is not configured.");
                    }
                }
                return _refreshToken;
            }
            set { _refreshToken = value; }
        }

        /// <summary>
        /// A project-level app key takes precedence; otherwise the sandbox or production key is
        /// chosen by the same setting that picks the OAuth host.
        /// </summary>
        public static string IntegratorKey
        {
            get
            {
                var settings = Configuration.Instance.Settings;
                var projSecrets = settings.ProtectedSettings.ProjectSecrets;
                if (!string.IsNullOrEmpty(projSecrets.DocuSignAppKey))
                {
                    return projSecrets.DocuSignAppKey;
                }

                var secrets = settings.ProtectedSettings.Secrets;
                return settings.IsDocusignSandbox ? secrets.DocuSignSandboxAppKey : secrets.DocuSignAppKey;
            }
        }
        /// <summary>
        /// Resolved the same way as IntegratorKey, so the key and secret sent together in the Basic
        /// header come from the same source.
        /// </summary>
        public static string SecretKey
        {
            get
            {
                var settings = Configuration.Instance.Settings;
                var projSecrets = settings.ProtectedSettings.ProjectSecrets;
                if (!string.IsNullOrEmpty(projSecrets.DocuSignAppSecret))
                {
                    return projSecrets.DocuSignAppSecret;
                }

                var secrets = settings.ProtectedSettings.Secrets;
                return settings.IsDocusignSandbox ? secrets.DocuSignSandboxAppSecret : secrets.DocuSignAppSecret;
            }
        }

        /// <summary>
        /// Accepts only single-line Basic or Bearer headers. Callers replace anything else,
        /// including null, with this service's own bearer header.
        /// </summary>
        private bool IsValidAuthHeader(string authHeader)
        {
            return authHeader != null && !authHeader.Contains("\n") && (authHeader.StartsWith("Basic ") || authHeader.StartsWith("Bearer "));
        }
        
        /// <summary>
        /// Converts the "not configured" SecurityException thrown by the RefreshToken getter into
        /// false, so callers can test for a token without handling the exception.
        /// </summary>
        private bool HasRefreshToken()
        {
            try
            {
                return !String.IsNullOrEmpty(RefreshToken);
            }
            catch (System.Security.SecurityException)
            {
                return false;
            }
        }

        string AuthenticationHeaderValue
        {
            get
            {
                // Reading AccessToken may refresh and store the token first, so the field read
                // right after already holds the refreshed value.
                return String.IsNullOrEmpty(AccessToken) ? null : ("Bearer " + _accessToken);
            }
        }

        #endregion

        #region Authentication Methods

        /// <summary>
        /// Returns true when a usable token is available: either a cached token that is still
        /// valid, or a freshly refreshed one (tokenRefreshed set, new token persisted). Example: a
        /// cached token expiring in 2 hours with forceRefresh true sets needsClientBasedAuth, tries
        /// a refresh, and returns true in either outcome. With no cached token, a failed refresh
        /// returns false. userConsentNeeded is set only when the refresh fails with a wrapped
        /// client error.
        /// </summary>
        public bool TryGetTokens(bool forceRefresh, out bool tokenRefreshed, out bool userConsentNeeded)
        {
	        bool needsClientBasedAuth = false;
            userConsentNeeded = false;
	        tokenRefreshed = false;
            
            Configuration config = Configuration.Instance;
            var list = ServerAccount.Load(config);
            var docuConfig = (DocuSignAccount) list.FirstOrDefault(a => a.Name == "Docusign");
            if (docuConfig != null)
            {
                // Assigning a null stored token still lets HasRefreshToken fall back to the
                // configured server-account token through the RefreshToken getter.
                RefreshToken = docuConfig.RefreshToken;
                UserName = docuConfig.UserName;
                UserEmail = docuConfig.Email;
                UserId = docuConfig.UserId;
                AccountId = docuConfig.AccountId;
                BaseUri = docuConfig.BaseUri;
                
                // If no refresh token, return false
                if (!HasRefreshToken())
                {
                    return false;
                }
                
                // Try to use existing access token if it's still valid
                string accessToken = docuConfig.AccessToken;
                DateTime? accessTokenExpiration = docuConfig.AccessTokenExpiration;
                // A cached token is reused only if it stays valid for more than five more minutes.
                // Example: a token expiring in 3 minutes is skipped and a refresh is attempted.
                if(!String.IsNullOrEmpty(accessToken) && accessTokenExpiration.HasValue &&
                    accessTokenExpiration.Value > DateTime.UtcNow.Add(TimeSpan.FromMinutes(5)))
                {
                    AccessToken = accessToken;
                    Expiration = accessTokenExpiration.Value;
                    // With forceRefresh, a token that is valid for more than four more hours is
                    // still kept. Example: a token with 6 hours left returns true here, while one
                    // with 2 hours left goes on to refresh.
                    if (!forceRefresh || accessTokenExpiration.Value > DateTime.UtcNow.Add(TimeSpan.FromHours(4)))
                    {
                        return true;
                    }
                    needsClientBasedAuth = true; // still valid, but refreshed when it expires within 4 hours
                }

                // Try to refresh the token using the refresh token
                try
                {
                    // RefreshAccessToken also updates Expiration and may rotate _refreshToken.
                    // Only the access token and its expiry are written back to the stored account.
                    AccessToken = RefreshAccessToken();
                    if (!String.IsNullOrEmpty(_accessToken))
                    {
                        docuConfig.AccessToken = _accessToken;
                        docuConfig.AccessTokenExpiration = Expiration;
                        ServerAccount.Save(config, list);
                        tokenRefreshed = true;
                        return true;
                    }
                }
                catch (RenvarenSoapException rse)
                {
                    // GetResponse wraps only HTTP 400 responses that have a JSON body into this
                    // exception type, so other failures are handled by the general catch below and
                    // leave userConsentNeeded false.
                    if (rse.InnerException is HttpException httpException)
                    {
	                    int sc = httpException.StatusCode;
	                    if (sc >= 400 && sc < 500)
                        {
                            // Client error (bad request, expired refresh token, etc.)
                            userConsentNeeded = true;
                        }
                    }
                }
                catch (Exception)
                {
                    // fall back to the previous access token below
                }
                
                // If refresh failed, restore old access token values
                AccessToken = accessToken;
                // Without a stored expiry, Expiration keeps whatever value the failed refresh
                // attempt may have set.
                if (accessTokenExpiration.HasValue)
                {
                    Expiration = accessTokenExpiration.Value;
                }
            }
            
            // True if the cached access token is still valid
            return needsClientBasedAuth;
        }
        
        /// <summary>
        /// Creates a URL for user authorization to obtaining an authentication code.
        /// </summary>
        /// <returns>The created URL.</returns>
        public static string CreateUrlForAuthorizationCode()
        {
            // Builds the consent URL for the authorization-code flow: client id, signature scope,
            // code response type and the fixed RedirectUrl as the return address.
            string url = Configuration.Instance.Settings.IsDocusignSandbox ? 
                @"https://account-d.docusign.com/oauth/auth?" : 
                @"https://account.docusign.com/oauth/auth?";
            StringBuilder sb = new StringBuilder();
            AppendUrlEncoded(sb, "client_id", IntegratorKey);
            AppendUrlEncoded(sb, "scope", "signature");
            AppendUrlEncoded(sb, "response_type", "code");
            AppendUrlEncoded(sb, "redirect_uri", RedirectUrl);
            return url + sb;
        }

        /// <summary>
        /// Builds Basic credentials as base64 of the ASCII text "key:secret".
        /// </summary>
        string GetIntegratorAuthHeader()
        {
            StringBuilder sb = new StringBuilder(IntegratorKey).Append(":").Append(SecretKey);
            return Convert.ToBase64String(Encoding.ASCII.GetBytes(sb.ToString()));
        }
        
        /// <summary>
        /// Retrieves an access token from an authorization code (obtained using CreateUrlForAuthorizationCode()).
        /// </summary>
        /// <param name="code">Authentication code.</param>
        /// <param name="clientId">Client ID used for authentication.</param>
        /// <param name="clientSecret">Secret used for authentication.</param>
        /// <param name="redirectUri">Redirect URI specified in the main request.</param>
        /// <returns>The refresh token. The access token is saved in AccessToken property.</returns>
        public string GetAccessToken(string code, string clientId, string clientSecret, string redirectUri)
        {
            // Exchanges an authorization code with the authorization_code grant, authenticating
            // with the integrator key and secret rather than the parameters. FetchAccessToken
            // stores the access token in AccessToken as a side effect, and the refresh token is
            // returned as a string, or null if absent.
            var req = CreateRequestForUri(new Uri(_oauthUrl + @"token?"));
            req.Method = "POST";
            req.Headers.Add("Authorization", "Basic " + GetIntegratorAuthHeader());
            req.ContentType = "application/x-www-form-urlencoded";

            StringBuilder sb = new StringBuilder();
            Append(sb, @"code", code);
            Append(sb, @"grant_type", @"authorization_code");

            string postData = sb.ToString();

            // The clock is read before the request, so the computed Expiration errs slightly early
            // rather than late.
            var now = DateTime.UtcNow;
            SetRequestData(req, Encoding.UTF8.GetBytes(postData));
            using (var resp = GetResponse(req))
            using (var respStream = resp.GetResponseStream())
            {
                string respText = new StreamReader(respStream).ReadToEnd();
                

                var returnP = JsonFactory.ParseAsDictionary(respText);

                object refreshToken;
                returnP.TryGetValue(@"refresh_token", out refreshToken);
                
                int expiration;
                FetchAccessToken(returnP, out expiration);
                Expiration = now + TimeSpan.FromSeconds(expiration);
                
                return refreshToken as string;
            }
        }

        /// <summary>
        /// Stores the access token through the AccessToken setter only when one is present, and
        /// otherwise returns null without touching the cached token. expires_in falls back to 28800
        /// seconds (8 hours) when it is absent, unparsable or not positive. Example: "3600" gives
        /// 3600, and "0" gives 28800.
        /// </summary>
        string FetchAccessToken(IDictionary<string, object> dict, out int expiration)
        {
            // "access_token": "eyJ0eXAiOiJK....faYxY3pDw",
            // "token_type": "Bearer",
            // "expires_in": 28800,
            // "scope": "signature"
            
            object accessToken;
            dict.TryGetValue(@"access_token", out accessToken);
            if (accessToken != null)
            {
                AccessToken = accessToken.ToString();
            }
            
            object expirationStr;
            if (!dict.TryGetValue(@"expires_in", out expirationStr) || !Int32.TryParse((string)expirationStr, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out expiration) || expiration <= 0)
            {
                expiration = 8 * 60 * 60; // default from Docusign
            }

            return accessToken as string;
        }
        
        /// <summary>
        /// Retrieves an access token for currently configured user from DocuSign.
        /// </summary>
        /// <returns>The access token or null if no token is available.</returns>
        public string RefreshAccessToken()
        {
            // Returns null without any network call when no refresh token exists anywhere.
            if (!HasRefreshToken())
                return null;
            var req = CreateRequestForUri(new Uri(_oauthUrl + @"token?"));
            req.Method = "POST";
            req.Headers.Add("Authorization", "Basic " + GetIntegratorAuthHeader());
            req.ContentType = "application/x-www-form-urlencoded";

            StringBuilder sb = new StringBuilder();
            Append(sb, @"refresh_token", RefreshToken);
            Append(sb, @"grant_type", @"refresh_token");

            var now = DateTime.UtcNow;
            string postData = sb.ToString();
            SetRequestData(req, Encoding.UTF8.GetBytes(postData));
            using (var resp = GetResponse(req))
            using (var respStream = resp.GetResponseStream())
            {
                string respText = new StreamReader(respStream).ReadToEnd();
                var returnP = JsonFactory.ParseAsDictionary(respText);

                object refreshOut;
                // A rotated refresh token replaces the field in memory only; persisting it is left
                // to callers.
                if (returnP.TryGetValue(@"refresh_token", out refreshOut))
                {
                    _refreshToken = refreshOut.ToString();
                }

                int expiration;
                var token = FetchAccessToken(returnP, out expiration);
                Expiration = now + TimeSpan.FromSeconds(expiration);

                return token;
            }
        }
        
        /// <summary>
        /// Joins pairs with '&amp;' (no separator before the first pair) and appends values as
        /// given, without encoding. Example: code then grant_type gives
        /// "code=abc&amp;grant_type=authorization_code".
        /// </summary>
        static void Append(StringBuilder sb, string param, string value)
        {
            if (sb.Length > 0)
                sb.Append('&');
            sb.Append(param);
            sb.Append('=');
            sb.Append(value);
        }

        /// <summary>
        /// Uses the current access token to retrieve a user name from the user info endpoint.
        /// Also fills in the user id, e-mail, account id and base URI.
        /// </summary>
        /// <param name="accessToken">The access token.</param>
        /// <returns>User name.</returns>
        public string GetUserName(string accessToken)
        {
            var req = CreateRequestForUri(new Uri(_oauthUrl + @"userinfo/"));
            req.Method = "GET";
            req.Headers.Add("Authorization", "Bearer " + AccessToken);
            
            // Calls req.GetResponse directly, so a 400 error here is not wrapped by the local
            // GetResponse helper.
            using (var resp = req.GetResponse())
            using (var respStream = resp.GetResponseStream())
            {
                string respText = new StreamReader(respStream).ReadToEnd();
                var returnP = JsonFactory.ParseAsDictionary(respText);

                UserId = JsonFactory.GetStringProperty(returnP, @"sub");
                var accounts = JsonFactory.GetArrayProperty(returnP, @"accounts");
                foreach (IDictionary<string, object> account in accounts)
                {
                    string accountId = JsonFactory.GetStringProperty(account, @"account_id");
                    string baseUri = JsonFactory.GetStringProperty(account, @"base_uri");

                    string isDefault = JsonFactory.GetStringProperty(account, @"is_default");
                    if (isDefault == @"true")
                    {
                        AccountId = accountId;
                        BaseUri = baseUri;
                        break;
                    }
                    
                    if (string.IsNullOrEmpty(AccountId))
                    {
                        AccountId = accountId;
                        BaseUri = baseUri;
                    }
                }
                
                UserEmail = JsonFactory.GetStringProperty(returnP, @"email");
                return JsonFactory.GetStringProperty(returnP, @"name");
            }
        }
        #endregion

        #region eSignature methods
        
        /// <summary>
        /// Records the current m_envelopeId as the transaction's server id, then downloads that
        /// envelope's first document. The name and MIME type of the transaction's first document
        /// are used, so Documents must not be empty.
        /// </summary>
        public Document RequestSignedDocument(Transaction transaction, string authHeader = null)
        {
            transaction.ServerId = m_envelopeId;
            var content = DownloadSignedDocument(m_envelopeId, authHeader);

            return new Document(transaction.Documents[0].Name, content, transaction.Documents[0].MimeType);
        }

        /// <summary>
        /// Resolves the auth header, then the base URI and account id (with a userinfo call only
        /// when either is missing), then the first document's relative URI. It downloads the
        /// document and returns the response body as text.
        /// </summary>
        public string DownloadSignedDocument(string envelopeId, string authHeader = null, string baseUri = null, string accountId = null)
        {
            if (!IsValidAuthHeader(authHeader))
            {
                authHeader = AuthenticationHeaderValue;
            }
            if (baseUri == null || accountId == null)
            {
                GetBaseUrlAndAccountId(out baseUri, out accountId, authHeader);
            }
            var documentUri = GetDocumentUri(envelopeId, authHeader, baseUri, accountId);
            var req = CreateRequestForUri(new Uri(baseUri + @"/restapi/v2/accounts/" + accountId + documentUri));
            req.Method = "GET";
            req.ContentType = "application/json";
            req.Headers.Add("Authorization", authHeader);
            // Requests base64 transfer encoding so the document arrives as text that can be
            // returned as a string.
            req.Headers.Add("Content-Transfer-Encoding", "base64");
            using (var resp = GetResponse(req))
            using (var respStream = resp.GetResponseStream())
            {
                return new StreamReader(respStream).ReadToEnd();
            }
        }
        
        /// <summary>
        /// Also overwrites the BaseUri property with the account's base URI, which differs from
        /// GetUserName's selection when earlier state exists.
        /// </summary>
        public void GetBaseUrlAndAccountId(out string baseUriOut, out string accountIdOut, string authHeader = null)
        {
            if (!IsValidAuthHeader(authHeader))
            {
                authHeader = AuthenticationHeaderValue;
            }
            var req = CreateRequestForUri(new Uri(_oauthUrl + @"userinfo/"));
            req.Method = "GET";
            req.Headers.Add("Authorization", authHeader);
            using (var resp = req.GetResponse())
            using (var respStream = resp.GetResponseStream())
            {
                string respText = new StreamReader(respStream).ReadToEnd();
                var returnP = JsonFactory.ParseAsDictionary(respText);
                
                object accountId;
                object baseUri = "";

                var accounts = GetChildDictEnumerable(returnP, "accounts");
                // The default account is used, or the first one if none is marked default, and a
                // response with no accounts throws.
                var account = accounts.FirstOrDefault(a => JsonFactory.GetStringProperty(a, @"is_default") == @"true") ?? accounts[0];
                account.TryGetValue("base_uri", out baseUri);
                baseUriOut = baseUri as string;
                BaseUri = baseUriOut;
                account.TryGetValue("account_id", out accountId);
                accountIdOut = accountId as string;
            }
        }

        Dictionary<string, object> GetChildDict(IDictionary<string, object> dict, string key)
        {
            return GetValue<Dictionary<string, object>>(dict, key);
        }
        
        /// <summary>
        /// Returns null when the key is absent or its value is not an object array. Elements of any
        /// other type are silently dropped.
        /// </summary>
        static TChild[] GetChildEnumerable<TChild>(IDictionary<string, object> dict, string key)
        {
            object[] env = GetValue<object[]>(dict, key);
            return env?.OfType<TChild>().ToArray();
        }

        Dictionary<string, object>[] GetChildDictEnumerable(IDictionary<string, object> dict, string key)
        {
            return GetChildEnumerable<Dictionary<string, object>>(dict, key);
        }

        /// <summary>
        /// Returns null for a null dictionary, a missing key, or a value of a different type.
        /// </summary>
        static T GetValue<T>(IDictionary<string, object> dict, string key) where T : class
        {
            if (dict == null)
                return null;
            object value;
            dict.TryGetValue(key, out value);
            return value as T;
        }
        
        /// <summary>
        /// Creates transaction in the Docusign service.
        /// </summary>
        /// <param name="document">Document to be digitally signed.</param>
        /// <param name="signers">List of signers for that document.</param>
        /// <param name="language">The optional language of the signatory.</param>
        /// <param name="authHeader">The auth header if it's to be cached for the eSignature flow, if null, new token is automatically fetched and used.</param>
        /// <returns>The created transaction.</returns>
        public Transaction CreateTransaction(Document document, List<Signer> signers, string language = null, string authHeader = null)
        {
            if (!IsValidAuthHeader(authHeader))
            {
                authHeader = AuthenticationHeaderValue;
            }
            string baseUri;
            string accountId;
            GetBaseUrlAndAccountId(out baseUri, out accountId, authHeader);
            var req = CreateRequestForUri(new Uri(baseUri + @"/restapi/v2/accounts/" + accountId +@"/envelopes"));
            req.Method = "POST";
            req.ContentType = "application/json";
            req.Headers.Add("Authorization", authHeader);
            Dictionary<string, object> json = new Dictionary<string, object>
            {
                { "compositeTemplates", CreateCompositeTemplatesArrayForJson(signers, document) },
				{ "status", "sent" },
                { "emailSubject", string.IsNullOrEmpty(document.Name) ? Localization.GetTextOrDefault("eSignature.FallbackDocumentName", "Document for eSignature") : document.Name }
            };

            var stringifiedJson = new StringBuilder();
            // The compositeTemplates value is already JSON text, so stringifying it yields a
            // quoted string; the replacements below undo that quoting.
            JsonFactory.StringifyDictionary(stringifiedJson, json, true);
            
            string postData = stringifiedJson.ToString();

            // The json as converted into a dict and then back to a string doesn't handle correctly the document json structure.
            // Because of that, we need to go and clean up the string to a valid format.
            postData = postData.Replace("\"[", "[");
            // Order matters here. Quotes around nested arrays and objects are dropped, line breaks
            // are removed, and then every remaining backslash is deleted. Only after that are the
            // placeholders replaced, so the backslashes in the wildcard survive, and the base64
            // content goes through none of the earlier replacements.
            postData = postData.Replace("]\"", "]");
            postData = postData.Replace("\\n", "");
            postData = postData.Replace("\\r", "");
            postData = postData.Replace("\r", "");
            postData = postData.Replace("\n", "");
            postData = postData.Replace("\\", "");
            postData = postData.Replace("\"{", "{");
            postData = postData.Replace("}\"", "}");
            postData = postData.Replace("RenvarenDocuWildCard", "\\\\*");
            postData = postData.Replace("RenvarenDocuContent", document.Content);

            SetRequestData(req, Encoding.UTF8.GetBytes(postData));
            using (var resp = GetResponse(req))
            using (var respStream = resp.GetResponseStream())
            {
                string respText = new StreamReader(respStream).ReadToEnd();
                var returnP = JsonFactory.ParseAsDictionary(respText);
                
                // Get the envelope id which is required later on to identify our envelope on Docusign
                object envelopeId;
                returnP.TryGetValue("envelopeId", out envelopeId);
                // Must be set before the CreateSignerUrl call below, because that call builds its
                // URL from m_envelopeId.
                m_envelopeId = envelopeId as string;

                List<Document> oneDocument = new List<Document>();
                oneDocument.Add(document);
                return new Transaction(oneDocument, signers)
                    {
                        Id = envelopeId as string,
                        SignatureProcessUrl = CreateSignerUrl(signers[0] as DocusignSigner, authHeader)
                    };
            }
        }

        /// <summary>
        /// Creates locally an offline transaction.
        /// </summary>
        /// <param name="localEnvelopeId">The local envelope id to be set as transaction id in the local database.</param>
        /// <param name="serverEnvelopeId">The server envelope id, leave null unless the envelope's been already created on the server.</param>
        /// <param name="document">Document to be digitally signed.</param>
        /// <param name="signers">List of signers for that document.</param>
        public Transaction CreateOfflineTransaction(string localEnvelopeId, string serverEnvelopeId, Document document, List<Signer> signers)
        {
            m_envelopeId = serverEnvelopeId;
            
            Transaction transaction = new Transaction(new List<Document>() { document }, signers);
            transaction.Id = localEnvelopeId;

            if (string.IsNullOrEmpty(serverEnvelopeId))
            {
                transaction.Status = TransactionStatus.SignedOffline;
            }
            else
            {
                transaction.ServerId = serverEnvelopeId;
            }

            return transaction;
        }

        /// <summary>
        /// Creates the recipients view URL for the next available signer for an already created envelope.
        /// </summary>
        /// <param name="signer">The signer object for which to get the URL from.</param>
        /// <param name="authHeader">The auth header if it's to be cached for the eSignature flow, if null, new token is automatically fetched and used.</param>
        public string CreateSignerUrl(DocusignSigner signer, string authHeader = null)
        {
            if (!IsValidAuthHeader(authHeader))
            {
                authHeader = AuthenticationHeaderValue;
            }
            string baseUri;
            string accountId;
            GetBaseUrlAndAccountId(out baseUri, out accountId, authHeader);
            var req = CreateRequestForUri(new Uri(baseUri + @"/restapi/v2/accounts/" + accountId +@"/envelopes/" + m_envelopeId + @"/views/recipient"));
            req.Method = "POST";
            req.ContentType = "application/json";
            req.Headers.Add("Authorization", authHeader);

            // The same wildcard placeholder used in the envelope body is replaced here, because
            // SignerJson was captured before that replacement.
            var docuSignJson = signer.SignerJson.Replace("RenvarenDocuWildCard", "\\\\*");

            SetRequestData(req, Encoding.UTF8.GetBytes(docuSignJson));
            using (var resp = GetResponse(req))
            using (var respStream = resp.GetResponseStream())
            {
                string respText = new StreamReader(respStream).ReadToEnd();
                var returnP = JsonFactory.ParseAsDictionary(respText);

                object url;
                returnP.TryGetValue("url", out url);
                
                signer.SigningUrl = url as string;
                signer.HasSigned = true;
                return url as string;
            }
        }
        
        /// <summary>
        /// Returns the uri of the first entry in envelopeDocuments. It throws if that list is
        /// missing or empty. A null authHeader falls back to this service's own bearer header.
        /// </summary>
        string GetDocumentUri(string envelopeId, string authHeader, string baseUri, string accountId)
        {
            var req = CreateRequestForUri(new Uri(baseUri + @"/restapi/v2/accounts/" + accountId +@"/envelopes/" + envelopeId + @"/documents"));
            req.Method = "GET";
            req.ContentType = "application/json";
            
            // Fallback if an auth token isn't provided
            if (authHeader == null)
            {
                authHeader = AuthenticationHeaderValue;
            }
            req.Headers.Add("Authorization", authHeader);

            using (var resp = GetResponse(req))
            using (var respStream = resp.GetResponseStream())
            {
                string respText = new StreamReader(respStream).ReadToEnd();
                var returnP = JsonFactory.ParseAsDictionary(respText);
                
                object uri;
                GetChildDictEnumerable(returnP, @"envelopeDocuments")[0].TryGetValue(@"uri", out uri);
                
                return uri as string;
            }
        }

        /// <summary>
        /// Produces text shaped like
        /// [{"document":{...},"inlineTemplates":[{"sequence":1,"recipients":"{...}"}]}]. The quoted
        /// recipients and document placeholders are unwrapped later in CreateTransaction.
        /// </summary>
        string CreateCompositeTemplatesArrayForJson(List<Signer> signers, Document document)
        {
            StringBuilder jsonSignerStrBuilder = new StringBuilder(@"[{""document"":" + CreateDocumentArrayForJson(document, false) + @",""inlineTemplates"":[");

            var serverArray = new Dictionary<string, object>();
            serverArray.Add("sequence", 1);
            serverArray.Add("recipients", CreateSignerArrayForJson(signers));

            JsonFactory.StringifyDictionary(jsonSignerStrBuilder, serverArray, true);
            // Closes the inlineTemplates array, the composite template object and the outer array.
            jsonSignerStrBuilder.Append("]}]");

            return jsonSignerStrBuilder.ToString();
        }

        /// <summary>
        /// Builds {"signers":[...]} with a 1-based index used as clientUserId, recipientId and
        /// routingOrder, so signers are routed in list order. Example with 3 signers: routing
        /// orders 1, 2 and 3, partial return URLs for the first two and the final URL for the
        /// third, and commas only between entries.
        /// </summary>
        string CreateSignerArrayForJson(List<Signer> signers)
        {
            StringBuilder jsonSignerStrBuilder = new StringBuilder(@"{""signers"":[");
            
            int i = 1;
            foreach(var signer in signers)
            {
                var docSigner = signer as DocusignSigner;

                var signerDict = new Dictionary<string, object>();
                signerDict.Add("name", docSigner.Firstname + " "+ docSigner.Lastname);
                signerDict.Add("userName", docSigner.Firstname + " "+ docSigner.Lastname);
                signerDict.Add("authenticationMethod", "email");
                signerDict.Add("clientUserId", i);
                signerDict.Add("email", docSigner.Email);
                
                // This recipient id is not our contact id, but instead we define it as the signing order of this signer.
                signerDict.Add("recipientId", i);
                
                if (docSigner.SignatureField != null)
                {
                    signerDict.Add(@"tabs", CreateSignatureFieldJson(docSigner, i));
                }
                
                signerDict.Add(@"returnUrl", i == signers.Count ? FinalSignerRedirectUrl : PartialSignerRedirectUrl);
                signerDict.Add(@"routingOrder", i);
                signerDict.Add(@"embeddedRecipientStartURL", "SIGN_AT_DOCUSIGN");

                StringBuilder sigSb = new StringBuilder();
                JsonFactory.StringifyDictionary(sigSb, signerDict, true);
                // The same dictionary is kept as this signer's SignerJson, which CreateSignerUrl
                // later sends as the recipient-view request body.
                docSigner.SignerJson = sigSb.ToString();
                
                JsonFactory.StringifyDictionary(jsonSignerStrBuilder, signerDict, true);
                if (i != signers.Count)
                {
                    jsonSignerStrBuilder.Append(",");
                }

                i++;
            }

            jsonSignerStrBuilder.Append(@"]}");
            return jsonSignerStrBuilder.ToString();
        }

        /// <summary>
        /// With isArray false, the document object is emitted without brackets, as the composite
        /// template needs; closeBracket is used only in the array case. documentId 1 matches the
        /// documentID used by the signature tabs, and the content placeholder is filled in
        /// CreateTransaction.
        /// </summary>
        string CreateDocumentArrayForJson(Document document, bool isArray = true)
        {
            char closeBracket = isArray ? ']' : '}';
            StringBuilder jsonDocStrBuilder = new StringBuilder(isArray ? @"[" : @"");

            var docDict = new Dictionary<string, object>();
            docDict.Add("documentId", 1);
            docDict.Add("name", document.Name);
            docDict.Add("fileExtension", "pdf");
            docDict.Add("documentBase64", @"RenvarenDocuContent");
            docDict.Add("transformPdfFields", true);

            JsonFactory.StringifyDictionary(jsonDocStrBuilder, docDict, true);

            // END OF ARRAY
            if (isArray)
            {
                jsonDocStrBuilder.Append(closeBracket);
            }

            return jsonDocStrBuilder.ToString();
        }

        /// <summary>
        /// Positions the signature tab by priority. An anchor string (the field name) is used when
        /// both anchor offsets are set. Otherwise absolute X/Y is used when both are present, and
        /// otherwise a tab label matched through the wildcard placeholder. pageNumber is added only
        /// for pages above zero.
        /// </summary>
        string CreateSignatureFieldJson(Signer signer, int index)
        {
            StringBuilder signHereJson = new StringBuilder(@"{""signHereTabs"":[");
            
            var signHereDict = new Dictionary<string, object>();
            var position = signer.SignatureField.Position;
            int? anchorXOffset = signer.SignatureField.AnchorXOffset;
            int? anchorYOffset = signer.SignatureField.AnchorYOffset;

            if (anchorYOffset.HasValue && anchorXOffset.HasValue)
            {
                signHereDict.Add("anchorXOffset", anchorXOffset);
                signHereDict.Add("anchorYOffset", anchorYOffset);
                signHereDict.Add("AnchorIgnoreIfNotPresent", signer.SignatureField.AnchorIgnoreIfNotPresent);
                signHereDict.Add("anchorString", signer.SignatureField.Name);
            }
            else if (position != null && position.X.HasValue && position.Y.HasValue)
            {
                signHereDict.Add("xPosition", position.X.Value);
                signHereDict.Add("yPosition", position.Y.Value);
            }
            else
            {
                signHereDict.Add("tabLabel", "RenvarenDocuWildCard" + signer.SignatureField.Name); // DocuSign will treat this partially as a regex, thus we need the wildcard. We replace the placeholder string later on
            }

            if (position != null && position.Page > 0)
            {
                signHereDict.Add("pageNumber", position.Page);
            }
            signHereDict.Add("documentID", 1);

            JsonFactory.StringifyDictionary(signHereJson, signHereDict, true);

            // END OF ARRAY
            signHereJson.Append(@"]}");

            return signHereJson.ToString();
        }
        

        /// <summary>
        /// Kept only to satisfy the interface; it makes no request and changes no state.
        /// </summary>
        public void DisableAccessToken(string client_id, string redirect_uri)
        {
            // Method is ignored as Docusign doesn't provide this action
        }
        
        /// <summary>
        /// A 400 response with a JSON body becomes a RenvarenSoapException whose text combines the
        /// service message and errorCode, with the HTTP message or status as fallbacks. Example:
        /// message "Invalid" and errorCode "X" give "Docusign: Invalid (X)". Every other failure is
        /// rethrown unchanged.
        /// </summary>
        WebResponse GetResponse(HttpWebRequestSync req)
        {
            try
            {
                return req.GetResponse();
            }
            catch (HttpException httpEx)
            {
                if (httpEx.StatusCode == 400 && JsonFactory.TryParseAsDictionary(httpEx.ResponseText, out var json))
                {
                    json.TryGetValue(@"errorCode", out var errorCodeObj);
                    json.TryGetValue(@"message", out var messageObj);

                    throw new RenvarenSoapException($"Docusign: {messageObj ?? httpEx.Message} ({errorCodeObj ?? httpEx.StatusCode.ToString()})", httpEx);
                }
                throw;
            }
        }

        #endregion
    }
}
