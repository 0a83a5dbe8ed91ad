/*
 * Presents a web sign-in page for an external service and takes the OAuth authorization code it
 * returns. The code arrives either when the embedded browser loads the redirect URL, or as the
 * query of the app's own launch URL. The base form cuts the code or error text out of the URL. It
 * then calls the subclass's ResolveTokenFromService on a worker thread and reports back on the UI
 * thread. Subclasses override that one method to trade the code with their service and may close
 * the form with their own value. The Google form instead reads the code from the page title and
 * runs its own exchange.
 */
using System;
using System.Threading;
using MobileCrm.Data;
using Renvaren.UI;

namespace MobileCrm.UI
{
	public partial class BaseOAuthCodeReceiverForm : OAuthCodeReceiverForm
	{
		/// <summary>
		/// Prefix that a loaded URL must start with to count as the service's response; also
		/// prepended to launch queries.
		/// </summary>
		private string m_redirectUrl;
		/// <summary>
		/// Used only in the default error message when no code is found.
		/// </summary>
		private string m_serviceName;

		public OAuthToken Token { get; protected set; }
		public string UserName { get; protected set; }
		public Func<string, IDisposable> ShowWait { get; set; }
		/// <summary>The state value sent with the authorization request.</summary>
		public string AuthenticationStateToken { get; protected set; }

		public BaseOAuthCodeReceiverForm(string serviceName, string url, string redirectUrl = "https://www.crm-vendor.example/oauth.html")
			: base(url)
		{
			m_serviceName = serviceName;
			m_redirectUrl = redirectUrl;
		}

		public string RedirectUrl
		{
			get { return m_redirectUrl; }
			// The old value must be encoded and replaced in AuthorizationUrl before the field
			// changes, because the getter still returns the old URL at that point.
			set
			{
				string oldUrl = Renvaren.Data.HttpUtility.UrlEncode(RedirectUrl);
				string newUrl = Renvaren.Data.HttpUtility.UrlEncode(value);

				AuthorizationUrl = AuthorizationUrl.Replace(oldUrl, newUrl);
				m_redirectUrl = value;
			}
		}

		/// <summary>
		/// Fires for every page the browser loads, so sign-in pages pass through untouched until
		/// one starts with the redirect URL (ordinal, case-sensitive).
		/// </summary>
		protected override void OnDocumentLoaded(object sender, DocumentLoadedEventArgs e)
		{
			string url = e.Url;
			if (url != null && url.StartsWith(m_redirectUrl, StringComparison.Ordinal))
			{
				var js = (IJavascriptBridge)sender;
				// Unhooked before handling so a reload of the redirect page cannot start a second
				// token exchange.
				js.DocumentLoaded -= OnDocumentLoaded;

				HandleResponseUrl(url, SetCodeAndClose);
			}
		}

		public void HandleResponseUrl(string url, Action<string> completed)
		{
			string errorMsg = "No code for token received from " + m_serviceName;
			var serviceResponseMarker = url.IndexOf("?");
			if (serviceResponseMarker > 0)
			{
				var codeMarker = url.IndexOf("code=", serviceResponseMarker);
				if (codeMarker >= 0)
				{
					var codeStart = codeMarker + "code=".Length;
					var codeEnd = url.IndexOf('&', codeStart);
					if (codeEnd < 0)
						codeEnd = url.Length;

					string code = url.Substring(codeStart, codeEnd - codeStart);
					ResolveToken(code, completed);
					return;
				}

				// Searching resumes after '?'. The description is taken to the end of the URL,
				// with only '+' and "%20" turned back into spaces.
				serviceResponseMarker = url.IndexOf("error_description=", serviceResponseMarker);
				if (serviceResponseMarker >= 0)
				{
					errorMsg = url.Substring(serviceResponseMarker + "error_description=".Length);
					errorMsg = errorMsg.Replace('+', ' ').Replace("%20", " ");
				}
			}

			// No code was found, so the failure is reported through Error and completed gets null.
			Error = errorMsg;
			completed(null);
		}

