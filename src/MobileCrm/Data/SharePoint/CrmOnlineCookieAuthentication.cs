using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Renvaren.Data;

namespace MobileCrm.Data.SharePoint
{
	/// <summary>
	/// Signs in to a claims-based (IFD) CRM or SharePoint site through its ADFS passive (WS-Federation) flow and
	/// gives back the site's session cookies.
	/// </summary>
	public class CrmOnlineCookieAuthentication : MobileCrm.Data.WebService.WebServiceBase
	{
		readonly CookieContainer m_cookies = new CookieContainer();

		/// <summary>
		/// Opens url (redirected to the sign-in server), signs in with the forms page (and, with windowsAuth, with
		/// Windows credentials), and posts the issued token back to the site.
		/// </summary>
		public LoginResult LoginFederationCrm(string url, string userName, string password, bool windowsAuth = false)
		{
			var result = new LoginResult { ErrorCode = LoginErrorCode.UnknownError };
			ICredentials credentials = windowsAuth ? new NetworkCredential(userName, password) : null;
			Uri page;
			string html = Send(new Uri(url), null, credentials, out page);
			if (!html.Contains("wresult"))
			{
				string form = "UserName=" + HttpUtility.UrlEncode(userName) + "&Password=" + HttpUtility.UrlEncode(password) + "&AuthMethod=FormsAuthentication";
				html = Send(page, form, credentials, out page);
			}
			var action = Regex.Match(html, "<form[^>]*action=\"([^\"]*)\"", RegexOptions.IgnoreCase);
			if (!action.Success || !html.Contains("wresult"))
			{
				result.ErrorCode = LoginErrorCode.PasswordNotMatch;
				result.ErrorText = "The sign-in server did not issue a token.";
				return result;
			}
			var fields = Regex.Matches(html, "<input[^>]*name=\"([^\"]*)\"[^>]*value=\"([^\"]*)\"", RegexOptions.IgnoreCase).Cast<Match>()
				.Select(m => m.Groups[1].Value + "=" + HttpUtility.UrlEncode(WebUtility.HtmlDecode(m.Groups[2].Value)));
			var site = new Uri(page, WebUtility.HtmlDecode(action.Groups[1].Value));
			Send(site, string.Join("&", fields), null, out page);

			var cookies = m_cookies.GetCookies(site).Cast<Cookie>().ToDictionary(c => c.Name, c => c.Value);
			if (cookies.Count == 0)
			{
				result.ErrorText = "The site set no session cookie.";
				return result;
			}
			result.Cookies = cookies;
			result.ErrorCode = LoginErrorCode.NoError;
			return result;
		}

		/// <summary>GETs (form null) or POSTs the form, following redirects; returns the page and where it ended.</summary>
		string Send(Uri uri, string form, ICredentials credentials, out Uri responseUri)
		{
			var request = CreateRequestForUri(uri);
			request.CookieContainer = m_cookies;
			request.AllowAutoRedirect = true;
			request.Credentials = credentials;
			request.Method = form == null ? "GET" : "POST";
			if (form != null)
			{
				request.ContentType = "application/x-www-form-urlencoded";
				SetRequestData(request, Encoding.UTF8.GetBytes(form));
			}
			using (var response = GetWebResponse(request))
			using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
			{
				responseUri = response.ResponseUri ?? uri;
				return reader.ReadToEnd();
			}
		}
	}
}
