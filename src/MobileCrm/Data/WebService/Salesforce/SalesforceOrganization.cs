using System;

namespace MobileCrm.Data.WebService.Salesforce
{
	/// <summary>
	/// The signed-in Salesforce organization: builds the REST endpoint URLs of its instance. A
	/// relative URL is the form a composite subrequest takes.
	/// </summary>
	public sealed class SalesforceOrganization : SalesforceOrganizationBase
	{
		public enum QueryUrlType
		{
			Absolute,
			Relative
		}

		public SalesforceOrganization(string sfOrganizationUrl, string sfOrganizationId, string sfOrganizationName, Func<string, byte[], byte[], byte[]> hashMethod)
			: base(sfOrganizationUrl, sfOrganizationId, sfOrganizationName, string.Empty, hashMethod)
		{
		}

		/// <summary>
		/// The companion server of the environment the settings point at (dev, beta or production),
		/// its test variant for sandbox connections; the same choice ExternalOrganization makes.
		/// </summary>
		protected override string GetXrmServerUrl(LoginInfo loginInfo)
		{
			string url = loginInfo.Url ?? string.Empty;
			bool dev = url.Contains("devserver.") || url.Contains("betaserver.");
			return "https://" + (url.Contains("betaserver.") ? "beta-" : "") + (loginInfo.IsConnectedToSalesforceSandbox ? "salesforce-test" : "salesforce") + (dev ? ".crm-dev.example" : ".crm-prod.example");
		}

		/// <summary>"/services/data/vXX.X" (relative) or the same under the instance URL.</summary>
		public string GetRestBaseUrl(string apiVersion, bool relative)
		{
			return (relative ? string.Empty : OrganizationUrl) + "/services/data/v" + apiVersion;
		}

		public string GetRestQueryUrl(string apiVersion, string soql, bool relative)
		{
			return GetRestBaseUrl(apiVersion, relative) + "/query?q=" + Uri.EscapeDataString(soql);
		}

		public string GetRestQueryUrl(string apiVersion, string soql, QueryUrlType type)
		{
			return GetRestQueryUrl(apiVersion, soql, type == QueryUrlType.Relative);
		}

		/// <summary>Batch subrequest URLs are relative to /services/data ("vXX.X/sobjects/...").</summary>
		public string GetRestSObjectUrl(string sfEntityName, string apiVersion, bool relative)
		{
			return (relative ? "v" + apiVersion : GetRestBaseUrl(apiVersion, false)) + "/sobjects/" + sfEntityName;
		}

		public string GetRestCreateUrl(string sfEntityName, string apiVersion, bool relative)
		{
			return GetRestSObjectUrl(sfEntityName, apiVersion, relative);
		}

		public string GetRestUpdateUrl(string sfEntityName, string apiVersion, string id, bool relative)
		{
			return GetRestSObjectUrl(sfEntityName, apiVersion, relative) + "/" + id;
		}

		public string GetRestDeleteUrl(string sfEntityName, string apiVersion, string id, bool relative)
		{
			return GetRestSObjectUrl(sfEntityName, apiVersion, relative) + "/" + id;
		}

		public string GetCollectionsUrl(string apiVersion, bool relative)
		{
			return GetRestBaseUrl(apiVersion, relative) + "/composite/sobjects";
		}

		public string GetCompositeUrl(string apiVersion)
		{
			return GetRestBaseUrl(apiVersion, false) + "/composite";
		}

		public string GetCompositeBatchUrl(string apiVersion)
		{
			return GetRestBaseUrl(apiVersion, false) + "/composite/batch";
		}
	}
}
