/*
 * Looks up the external sign-in setup for an alias by asking each license server in turn and
 * skipping null entries. Each attempt posts an ExternalGetRequest with the mobile client details
 * and the alias through a raw web service, then reads the XML reply into an ExternalGetResponse.
 * The first reply is returned; failures are collected and thrown together.
 */
using System;
using MobileCrm.Data.WebService;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace MobileCrm.Data.Customization
{
	public class External
	{
		/// <summary>
		/// {0} is filled with each license server entry as the host.
		/// </summary>
		private const string ServiceEndpoint = "https://{0}/api/v2/mobilecrm";

		public static ExternalGetResponse Get(string alias)
		{
			List<Exception> aggregateExceptions = null;

			var servers = Configuration.GetLicenseServers(null);
			foreach (var server in servers)
			{
				if (server == null)
				{
					continue;
				}
				try
				{
					using (var service = new WebServiceBase())
					{
						service.Url = string.Format(ServiceEndpoint, server);
						service.IsRaw = true;

						// Returning here ends the loop at the first server that answers; an
						// exception moves on to the next server.
						return (ExternalGetResponse)service.Invoke("/external/get", null, (w, s) =>
						{
							w.WriteStartElement("ExternalGetRequest");
							WebServiceBase.WriteMobileClient(w);
							w.WriteElementString("Alias", alias);
							w.WriteEndElement();
						}, (reader) =>
						{
							var serializer = new XmlSerializer(typeof(ExternalGetResponse));
							return serializer.Deserialize(reader);
						});
					}
				}
				catch (Exception e)
				{
					if (aggregateExceptions == null)
					{
						aggregateExceptions = new List<Exception>();
					}
					aggregateExceptions.Add(e);
				}
			}

			// This line is reached only if no server returned a response; the message lists every
			// server tried.
			throw new AggregateException($"ExternalGet failed. ({String.Join(",", servers)})", aggregateExceptions);
		}

		public enum IdPType
		{
			AzureAD,
			Adfs,
			Auth0,
			Hash,
			Plain,
			Anonymous,
		}

		public enum RegistrationType
		{
			None,
			Direct,
			WebService,
			Email
		}

		public class ExternalGetResponse
		{
			public IdPType IdP { get; set; }
			public string IdPConfiguration { get; set; }
			public RegistrationType Registration { get; set; }
			public string RegistrationForm { get; set; }
		}
	}
}
