/*
 * Builds the login for an XRM organization from an external organization's URL and name. The
 * public constructor normalizes the URL and stores the name and an injected hash function.
 * GetXrmOrganizationLogin builds a SimpleLoginInfo on its first call and caches it: the
 * organization name is the external name reduced to letters and digits, the user name comes from
 * the name, the server comes from the configured environment, and the password is the Base64 of
 * the hash of the URL. Subclasses can use the name-only constructor and override the virtual
 * steps.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using Renvaren.Common;
using Renvaren.Data;
using MobileCrm.Data;
using MobileCrm.Data.WebService.Crm2011;
using System.Text.RegularExpressions;

namespace MobileCrm.Data.WebService
{
	public class ExternalOrganization
	{
		private readonly string _extOrganizationUrl;
		private readonly string _extOrganizationName;
		private readonly Func<string, byte[], byte[], byte[]> _hashMethod;
		private SimpleLoginInfo _xrmOrganizationLogin;

		/// <summary>
		/// The configured URL picks the environment: a development marker is checked first, then a
		/// beta marker, and anything else counts as production. Within each environment the sandbox
		/// flag picks the test server.
		/// </summary>
		private string GetXrmServerUrl()
		{
			if (Configuration.Instance.Settings.Url.Contains("devserver."))
			{
				if (!Configuration.Instance.Settings.IsConnectedToSalesforceSandbox)
				{
					return "https://salesforce.crm-dev.example";
				}
				return "https://salesforce-test.crm-dev.example";
			}
			if (Configuration.Instance.Settings.Url.Contains("betaserver."))
			{
				if (!Configuration.Instance.Settings.IsConnectedToSalesforceSandbox)
				{
					return "https://beta-salesforce.crm-dev.example";
				}
				return "https://beta-salesforce-test.crm-dev.example";
			}
			if (!Configuration.Instance.Settings.IsConnectedToSalesforceSandbox)
			{
				return "https://salesforce.crm-prod.example";
			}
			return "https://salesforce-test.crm-prod.example";
		}

		public ExternalOrganization(string extOrganizationUrl, string extOrganizationName, Func<string, byte[], byte[], byte[]> hashMethod)
		{
			// The URL is normalized once here, so OrganizationUrl and the password hash both see
			// the scheme-prefixed form.
			_extOrganizationUrl = SanitizeOrganizationUrl(extOrganizationUrl);
			_extOrganizationName = extOrganizationName;
			_hashMethod = hashMethod;
		}

		/// <summary>
		/// This leaves the URL and the hash function null. A subclass built this way must override
		/// GetXrmPassword, because the base version reads both.
		/// </summary>
		protected ExternalOrganization(string extOrganizationName)
		{
			_extOrganizationName = extOrganizationName;
		}

		protected string ExternalOrganizationName => _extOrganizationName;

		public virtual SimpleLoginInfo GetXrmOrganizationLogin(LoginInfo loginInfo, bool bForAdmin)
		{
			return GetXrmOrganizationLogin(loginInfo.UserName, bForAdmin);
		}

		public virtual SimpleLoginInfo GetXrmOrganizationLogin(string externalUserName, bool isOracleLogin)
		{
			bool bForAdmin = isOracleLogin;
			// The login is built only on the first call and returned unchanged afterwards, so
			// later calls with another user name or flag still get the first result.
			if (_xrmOrganizationLogin == null)
			{
				_xrmOrganizationLogin = new SimpleLoginInfo {CrmOrganization = OrganizationName, 
					UserLogin = GetDefaultXrmUserName(externalUserName, bForAdmin), 
					UserName = GetDefaultXrmUserName(externalUserName, bForAdmin), 
					Url = GetXrmServerUrl(), 
					Password = GetXrmPassword()};
			}
			return _xrmOrganizationLogin;
		}

		protected virtual string GetXrmPassword()
		{
			return GetXrmPassword(string.Empty);
		}

		protected string GetXrmPassword(string passPhrase)
		{
			var crmUrl = _extOrganizationUrl.EndsWith("/") ? _extOrganizationUrl.Remove(_extOrganizationUrl.Length - 1) : _extOrganizationUrl; 
			var extBytes = Encoding.UTF8.GetBytes(crmUrl);
			var pass = Convert.ToBase64String(_hashMethod(passPhrase,
				extBytes,
				new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 }
				));
			return pass;
		}

		protected virtual string GetDefaultXrmUserName(string userName, bool bForAdmin)
		{
			// Both arguments are ignored. Example: the name "a/b" gives "ab" followed by the fixed
			// domain suffix.
			return _extOrganizationName.Replace("/", string.Empty) + "@crm-dev.example";
		}

		protected virtual string GetXrmOrganizationName(string externalOrganizationName)
		{
			// Example: "My Org-1" becomes "MyOrg1".
			return XrmOrgNameRegex.Replace(externalOrganizationName, string.Empty);
		}

		protected virtual string SanitizeOrganizationUrl(string url)
		{
			if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
			{
				url = "https://" + url;
			}
			return url;
		}

		public string OrganizationUrl
		{
			get
			{
				return _extOrganizationUrl;
			}
		}

		public string OrganizationName
		{
			get
			{
				return GetXrmOrganizationName(_extOrganizationName);
			}
		}

		/// <summary>
		/// Shared by all instances; it matches every character that is not an ASCII letter or
		/// digit.
		/// </summary>
		protected static readonly Regex XrmOrgNameRegex = new Regex("[^a-zA-Z0-9]");
	}
}
