/*
 * Chooses and connects the ICrmService implementation that fits a LoginInfo. Connect wraps
 * InternalConnect: organization-not-found errors pass through unchanged, and any other failure is
 * wrapped in a localized CantConnect exception. InternalConnect first settles customer-mode
 * credentials or clears the customer fields. It then tries the XRM service when the stored version
 * is 0 or the XRM value, and otherwise falls back to a loop that tries the CRM 2011 service. On
 * success it writes the detected version back into settings.CrmWebServiceVersion, which
 * GetDummyService later reads to build an unconnected instance.
 */
using System;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using MobileCrm.Data.Logging.Usage;

namespace MobileCrm.Data.WebService
{
	public class TrustAllCertificatePolicy : ICertificatePolicy
	{
		public bool CheckValidationResult (ServicePoint sp, X509Certificate cert, WebRequest req, int problem)
		{
			return true;
		}
	}

	public static class CrmServiceFactory
	{
		/// <summary>
		/// Builds a service object for the stored version without any network call. The XRM value
		/// picks Salesforce or XRM from IsConnectedToSalesforce, and values that match no case
		/// return null.
		/// </summary>
		public static ICrmService GetDummyService (LoginInfo settings)
        {
			switch (settings.CrmWebServiceVersion) {
				case 5:
					return new Crm2011.CrmService2011 ();
				case 4:
					throw new NotSupportedException ("Dynamics CRM 4.0");
				case (int)CrmWebServiceType.RenvarenXrm:
					if (settings.IsConnectedToSalesforce)
						return new Salesforce.SalesforceService ();
					else
						return new Xrm.XrmService ();
				case (int)CrmWebServiceType.OfflineDb:
					return new Offline.DatabaseService ();
			}
			return null;
		}

		public static ICrmService Connect (LoginInfo settings, Action<string, string> Log)
		{
			return Connect (settings, settings, Log);
		}

		/// <summary>
		/// The login credentials may differ from settings; the two-argument overload uses settings
		/// for both.
		/// </summary>
		public static ICrmService Connect (LoginInfo settings, SimpleLoginInfo login, Action<string, string> Log)
		{
			try {
				return InternalConnect (settings, login, Log);
			}
			catch (Xrm.XrmOrganizationNotFoundException) {
				throw;
			}
			catch (Exception ex) {
				throw new Exception (Localization.Get ("CantConnect"), ex);
			}
		}

		private static ICrmService InternalConnect (LoginInfo settings, SimpleLoginInfo login, Action<string, string> Log)
		{
			int webServiceVersion = settings.CrmWebServiceVersion;

			if (settings.IsExternalMode) {
				// create copy to avoid persisting in settings
				login = new SimpleLoginInfo (login);
				// All four external auth types are allowed here; CustomerModeLogin also fills
				// settings.CustomerId, CustomerUserId and CustomerModeProjectId.
				CustomerModeLogin (settings, login, ExternalAuthType.Standard | ExternalAuthType.Federation | ExternalAuthType.OnlineFederation | ExternalAuthType.OAuth, Log);
			} else {
				// Outside external mode, customer-mode identifiers left from an earlier external
				// login are cleared.
				settings.CustomerId = null;
				settings.CustomerUserId = null;
				settings.CustomerModeProjectId = null;
			}

			// Applied before any connection attempt, so both the XRM and the CRM 2011 paths see
			// the same setting.
			WebServiceBase.EnableCertificateValidation (settings.VerifyServerCertificate);
		
			bool tryXrm = webServiceVersion == 0 || webServiceVersion == (int)CrmWebServiceType.RenvarenXrm;
			if (tryXrm) {
				bool versionForced = webServiceVersion == (int)CrmWebServiceType.RenvarenXrm;
				// check renvaren.crm.webservice.asmx if we can use XRM service - even if original version WAS 2011 we always try to change it to XRM because it works faster, can support availability services and even allows disconnected login
				// however, if the version was forced and fail, we must continue with CRM WS

				webServiceVersion = 5; // set a default value in case it fails

				// Online URLs skip XRM entirely and go to the CRM 2011 loop with version 5.
				if (!login.IsOnlineUrl) {
					try {
						int tick = Environment.TickCount;
						var xrm = Xrm.XrmService.Connect (settings, login, Log);
						// The XRM service reports its own version, which replaces the stored one.
						settings.CrmWebServiceVersion = xrm.ServerVersion;
						UsageLogger.LogServiceOperation (UsageEventCategory.WebCalls, "XrmConnectTime", Environment.TickCount - tick);
						return xrm;
					}
					catch (System.Net.HttpException httpExc) {
						// try to find XRM service at prior location
						if (versionForced || ((httpExc.StatusCode == 401 || httpExc.StatusCode == 403 || httpExc.StatusCode == 503) && Xrm.XrmService.GetVersion (login) != null)) {
							// but if there is 401 on all place, either user/pass or OAuth
							if (settings.UserMode != UserMode.OAuth2 && httpExc.WWWAuthenticate != null && httpExc.WWWAuthenticate.StartsWith ("Bearer ")) {
								if (httpExc.WWWAuthenticate.Contains ("error=\"")) {
									Log ("XRMConnectFailed: OAuth: " + httpExc.WWWAuthenticate + "\n", null);
									throw;
								} else {
									settings.UserMode = UserMode.OAuth2;
									throw new Exception (Localization.Get ("OAuth.Required"), httpExc);
								}

							} else {
								Log ("XRMConnectFailed\n", null);
								throw;
							}
						} else {
							Log ("XRMConnectFailed: " + GetShortExceptionMessage (httpExc) + "\r\n\r\n", null);
						}
					}
					catch (Xrm.XrmOrganizationNotFoundException) {
						throw;
					}
					catch (Exception ex) {
						// A password-change demand or a forced version ends the attempt; any other
						// error is logged, and control falls through to CRM 2011.
						if (versionForced || ex is Xrm.ChangeXrmPasswordException) {
							if (ex is Xrm.ChangeXrmPasswordException) {
								Log ("XrmServerPasswordChangeRequired\n", null);
							} else {
								Log ("XRMConnectFailed\n", null);
							}
							throw;
						} else {
							Log ("XRMConnectFailed: " + GetShortExceptionMessage (ex) + "\r\n\r\n", null);
						}
					}
					// perhaps there are old location cached, but now the org website is not available
					settings.ClearCachedInfo ();
				}
			}

			ICrmService ret = null;
			Exception firstExc = null;

			// Runs at most two attempts: the first with webServiceVersion, the second with the
			// other version. A stored nonzero version allows no fallback.
			for (int i = 0; i < 2; i++) {
				try {
					int tick = Environment.TickCount;
					if (webServiceVersion == 4)
						throw new NotSupportedException ("Dynamics CRM 4.0");
					else
						ret = Crm2011.CrmService2011.Connect (settings, login, Log);

					UsageLogger.LogServiceOperation (UsageEventCategory.WebCalls, webServiceVersion == 4 ? "Crm4ConnectTime" : "Crm2011ConnectTime", Environment.TickCount - tick);
				} catch (Exception ex) {
					// if version is forced we can not fallback neither log it
					if (settings.CrmWebServiceVersion != 0) {
						Log (webServiceVersion == 4 ? "Crm4ConnectFailed\n" : "Crm2011ConnectFailed\n", null);
						throw;
					} else {
						Log ((webServiceVersion == 4 ? "Crm4ConnectFailed: " : "Crm2011ConnectFailed: ") + GetShortExceptionMessage (ex) + "\r\n\r\n", null);
					}

					// After the second failure, the first error is reported, unless the first
					// error was an InvalidOperationException, in which case the current error is
					// rethrown.
					if (i > 0) {
						// if both fails, show the first connection error
						if (firstExc is InvalidOperationException) {
							throw;
						} else {
							throw firstExc;
						}

					}

					firstExc = ex;

					// Toggles the version: 4 becomes the Crm2011 value, and anything else becomes
					// 4, which throws NotSupportedException on the next pass.
					webServiceVersion = webServiceVersion == 4 ? (int)CrmWebServiceType.Crm2011 : 4;
					// if connecting to Crm 2011 fail, maybe it is using old service
					settings.ClearCachedInfo ();
					continue; // try the other version of WS
				}
				break;
			}

			// Records the version that connected so later connects start with it.
			settings.CrmWebServiceVersion = webServiceVersion;
			return ret;
		}

