using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using MobileCrm.Data.WebService;
using Renvaren.Data;

namespace MobileCrm.Data.Google
{
	/// <summary>
	/// Base of the Google REST services: OAuth 2 sign-in (installed-app code flow), access-token refresh from the
	/// stored refresh token, and requests carrying the bearer token.
	/// </summary>
	public class GoogleServiceBase : WebServiceBase
	{
		const string AuthUrl = "https://accounts.google.com/o/oauth2/auth";
		const string TokenUrl = "https://oauth2.googleapis.com/token";
		// The code is shown in the page title ("Success code=...") for the sign-in form to read.
		const string RedirectUrl = "urn:ietf:wg:oauth:2.0:oob";

		protected GoogleSyncContext m_context;
		protected string SyncTitle;
		DateTime m_accessTokenExpires;

		public GoogleServiceBase(string refreshToken)
		{
			RefreshToken = refreshToken;
		}

		protected GoogleServiceBase(GoogleSyncContext context)
			: this(context.Account != null ? context.Account.Password : null)
		{
			m_context = context;
		}

		public static string ClientId { get { return Configuration.Instance.Settings.ProtectedSettings.Secrets.GoogleApiClientId; } }
		static string ClientSecret { get { return Configuration.Instance.Settings.ProtectedSettings.Secrets.GoogleApiClientSecret; } }

		public string AccessToken { get; private set; }
		public string RefreshToken { get; private set; }

		public static string MakeAuthorizationUrl(GoogleScope scopes)
		{
			return AuthUrl + "?response_type=code&access_type=offline&client_id=" + HttpUtility.UrlEncode(ClientId)
				+ "&redirect_uri=" + HttpUtility.UrlEncode(RedirectUrl) + "&scope=" + HttpUtility.UrlEncode(GetScopeText(scopes));
		}

		static string GetScopeText(GoogleScope scopes)
		{
			var list = new List<string>();
			if (scopes.HasFlag(GoogleScope.Email))
				list.Add("https://mail.google.com/");
			if (scopes.HasFlag(GoogleScope.Drive))
				list.Add("https://www.googleapis.com/auth/drive");
			if (scopes.HasFlag(GoogleScope.Contacts))
				list.Add("https://www.googleapis.com/auth/contacts");
			if (scopes.HasFlag(GoogleScope.Calendar))
				list.Add("https://www.googleapis.com/auth/calendar");
			if (scopes.HasFlag(GoogleScope.Tasks))
				list.Add("https://www.googleapis.com/auth/tasks");
			if (scopes.HasFlag(GoogleScope.CloudPlatform))
				list.Add("https://www.googleapis.com/auth/cloud-platform");
			if (scopes.HasFlag(GoogleScope.Profile))
				list.Add("https://www.googleapis.com/auth/userinfo.profile https://www.googleapis.com/auth/userinfo.email");
			return string.Join(" ", list);
		}

		/// <summary>
		/// Exchanges the authorization code for the access and refresh tokens.
		/// </summary>
		public void GetAccessToken(string code, GoogleScope scopes)
		{
			// The scopes were granted with the code (MakeAuthorizationUrl); the token request does not repeat them.
			RequestToken("code=" + HttpUtility.UrlEncode(code) + "&redirect_uri=" + HttpUtility.UrlEncode(RedirectUrl) + "&grant_type=authorization_code");
		}

		/// <summary>
		/// Gets a new access token from the refresh token when there is none or it has expired.
		/// </summary>
		protected void RefreshAccessToken()
		{
			if (AccessToken != null && DateTime.UtcNow < m_accessTokenExpires)
				return;
			if (string.IsNullOrEmpty(RefreshToken))
				throw new UnauthorizedException("No Google refresh token.", null);
			try
			{
				RequestToken("refresh_token=" + HttpUtility.UrlEncode(RefreshToken) + "&grant_type=refresh_token");
			}
			catch (HttpException ex)
			{
				// A revoked or expired refresh token is answered with 400 invalid_grant (or 401).
				if (ex.StatusCode == 400 || ex.StatusCode == 401)
					throw new UnauthorizedException(ex.Message, ex);
				throw;
			}
		}

		void RequestToken(string form)
		{
			var req = CreateRequestForUri(new Uri(TokenUrl));
			req.Method = "POST";
			req.ContentType = "application/x-www-form-urlencoded";
			form += "&client_id=" + HttpUtility.UrlEncode(ClientId) + "&client_secret=" + HttpUtility.UrlEncode(ClientSecret);
			SetRequestData(req, Encoding.UTF8.GetBytes(form));
			var result = GetJsonResponse(req);
			object value;
			AccessToken = result.TryGetValue("access_token", out value) ? (string)value : null;
			if (result.TryGetValue("refresh_token", out value) && !string.IsNullOrEmpty((string)value))
				RefreshToken = (string)value;
			int expiresIn;
			// Renewed a minute early so that a request never goes out with a token about to expire.
			m_accessTokenExpires = DateTime.UtcNow.AddSeconds((result.TryGetValue("expires_in", out value) && int.TryParse((string)value, out expiresIn) ? expiresIn : 3600) - 60);
		}

		/// <summary>
		/// The signed-in user's profile (id, email, name ...).
		/// </summary>
		public Dictionary<string, object> GetUserInfo()
		{
			var req = CreateRequest("https://www.googleapis.com/oauth2/v2/userinfo");
			req.Method = "GET";
			return ReadJson(req);
		}

		/// <summary>
		/// A request to the url with the current access token.
		/// </summary>
		protected new HttpWebRequestSync CreateRequest(string url)
		{
			RefreshAccessToken();
			var req = CreateRequestForUri(new Uri(url));
			req.Headers["Authorization"] = "Bearer " + AccessToken;
			return req;
		}

		/// <summary>
		/// Sends the request and parses the JSON reply; 401 becomes UnauthorizedException.
		/// </summary>
		protected static Dictionary<string, object> ReadJson(HttpWebRequestSync req)
		{
			try
			{
				using (var resp = req.GetResponse())
				using (var reader = new System.IO.StreamReader(resp.GetResponseStream(), Encoding.UTF8))
					return JsonFactory.ParseAsDictionary(reader.ReadToEnd());
			}
			catch (HttpException ex)
			{
				if (ex.StatusCode == 401)
					throw new UnauthorizedException(ex.Message, ex);
				throw;
			}
		}

		/// <summary>
		/// Sends the JSON body with the method and parses the JSON reply.
		/// </summary>
		protected Dictionary<string, object> SendJson(string url, string method, IDictionary<string, object> body)
		{
			var req = CreateRequest(url);
			req.Method = method;
			if (body != null)
			{
				var sb = new StringBuilder();
				JsonFactory.StringifyDictionary(sb, body, true);
				req.ContentType = "application/json; charset=utf-8";
				SetRequestData(req, Encoding.UTF8.GetBytes(sb.ToString()));
			}
			return ReadJson(req);
		}
	}
}