		/// <summary>
		/// Tells whether a launch query (the part after '?' of the app's own URL) carries an OAuth
		/// response: an authorization code or an error.
		/// </summary>
		public static bool IsResponseUriQuery(string query)
		{
			// Matches "code=" or "error=" only at the start or after '&'. For example,
			// "state=x&code=abc" is true and "xcode=abc" is false.
			return query != null && (query.StartsWith("code=", StringComparison.Ordinal) || query.Contains("&code=")
				|| query.StartsWith("error=", StringComparison.Ordinal) || query.Contains("&error="));
		}

		/// <summary>
		/// Handles the response that came back to the app's own URL (RedirectUrl) as a launch query.
		/// </summary>
		public void HandleResponseUrlQuery(string query, Action<string> completed)
		{
			// Rebuilds a full redirect URL so HandleResponseUrl finds the '?' past index 0 and
			// parses the query the same way.
			HandleResponseUrl(m_redirectUrl + "?" + query, completed);
		}

		/// <summary>
		/// Runs on a worker thread. It may set Token and UserName, may close the form through
		/// SetCodeAndClose, and reports failure by throwing.
		/// </summary>
		protected virtual void ResolveTokenFromService(string code)
		{ }

		/// <summary>
		/// Trades the code for the token on a worker thread while the wait indicator shows, then
		/// completes with the service's code, else the code itself; a failure is kept in Error and
		/// completes with null. completed runs on the UI thread.
		/// </summary>
		void ResolveToken(string code, Action<string> completed)
		{
			// The wait indicator is optional; with no ShowWait callback the exchange runs with
			// nothing shown.
			var wait = ShowWait != null ? ShowWait(Localization.Get("Msg.Loading")) : null;
			ThreadPool.QueueUserWorkItem(_ =>
			{
				string result;
				try
				{
					ResolveTokenFromService(code);
					// Code is read after the service call. If it is still null, the subclass
					// supplied no value of its own and the raw authorization code is passed on;
					// otherwise the UI step uses Code.
					result = Code == null ? code : null;
				}
				catch (Exception ex)
				{
					// Only the message is kept; completed then receives null unless Code was
					// already set.
					Error = ex.Message;
					result = null;
				}
				m_form.InvokeOnUIThread(r =>
				{
					if (wait != null)
						wait.Dispose();
					// A service that already closed the form with its own code is not closed again.
					if (Code == null || !completed.Equals((Action<string>)SetCodeAndClose))
						completed(Code ?? (string)r);
				}, result);
			});
		}
	}

	public class DynamicsAuthorizationForm : BaseOAuthCodeReceiverForm
	{
		private bool m_isExternal;
		private string m_authority;
		private bool m_isOpenId;
		private string m_organizationUrl;

		public DynamicsAuthorizationForm(string orgUrl, bool forceLogin, bool isExternal, string authority)
			: base("Dynamics CRM", Data.WebService.Crm2011.CrmService2011.MakeAuthorizationUrl(orgUrl, forceLogin, isExternal, authority, isExternal && authority != null, "YOUR_DYNAMICS_CLIENT_ID"), "https://www.crm-vendor.example/oauth.html")
		{
			// The organization URL is kept for the token request, which must target the same
			// organization as the authorization URL.
			m_organizationUrl = orgUrl;
			m_isExternal = isExternal;
			m_authority = authority;
			// Same expression as the one passed to MakeAuthorizationUrl, so the authorization
			// request and the token request agree on the OpenID mode.
			m_isOpenId = isExternal && authority != null;
		}

		protected override void ResolveTokenFromService(string code)
		{
			using (var service = new Data.WebService.Crm2011.CrmService2011())
			{
				// Sets Token but never calls SetCodeAndClose, so ResolveToken completes with the
				// raw code.
				Token = service.GetAccessToken(code, m_organizationUrl, RedirectUrl, m_isExternal, m_authority, m_isOpenId, "YOUR_DYNAMICS_CLIENT_ID");
				UserName = Token.UserName;
			}
		}
	}

	public class DalveToAuthorizationForm : BaseOAuthCodeReceiverForm
	{
		private string m_organizationUrl;
		private string m_authority;
		private bool m_isExternal;

		public DalveToAuthorizationForm(string orgUrl, bool forceLogin, bool isExternal, string authority)
			: base("Example CRM", Data.WebService.Crm2011.CrmService2011.MakeAuthorizationUrl("https://crm-vendor.example/cloud", forceLogin, isExternal, authority == "login.microsoftonline.com" ? null : authority, true, "YOUR_CLOUD_CRM_CLIENT_ID"), "https://www.crm-vendor.example/oauth.html")
		{
			m_organizationUrl = orgUrl;
			m_isExternal = isExternal;
			// The default sign-in host is replaced with null, as in the constructor's URL, so both
			// requests use the same authority.
			m_authority = authority == "login.microsoftonline.com" ? null : authority;
		}