		/// <summary>
		/// Builds a one-line log text. For example, a System.Net.WebException with message
		/// "Timeout" whose inner exception is an IOException gives "WebException: Timeout|
		/// IOException: …". Newlines are also replaced by "| " at every level.
		/// </summary>
		static string GetShortExceptionMessage (Exception ex)
		{
			var msg = ex.GetType ().ToString ();
			int pos = msg.LastIndexOf ('.');
			if (pos > 0)
				msg = msg.Substring (pos + 1);

			string emsg = ex.Message;
			msg = string.IsNullOrEmpty (emsg) ? msg : msg + ": " + emsg;
			if (ex.InnerException != null)
				msg += "| " + GetShortExceptionMessage (ex.InnerException);

			return msg.Replace (Environment.NewLine, "| ");
		}

		/// <summary>
		/// Builds a fresh SimpleLoginInfo from settings, fills it from the customer-mode
		/// authentication and returns it. The settings customer fields are updated as a side
		/// effect.
		/// </summary>
		internal static SimpleLoginInfo CustomerModeLogin (LoginInfo settings,ExternalAuthType authType, Action<string, string> Log)
		{
			var login = new SimpleLoginInfo (settings);
			CustomerModeLogin (settings, login, authType, Log);

			return login;
		}

		static void CustomerModeLogin (LoginInfo settings, SimpleLoginInfo userLogin, ExternalAuthType authType, Action<string, string> Log)
		{
			// The authentication result supplies the organization URL, the customer identifiers
			// and, for Standard external auth, the CRM username and password.
			var info = Customization.MobileLicenseBase.AuthenticateEx (settings, userLogin, authType, Log);
			userLogin.SetOAuthModeOverride (settings.OAuthMode);
			userLogin.OrganizationUrl = info.Url;
			// Only Standard external auth copies the returned credentials and forces Standard user
			// mode. Other types keep the user's credentials and record the auth type name, but
			// only when Crm2011AuthType is unset.
			if (settings.ExtAuthType == ExternalAuthType.Standard) {
				userLogin.UserMode = UserMode.Standard;
				userLogin.UserLogin = info.Username;
				userLogin.Password = info.Password;
			} else if (settings.Crm2011AuthType == null)
				settings.Crm2011AuthType = settings.ExtAuthType.ToString ();

			settings.CustomerId = info.CustomerId;
			settings.CustomerUserId = info.CustomerUserId;
			settings.CustomerModeProjectId = info.CustomerProjectId;
		}
	}

}
