/*
 * Builds the login for an XRM organization paired with a Salesforce organization, plus Fetch and
 * FetchRequestParams helpers that mark Salesforce paging mode. The constructor normalizes the
 * Salesforce URL and keeps the hash delegate; GetXrmOrganizationLogin then derives user name,
 * organization name and password from that data, leaving the server URL to a subclass.
 */
using System;
using MobileCrm.Data.FetchXml;
using System.Text;

namespace MobileCrm.Data.WebService.Salesforce
{
	internal static class SalesforceFetchExtensions
	{
		public static bool HasSalesforcePaging(this Fetch fetch)
		{
			// A Fetch with both page and count null denotes Salesforce paging, the state
			// SetSalesforcePaging produces.
			return fetch.Page == null && fetch.Count == null;
		}

		public static void SetSalesforcePaging(this Fetch fetch)
		{
			fetch.Page = fetch.Count = null;
		}

		public static bool HasSalesforcePaging(this FetchRequestParams ctx)
		{
			// Page 1 with an int.MaxValue page size is the marker that
			// CreateFetchParamsWithSfPaging creates.
			return ctx.Page == 1 && ctx.PageSize == int.MaxValue;
		}

		public static FetchRequestParams CreateFetchParamsWithSfPaging()
		{
			// this is a special case combination that triggers Salesforce special paging mode
			return new FetchRequestParams { Page = 1, PageSize = int.MaxValue };
		}
	}

	public abstract class SalesforceOrganizationBase : ExternalOrganization
	{
		private readonly Func<string, byte[], byte[], byte[]> _hashMethod;
		private readonly string _sfPartXrmOrganizationName;

		protected SalesforceOrganizationBase(string sfOrganizationUrl, string sfOrganizationId, string sfOrganizationName, string sfPartXrmOrganizationName, Func<string, byte[], byte[], byte[]> hashMethod)
			: base(sfOrganizationUrl, sfOrganizationName, hashMethod)
		{
			// The sanitized URL is stored and later hashed into the password, while the base
			// constructor receives the raw URL.
			OrganizationUrl = SanitizeOrganizationUrl(sfOrganizationUrl);
			OrganizationId = sfOrganizationId;
			ExternalOrganizationName = sfOrganizationName;

			_hashMethod = hashMethod;
			_sfPartXrmOrganizationName = sfPartXrmOrganizationName;
		}

		public string OrganizationUrl { get; }
		public string OrganizationId { get; }
		public string ExternalOrganizationName { get; }

		public SimpleLoginInfo GetXrmOrganizationLogin(LoginInfo loginInfo, bool bForAdmin)
		{
			string defaultXrmUserName = GetDefaultXrmUserName(ExternalOrganizationName, loginInfo.UserName, bForAdmin);
			return new SimpleLoginInfo
			{
				CrmOrganization = GetXrmOrganizationName(ExternalOrganizationName, _sfPartXrmOrganizationName),
				UserLogin = defaultXrmUserName,
				UserName = defaultXrmUserName,
				Url = GetXrmServerUrl(loginInfo),
				Password = GetXrmPassword(OrganizationUrl, "<PASSPHRASE_PLACEHOLDER>", _hashMethod)
			};
		}

		protected abstract string GetXrmServerUrl(LoginInfo loginInfo);

		private static string GetDefaultXrmUserName(string sfOrgName, string userName, bool bForAdmin)
		{
			// Admins get the organization name with slashes removed plus a fixed suffix, so "a/b"
			// yields "ab" then the suffix; others keep their own user name.
			return bForAdmin ? sfOrgName.Replace("/", string.Empty) + "@crm-admin.example" : userName;
		}

		private static string GetXrmOrganizationName(string sfOrgName, string sfPartXrmOrganizationName)
		{
			// The Salesforce name, minus whatever XrmOrgNameRegex matches, is joined with the
			// configured suffix part.
			return XrmOrgNameRegex.Replace(sfOrgName, string.Empty) + sfPartXrmOrganizationName;
		}

		private static string GetXrmPassword(string orgUrl, string passPhrase, Func<string, byte[], byte[], byte[]> hashMethod)
		{
			// One trailing slash is dropped so URLs with and without it give the same password;
			// the hash result is returned Base64-encoded.
			string trimmedOrgUrlString = orgUrl.EndsWith("/") ? orgUrl.Remove(orgUrl.Length - 1) : orgUrl;
			byte[] orgUrlBytes = Encoding.UTF8.GetBytes(trimmedOrgUrlString);
			return Convert.ToBase64String(hashMethod(passPhrase, orgUrlBytes, Encoding.UTF8.GetBytes("<SALT_PLACEHOLDER>")));
		}

		private static string SanitizeOrganizationUrl(string url)
		{
			int pos = url.IndexOf("/services", StringComparison.Ordinal);
			if (pos > 0)
			{
				url = url.Substring(0, pos);
			}
			// The scheme check ignores case, and an existing http or https prefix is kept.
			if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
			{
				url = "https://" + url;
			}
			return url;
		}
	}
}