		protected override void ResolveTokenFromService(string code)
		{
			using (var service = new Data.WebService.Crm2011.CrmService2011())
			{
				Token = service.GetAccessToken(code, "https://crm-vendor.example/cloud", RedirectUrl, m_isExternal, m_authority, true, "YOUR_CLOUD_CRM_CLIENT_ID");
				UserName = Token.UserName;
			}
		}
	}

	public class GoogleAuthorizationForm : OAuthCodeReceiverForm
	{
		const Data.Google.GoogleScope RequestScopes = Data.Google.GoogleScope.Edit | Data.Google.GoogleScope.Profile;

		public string GoogleId { get; private set; }
		public string GoogleEmail { get; private set; }

		public GoogleAuthorizationForm()
			: base(Data.Google.GoogleServiceBase.MakeAuthorizationUrl(RequestScopes))
		{
			ExplicitUserAgent = "Example Mobile CRM";
		}

		protected override void OnDocumentLoaded(object sender, DocumentLoadedEventArgs e)
		{
			var jsbridge = (IJavascriptBridge)sender;
			// The code is read from the page title rather than from the URL.
			CheckDocumentTitle(jsbridge, true);
		}

		private void CheckDocumentTitle(IJavascriptBridge jsbridge, bool allowRetry = true)
		{
			jsbridge.InvokeScript("document.title", result =>
			{
				var title = result as string;
				if (!string.IsNullOrEmpty(title))
				{
					// 13 is the length of "Success code=", so the substring is the text that
					// follows that prefix.
					if (title.StartsWith("Success code="))
					{
						jsbridge.DocumentLoaded -= OnDocumentLoaded;
						var code = title.Substring(13);
						ResolveUserName(code);
					}
				}
			});
		}

		private void ResolveUserName(string code)
		{
			// Disposed on the UI thread once the exchange has finished, whether it succeeded or
			// failed.
			var wait = m_form.ShowLocalizedWait("Msg.Loading");

			new Thread(() =>
			{
				string error = null;
				string refreshToken = null;
				try
				{
					using (var service = new Data.Google.GoogleServiceBase(null))
					{
						service.GetAccessToken(code, RequestScopes);
						var user = service.GetUserInfo();
						// Both fields are needed; if either is missing, the attempt is treated as
						// an error and nothing is stored.
						if (user.ContainsKey("id") && user.ContainsKey("email"))
						{
							refreshToken = service.RefreshToken;
							GoogleId = (string)user["id"];
							GoogleEmail = (string)user["email"];
						}
						else
						{
							error = "Failed to retrieve profile info";
						}
					}
				}
				catch (Exception ex)
				{
					error = ex.ToString();
				}

				// The UI callback is skipped when m_form is null.
				if (m_form != null)
				{
					m_form.InvokeOnUIThread(_ =>
					{
						wait.Dispose();
						if (!string.IsNullOrEmpty(error))
						{
							// On error the message is shown and the form stays open, without
							// closing.
							m_form.SayText("Exception: " + error);
							return;
						}
						// The form closes with the refresh token, not the access code.
						SetCodeAndClose(refreshToken);
					}, null);
				}
			}).Start();
		}
	}

	public class DropBoxAuthorizationForm : BaseOAuthCodeReceiverForm
	{
		/// <summary>
		/// The same value goes into the authorization URL, the base redirect prefix and the token
		/// request, so all three match.
		/// </summary>
		const string RedirectFakeUrl = "https://www.dropbox.com/1/oauth2/redirect_receiver";

		public DropBoxAuthorizationForm()
			: base("DropBox", GenerateUrl(), RedirectFakeUrl)
		{
		}

