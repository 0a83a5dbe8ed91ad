/*
 * Gets an OAuth2 access token for a CRM organization. GetAuthority sends a GET to the service URL
 * and parses the Bearer WWW-Authenticate header into an authorization URI and a resource id.
 * Authority derives the tenant and token endpoint from these. IssueSecurityToken looks up the
 * user's realm and then posts either a password grant or a SAML bearer assertion, taken from the
 * caller or first requested from the realm's STS. From the JSON reply, only the access token and
 * its lifetime are kept.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Xml.Serialization;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using Renvaren.Data;

namespace MobileCrm.Data.WebService.Crm2011
{
	class OAuth2Service : WebServiceBase
	{
		#region token
        /// <summary>
        /// Member names follow the JSON fields of the token endpoint's reply. The error fields are
        /// read in but never looked at here.
        /// </summary>
        [DataContract]
        class OAuth2Token
        {
            [DataMember(Name = "access_token")]
            public string AccessToken { get; set; }

            [DataMember(Name = "correlation_id")]
            public string CorrelationId { get; set; }

            [DataMember(Name = "created_on")]
            public long CreatedOn { get; set; }

            [DataMember(Name = "error")]
            public string Error { get; set; }

            [DataMember(Name = "error_codes")]
            public string[] ErrorCodes { get; set; }

            [DataMember(Name = "error_description")]
            public string ErrorDescription { get; set; }

            [DataMember(Name = "expires_in")]
            public long ExpiresIn { get; set; }

            [DataMember(Name = "expires_on")]
            public long ExpiresOn { get; set; }

            [DataMember(Name = "id_token")]
            public string IdToken { get; set; }

            [DataMember(Name = "refresh_token")]
            public string RefreshToken { get; set; }

            [DataMember(Name = "resource")]
            public string Resource { get; set; }

            [DataMember(Name = "token_type")]
            public string TokenType { get; set; }
        }
        #endregion

        const string ClientId = "<client-id>";
		const string Bearer = "Bearer";

		/// <summary>
		/// Uses a service for a single call and disposes it afterwards. Passing a federationToken
		/// avoids the STS request in the federated case.
		/// </summary>
		static public OAuth2SecurityToken Issue(string serviceUri, SimpleLoginInfo login, SecurityToken federationToken = null)
		{
            using (OAuth2Service service = new OAuth2Service())
				return service.IssueSecurityToken(serviceUri, login, federationToken);
		}

		#region implementation

		private OAuth2SecurityToken IssueSecurityToken(string serviceUri, SimpleLoginInfo login, SecurityToken federationToken)
		{
			Authority authority = GetAuthority(serviceUri);
            // The authority and the realm are both resolved before the form body is built.
            RealmInfo realm = RealmInfo.Query(login.UserName);

            StringBuilder oauth = new StringBuilder();
                oauth.AppendFormat("resource={0}", HttpUtility.UrlEncode(authority.ResourceId));
				oauth.AppendFormat("&client_id={0}", HttpUtility.UrlEncode(ClientId));
            // When the realm has no STSAuthURL, the user name and password are sent directly as a
            // password grant.
            if (string.IsNullOrEmpty(realm.STSAuthURL))
            {
                oauth.Append("&grant_type=password");
                oauth.AppendFormat("&username={0}", HttpUtility.UrlEncode(login.UserName));
                oauth.AppendFormat("&password={0}", HttpUtility.UrlEncode(login.Password));
            }
            else
            {
                if (federationToken == null)
                {
                    string wsTrustSaml = FederationService.CreateUserNameSecurityToken(login, null);
                    federationToken = FederationService.Issue(null, realm.STSAuthURL, "urn:federation:MicrosoftOnline", wsTrustSaml,
                        "http://docs.oasis-open.org/ws-sx/ws-trust/200512/Bearer");
                }

                // A SAML 1.0 assertion uses the saml1_1-bearer grant, and any other token type
                // uses saml2-bearer. The assertion is the token's UTF-8 bytes in Base64, then
                // URL-encoded, because Base64 can contain '+', '/' and '='.
                string grantType = (federationToken.TokenType == "urn:oasis:names:tc:SAML:1.0:assertion")
                                    ? "urn:ietf:params:oauth:grant-type:saml1_1-bearer"
                                    : "urn:ietf:params:oauth:grant-type:saml2-bearer";
                oauth.AppendFormat("&grant_type={0}", HttpUtility.UrlEncode(grantType));
                oauth.AppendFormat("&assertion={0}", HttpUtility.UrlEncode(Convert.ToBase64String(Encoding.UTF8.GetBytes(federationToken.Token))));
            }

            // Every request also asks for the openid scope.
            oauth.Append("&scope=openid");

            HttpWebRequestSync request = CreateRequest(authority.TokenEndpoint);
			
            request.ContentType = "application/x-www-form-urlencoded";

			using (Stream requestStream = request.GetRequestStream())
			{
				// The form body is written as UTF-8 before the response is requested.
				byte[] token = Encoding.UTF8.GetBytes(oauth.ToString());
				requestStream.Write(token, 0, token.Length);
			}

			using (WebResponse response = request.GetResponse())
			{
				using (Stream responseStream = response.GetResponseStream())
				{
					DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(OAuth2Token));
                    OAuth2Token token = (OAuth2Token)serializer.ReadObject(responseStream);
					
                    OAuth2SecurityToken sToken = new OAuth2SecurityToken();
                    // The expiry is measured from the local UTC clock when the reply arrives;
                    // expires_in 3599 gives Expires about an hour later. The refresh token and
                    // expires_on are not used.
                    sToken.Lifetime = TimeSpan.FromSeconds(token.ExpiresIn);
                    sToken.Expires = DateTime.UtcNow + sToken.Lifetime;
                    sToken.Token = token.AccessToken;
                    return sToken;
                }
			}
		}

        internal Authority GetAuthority(string serviceUri)
        {
            // A bare host name gets an https scheme added before the request.
            if (!serviceUri.Contains("://"))
                serviceUri = "https://" + serviceUri;
            var parms = GetBearer(serviceUri);
            // A missing key leaves its variable null, and a null authorization URI makes the
            // Authority constructor throw.
            parms.TryGetValue("authorization_uri", out var auth);
            parms.TryGetValue("resource_id", out var resource);
            return new Authority(resource, auth);
        }

        internal class Authority
        {
            public Authority(string resourceId, string authoriaztionUri)
            {
                ResourceId = resourceId;
                var uri = new Uri(authoriaztionUri);
                // The tenant is the first path segment, so a path "/abc/oauth2/authorize" gives
                // Tenant "abc". If there is no second '/', IndexOf returns -1 and Substring
                // throws. All endpoints are rebuilt on https from the host and tenant.
                var tenant = uri.AbsolutePath.Substring(1);
                Host = uri.Authority;
                Tenant = tenant.Substring(0, tenant.IndexOf("/", StringComparison.Ordinal));
                UserRealmEndpoint = string.Format("https://{0}/common/UserRealm", Host);
                AuthorizeEndpoint = string.Format("https://{0}/{1}/oauth2/authorize", Host, Tenant);
                TokenEndpoint = string.Format("https://{0}/{1}/oauth2/token", Host, Tenant);
            }

            public string ResourceId;
            public string Host;
            public string Tenant;
            public string UserRealmEndpoint;
            public string AuthorizeEndpoint;
            public string TokenEndpoint;
        }

		Dictionary<string, string> GetBearer(string serviceUri)
		{
			string wwwAuthenticate;
			try
			{
				// The header is read from the response or, if the request throws HttpException,
				// from the exception. This way a challenge reply still yields its parameters.
				HttpWebRequestSync req = CreateRequestForUri(new Uri(serviceUri));
				req.Method = "GET";
				var resp = req.GetResponse();
				wwwAuthenticate = resp.Headers["WWW-Authenticate"];	
			}
			catch (HttpException ex)
			{
				wwwAuthenticate = ex.WWWAuthenticate;
			}
			// The header must start with "Bearer" in any case, followed by whitespace and at least
			// one more character. "Bearer x" passes, while a bare "Bearer" or "Basic realm=x"
			// throws ArgumentException.
			if (wwwAuthenticate == null || wwwAuthenticate.Length < Bearer.Length + 2 || !char.IsWhiteSpace(wwwAuthenticate[Bearer.Length]) ||
				!wwwAuthenticate.StartsWith(Bearer, StringComparison.OrdinalIgnoreCase))
				throw new ArgumentException("Invalid authenticate header format.", "WWW-Authenticate");

			wwwAuthenticate = wwwAuthenticate.Substring(Bearer.Length).Trim();
			return ParseBearer(wwwAuthenticate);
		}

		Dictionary<string, string> ParseBearer(string bearer)
		{
			Dictionary<string, string> parms = new Dictionary<string, string>();

			// Scans once, alternating between expecting '=' to end a key and ',' to end a value,
			// and ignores both inside double quotes. For a="x", b="y,z" this yields a=x and b=y,z.
			char expected = '='; // =,
			bool inString = false;
			int pos = 0;
			String key = null;
			for (int i = 0; i < bearer.Length; i++)
			{
				if (bearer[i] == expected && !inString)
				{
					if (expected == ',')
					{
						expected = '=';
						AddValue(parms, key, bearer.Substring(pos, i - pos));
						key = null;
					}
					else
					{
						expected = ',';
						key = bearer.Substring(pos, i - pos);
					}
					pos = i + 1;
				}
				else if (bearer[i] == '"')
				{
					// A separator is only honoured outside quotes, so a comma inside a quoted
					// value does not split it.
					inString = !inString;
				}
			}
			// The last value has no trailing comma, so it is added after the loop. If the text
			// ends while a key is still expected, key is null and the leftover text is dropped.
			AddValue(parms, key, bearer.Substring(pos));

			return parms;
		}

		void AddValue(Dictionary<string, string> values, string key, string value)
		{
			// Keys are trimmed, unquoted and lower-cased, so lookups such as "authorization_uri"
			// match in any case. Values are trimmed and unquoted too.
			if (!string.IsNullOrEmpty(key))
				key = key.Trim().Trim('"').Trim().ToLowerInvariant();

			// Empty keys are ignored, and for a repeated key the first value wins.
			if (!string.IsNullOrEmpty(key) && !values.ContainsKey(key))
			{
				value = value.Trim().Trim('"').Trim();
				values.Add(key, value);
			}
		}

		#endregion
        
	} //end of class OAuthService

    /// <summary>
    /// Holds only the bearer token and its timing; it has no XML form, so CreateXmlToken always
    /// throws.
    /// </summary>
    class OAuth2SecurityToken: SecurityToken
    {
        public override string CreateXmlToken()
        {
            throw new NotSupportedException("OAuth2 token has no XML form.");
        }

        /// <summary>
        /// Hides the base static factory and calls the generic one with this type, so building from
        /// a dictionary gives an OAuth2SecurityToken.
        /// </summary>
        public new static SecurityToken CreateTokenFrom(Dictionary<string, object> source)
        {
            return SecurityToken.CreateTokenFrom<OAuth2SecurityToken>(source);
        }
    }
} // end of namespace
