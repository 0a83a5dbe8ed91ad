/*
 * Gets SharePoint login cookies and caches them in static state shared by all callers, as one
 * "Cookie" header entry. Online services use federated login. Other services try ADFS and then
 * Windows authentication, each at most once until CleanSharedCookies resets the flags. A stored
 * online failure is rethrown on later calls without a new attempt. Successful logins are kept for
 * 30 minutes.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;

namespace MobileCrm.Data.SharePoint
{
	static class SharePointAuthentication
	{
		private static Dictionary<string, string> m_federationCookie;
		private static int m_federationCookieTime;
		private static bool m_windowsAuthTested;
		private static bool m_adfsTested;
		private static Exception m_exception;

		public static Dictionary<string, string> GetCookies(ListService service)
		{
			if (m_federationCookie != null)
			{
				// 30 * 60 * 1000 = 1,800,000 ms. A cookie older than that clears all shared state,
				// so the failed flags and the stored error are reset too.
				if (Environment.TickCount - m_federationCookieTime < 30 * 60 * 1000)
					return m_federationCookie;
				CleanSharedCookies();
			}

			// The lock serializes the login attempts, but the cache check above runs outside it.
			lock (m_lock)
				return _GetCookies(service);
		}

		private static Dictionary<string, string> _GetCookies(ListService service)
		{
			LoginResult result = null;
			string host = service.Host;
			NetworkCredential nc = (NetworkCredential)service.Credentials;
			if (service.IsOnline)
			{
				// A failed online login is kept and rethrown, so later callers don't repeat a
				// rejected login.
				if (m_exception != null)
					throw m_exception;

				using (var srv = new FederatedAuthenticationService())
				{
					try
					{
						result = srv.Login(host, nc.UserName, nc.Password, service.Log);
					}
					catch (RenvarenSoapException ex)
					{
						m_exception = new RenvarenSoapException("SharePoint Online login failed:" + ex.Message) { ExtendedMessage = ex.ExtendedMessage };
						throw m_exception;
					}

					if (result.ErrorCode == LoginErrorCode.NoError)
					{
						SetFederationCookies(result);
						return m_federationCookie;
					}
					else
					{
						string message = "SharePoint Online login failed";
						if (result.ErrorCode != LoginErrorCode.UnknownError)
							message += ": " + result.ErrorCode;
						if (!string.IsNullOrEmpty(result.ErrorText))
							message += ": " + result.ErrorText;
						m_exception = new InvalidOperationException(message);
						throw m_exception;
					}
				}
			}

			StringBuilder errors = new StringBuilder();
			// ADFS is skipped after its first try, even a failed one, until the state is cleaned.
			if (service.IsAdfs && !m_adfsTested)
			{
				m_adfsTested = true;
				try
				{
					using (var srv = new CrmOnlineCookieAuthentication())
					{
						string userName = !string.IsNullOrEmpty(nc.Domain) ?
							nc.Domain + "\\" + nc.UserName :
							nc.UserName;

						result = srv.LoginFederationCrm(host + "/_trust/", userName, nc.Password, true);
					}
				}
				catch (Exception ex)
				{
					errors.Append("Tried CrmOnlineCookieAuthentication with this error: ").AppendLine(ex.GetExtendedMessage(false));
				}
			}

			if (result == null || result.ErrorCode != LoginErrorCode.NoError)
			{
				if (!m_windowsAuthTested)
				{
					m_windowsAuthTested = true;
					try
					{
						string serviceUrl = service.Url.Substring(host.Length);
						using (var srv = new WindowsAuthenticationService())
						{
							LoginResult windowsAuthResult = srv.Login(host, serviceUrl, nc, service.Log);
							// A failed Windows result replaces the ADFS result only when ADFS
							// threw and left it null.
							if (windowsAuthResult.ErrorCode == LoginErrorCode.NoError || result == null)
								result = windowsAuthResult;
						}
					}
					catch (Exception ex)
					{
						errors.Append("Tried WindowsAuthenticationService with this error: ").AppendLine(ex.GetExtendedMessage(false));
					}
				}
			}

			if (result != null && result.ErrorCode == LoginErrorCode.NoError)
			{
				SetFederationCookies(result);
			}
			else if (errors.Length > 0)
			{
				service.Log(errors.ToString(), null);
			}

			// Can return null when every attempt failed.
			return m_federationCookie;
		}

		/// <summary>
		/// Joins the cookies as "k1=v1; k2=v2" and restarts the 30-minute age.
		/// </summary>
		private static void SetFederationCookies(LoginResult r)
		{
			StringBuilder info = new StringBuilder();
			foreach (var kp in r.Cookies)
			{
				if (info.Length > 0)
					info.Append("; ");
				info.Append(kp.Key);
				info.Append("=");
				info.Append(kp.Value);
			}

			m_federationCookie = new Dictionary<string, string>();
			m_federationCookie["Cookie"] = info.ToString();
			m_federationCookieTime = Environment.TickCount;
		}

		public static void CleanSharedCookies()
		{
			m_federationCookie = null;
			m_windowsAuthTested = false;
			m_adfsTested = false;
			m_exception = null;
		}

		static object m_lock = new object();
	}
}