		protected override void ResolveTokenFromService(string code)
		{
			using (var service = new Data.Integration.DropBox.DropBoxService())
			{
				service.AccessToken = service.GetAccessToken(code, "YOUR_DROPBOX_CLIENT_ID", "YOUR_DROPBOX_CLIENT_SECRET", RedirectFakeUrl);
				var name = service.GetUserName();
				if (string.IsNullOrEmpty(name))
					throw new Exception("Cannot query user info");

				UserName = name;
				// Closes with the access token. ResolveToken then sees Code set and does not close
				// the form again.
				SetCodeAndClose(service.AccessToken);
			}
		}

		private static string GenerateUrl()
		{
			string clientId = "YOUR_DROPBOX_CLIENT_ID";
			return string.Format(System.Globalization.CultureInfo.InvariantCulture, "https://www.dropbox.com/1/oauth2/authorize?response_type=code&redirect_uri={0}&client_id={1}&force_reapprove=true", RedirectFakeUrl, clientId);
		}
	}

	public class OneDriveAuthorizationForm : BaseOAuthCodeReceiverForm
	{
		public OneDriveAuthorizationForm()
			: base("OneDrive", Data.Integration.OneDrive.OneDriveService.CreateUrlForAuthorizationCode("files.readwrite.all offline_access"), "https://login.live.com/oauth20_desktop.srf")
		{
		}

		protected override void ResolveTokenFromService(string code)
		{
			using (var service = new Data.Integration.OneDrive.OneDriveService())
			{
				service.AccessToken = service.GetAccessToken(code);
				var name = service.GetUserName();
				if (string.IsNullOrEmpty(name))
					throw new Exception("Cannot query user info");

				UserName = name;
				// Closes with the refresh token rather than the access token.
				SetCodeAndClose(service.RefreshToken);
			}
		}
	}

	public class BoxAuthorizationForm : BaseOAuthCodeReceiverForm
	{
		public BoxAuthorizationForm()
			: base("Box", Data.Integration.Box.BoxService.CreateUrlForAuthorizationCode(), "https://www.crm-vendor.example/oauth.html")
		{
		}

		protected override void ResolveTokenFromService(string code)
		{
			using (var service = new Data.Integration.Box.BoxService())
			{
				// The value from GetRefreshToken is assigned to AccessToken before the user
				// lookup; the form then closes with service.RefreshToken.
				service.AccessToken = service.GetRefreshToken(code);
				var name = service.GetUserName();
				if (string.IsNullOrEmpty(name))
					throw new Exception("Cannot query user info");

				UserName = name;
				SetCodeAndClose(service.RefreshToken);
			}
		}
	}

	public class UniversignAuthorizationForm : BaseOAuthCodeReceiverForm
	{
		public UniversignAuthorizationForm()
			: base("Universign", Data.Integration.Universign.UniversignService.CreateUrlForAuthorizationCode(), "https://www.crm-vendor.example/oauth.html")
		{
		}

		protected override void ResolveTokenFromService(string code)
		{
			using (var service = new Data.Integration.Universign.UniversignService())
			{
				service.AccessToken = service.GetAccessToken(code, "YOUR_UNIVERSIGN_CLIENT_ID", "YOUR_UNIVERSIGN_CLIENT_SECRET", "https://www.crm-vendor.example/oauth.html");
				var name = "Signed in";
				if (string.IsNullOrEmpty(name))
					throw new Exception("Cannot query user info");

				UserName = name;
				SetCodeAndClose(service.AccessToken);
			}
		}
	}

	public class DocusignAuthorizationForm : BaseOAuthCodeReceiverForm
	{
		public string Refresh { get; private set; }

		public DocusignAuthorizationForm()
			: base("Docusign", Data.Integration.Docusign.DocusignService.CreateUrlForAuthorizationCode(), "https://www.crm-vendor.example/oauth.html")
		{
		}

		protected override void ResolveTokenFromService(string code)
		{
			using (var service = new Data.Integration.Docusign.DocusignService())
			{
				// The exchange result is stored in RefreshToken, and the user lookup is given
				// service.AccessToken.
				service.RefreshToken = service.GetAccessToken(code, Data.Integration.Docusign.DocusignService.IntegratorKey, Data.Integration.Docusign.DocusignService.SecretKey, "https://www.crm-vendor.example/oauth.html");
				var name = service.GetUserName(service.AccessToken);
				if (string.IsNullOrEmpty(name))
					throw new Exception("Cannot query user info");

				UserName = name;
				SetCodeAndClose(service.RefreshToken);
			}
		}
	}
}
