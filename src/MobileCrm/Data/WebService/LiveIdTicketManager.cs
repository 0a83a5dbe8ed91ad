// Stand-in for the Windows Live ID device registration and ticket service (login.live.com device
// credentials), a retired sign-in service: the two sign-in calls refuse with NotSupportedException.
using System;

namespace MobileCrm.Data.WebService
{
	/// <summary>
	/// Windows Live ID helpers of the CRM Online (Passport) sign-in, and the XML escaping of the values put
	/// into its security headers.
	/// </summary>
	public static class LiveIdTicketManager
	{
		public enum LiveIdEnvironment
		{
			PROD,
			INT,
		}

		/// <summary>Escapes &lt; &gt; &amp; &quot; and &apos;; null stays null.</summary>
		public static string XmlEncode(string value)
		{
			return Renvaren.Data.HttpUtility.XmlEncode(value);
		}

		/// <summary>Registers the device with Windows Live ID (CrmOnlineDeviceToken of settings).</summary>
		public static void IssueDeviceToken(LoginInfo settings)
		{
			throw new NotSupportedException("Windows Live ID device registration is no longer available.");
		}

		/// <summary>The Passport ticket of login for the partner site and policy.</summary>
		public static string RetrieveTicket(SimpleLoginInfo login, string partner, string policy, LiveIdEnvironment environment)
		{
			throw new NotSupportedException("Windows Live ID tickets are no longer available.");
		}
	}
}
