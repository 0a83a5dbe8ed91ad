/*
 * Turns custom-scheme links and relative links into absolute addresses under the server URL from
 * the login info. Each scheme has a descriptor giving the subfolder page, a fallback path, a path
 * suffix, and query rewriting rules.
 */
using System;
using System.Linq;

namespace MobileCrm.Data
{
	public static class UrlUtils
	{
		public static bool IsCustomProtocolUrl(string url)
		{
			var trimmedUrl = url.Trim();
			// The prefix match is case-sensitive and runs on the trimmed string.
			return ProtocolDescriptors.Any(it => trimmedUrl.StartsWith(it.Protocol));
		}

		public static bool IsRelativeUrl(string url)
		{
			// Resolves the link against a dummy host "_". A relative "forms/a" gives host "_",
			// while an absolute link keeps its own host.
			var uri = new Uri(new Uri("http://_"), url);
			return uri.Host == "_";
		}

		public static string ResolveExternalUrl(string url, SimpleLoginInfo loginInfo)
		{
			var trimmedUrl = url.Trim();
			var descriptor = ProtocolDescriptors.FirstOrDefault(it => trimmedUrl.StartsWith(it.Protocol));
			if (descriptor == null && IsRelativeUrl(url))
				descriptor = RelativeUrlDescriptor;
			if (descriptor == null)
				return url;

			// the code for resolving both relative and full URLs is quite simple
			var uri = new Uri(loginInfo.Url);
			var baseUri = new Uri(uri, descriptor.Relative);

			// For the relative descriptor the protocol is empty, so the whole trimmed link is the
			// parameter.
			var param = trimmedUrl.Substring(descriptor.Protocol.Length);
			if (string.IsNullOrEmpty(param))
				param = descriptor.Fallback ?? "";

			var resolved = new UriBuilder(new Uri(baseUri, param));
			if (!string.IsNullOrEmpty(descriptor.Postfix))
				resolved.Path += descriptor.Postfix;

			if (descriptor.ParamsAsData)
			{
				var query = resolved.Query ?? "";
				if (query.StartsWith("?"))
					query = query.Substring(1);
				if (!string.IsNullOrEmpty(query))
					resolved.Query = "data=" + Uri.EscapeDataString(query);
			}

			if (descriptor.AddNameParam && !string.IsNullOrEmpty(loginInfo.CrmOrganization))
			{
				var query = resolved.Query ?? "";
				if (query.StartsWith("?"))
					query = query.Substring(1);
				var delim = query.Length > 0 ? "&" : "";
				// The organization name is added after any existing query, escaped.
				resolved.Query = query + delim + "name=" + Uri.EscapeDataString(loginInfo.CrmOrganization);
			}

			return resolved.Uri.ToString();
		}

		private class ProtocolDescriptor
		{
			public string Protocol;
			public string Relative;
			public bool AddNameParam;
			public bool ParamsAsData;
			public string Postfix;
			public string Fallback;
		}

		private static readonly ProtocolDescriptor[] ProtocolDescriptors = new ProtocolDescriptor[]
		{
			new ProtocolDescriptor { Protocol = "woodford://", Relative = "WoodfordHTML/index.html", AddNameParam = true, ParamsAsData = true },
			new ProtocolDescriptor { Protocol = "inspections://", Relative = "WebInspections/index.html", AddNameParam = false, ParamsAsData = true },
			new ProtocolDescriptor { Protocol = "webapp://", Relative = "WebApp/index.html", AddNameParam = false, ParamsAsData = true },
			new ProtocolDescriptor { Protocol = "reports://", Relative = "ReportEditor/index.html", AddNameParam = false, ParamsAsData = true },
			new ProtocolDescriptor { Protocol = "admin://", Relative = "Administration/", AddNameParam = false, ParamsAsData = false, Postfix = ".aspx", Fallback = "Organization/Data" },
		};

		/// <summary>
		/// This descriptor adds nothing to the link itself, so a relative link is only made
		/// absolute against the login URL.
		/// </summary>
		private static readonly ProtocolDescriptor RelativeUrlDescriptor = new ProtocolDescriptor { Protocol = "", Relative = "", AddNameParam = false, ParamsAsData = false, Postfix = "", Fallback = "" };

	}

}
