using System;
using System.Collections.Generic;
using MobileCrm.Data.WebService;

namespace MobileCrm.Data.Customization
{
	/// <summary>
	/// Self-registration of external users of an alias, through the same server endpoint as External.
	/// </summary>
	public static class ExternalUser
	{
		private const string ServiceEndpoint = "https://{0}/api/v2/mobilecrm";

		/// <summary>
		/// The registration layout the alias offers; null or empty when it offers none.
		/// </summary>
		public static string GetExternalUserRegistrationForm(string alias)
		{
			return External.Get(alias).RegistrationForm;
		}

		/// <summary>
		/// Sends the entered fields of the new entityName record; returns the first server's answer
		/// ("OK", "INACTIVE", "EXISTS", "ERROR" or a message). Throws only when every server fails.
		/// </summary>
		public static string RegisterExternalUser(string alias, string entityName, Dictionary<string, string> fields)
		{
			List<Exception> errors = null;
			var servers = Configuration.GetLicenseServers(null);
			foreach (var server in servers)
			{
				try
				{
					using (var service = new WebServiceBase())
					{
						service.Url = string.Format(ServiceEndpoint, server);
						service.IsRaw = true;
						return (string)service.Invoke("/external/register", null, (w, s) =>
						{
							w.WriteStartElement("ExternalRegisterRequest");
							WebServiceBase.WriteMobileClient(w);
							w.WriteElementString("Alias", alias);
							w.WriteElementString("EntityName", entityName);
							foreach (var field in fields)
							{
								w.WriteStartElement("Field");
								w.WriteAttributeString("Name", field.Key);
								w.WriteString(field.Value);
								w.WriteEndElement();
							}
							w.WriteEndElement();
						}, r => r.ReadElementContentAsString());
					}
				}
				catch (Exception e)
				{
					(errors ??= new List<Exception>()).Add(e);
				}
			}
			throw new AggregateException($"ExternalRegister failed. ({string.Join(",", servers)})", errors);
		}
	}
}
