/*
 * Obtains a mobile license, either from license servers over HTTPS or as a license record read
 * through the CRM service, deserializes it from XML into this class and checks it against the
 * current configuration and its signature. GetLicense drives the flow: reuse a cached license,
 * otherwise try each server in turn, apply extension data, validate, and cache the result when its
 * status is Valid. The cache is held in static fields shared by every caller. ValidateEntities is
 * called separately to check customization entities against the CustomEntities limit and the
 * RestrictedEntities list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;

namespace MobileCrm.Data.Customization
{
	[XmlRoot(ElementName = "MobileLicense")]
	public class MobileLicenseLegacy : MobileLicenseBase
    {
		public LicenseType Type { get; set; }
		public DateTime CreatedOn { get; set; }
		public DateTime ExpiresOn { get; set; }
		public int OrganizationLicenses { get; set; }
		public Guid OrganizationId { get; set; }
		public Guid UserId { get; set; }
		[XmlArrayItem("Url")]
		public string[] AllowedUrls { get; set; }
		[XmlArrayItem("Edition")]
		public string[] AllowedEditions { get; set; }
		public int? CustomEntities { get; set; }
		[XmlArrayItem("Entity")]
		public string[] RestrictedEntities { get; set; }
		public string Signature { get; set; }
		public string ExtensionData { get; set; }

		[XmlIgnore]
        public bool IsExpired => ExpiresOn < DateTime.UtcNow;

		[XmlIgnore]
        public LicenseStatus Status
		{
			// Only trial licenses turn into TrialExpired here. An expired Single or Volume license
			// still reports Valid, because ValidateLicense enforces expiry for those types by
			// throwing.
			get
			{
				if (Type == LicenseType.Trial && IsExpired)
					return LicenseStatus.TrialExpired;
				if (Type == LicenseType.Free)
					return LicenseStatus.Free;
				return LicenseStatus.Valid;
			}
		}

		/// <summary>
		/// Holds the last license whose status was Valid, together with the local time it was
		/// received. Both are static, so every caller shares one cache.
		/// </summary>
		private static MobileLicenseLegacy m_lastLicence;
		private static DateTime m_lastLicenceReceived;

		public static MobileLicenseLegacy GetLicense(MobileCrm.Data.WebService.ICrmService service, Configuration config, Action<string,object[]> logger)
		{
			// The cache is used only during background sync, and for at most 24 × 3600 = 86400
			// seconds. Since m_lastLicenceReceived starts at DateTime.MinValue, the first call
			// always clears it.
			if (!config.IsBackgroundSync
				|| (DateTime.Now.Subtract(m_lastLicenceReceived).TotalSeconds > 24 * 3600))
				m_lastLicence = null;

			if (m_lastLicence != null)
			{
				try
				{
					// The cached license is validated again against the current configuration. If
					// that throws or the status is not Valid, the cache is dropped and a fresh
					// fetch follows.
					m_lastLicence.ValidateLicense(config);
					if (m_lastLicence.Status == LicenseStatus.Valid)
						return m_lastLicence;
				}
				catch
				{
					// recheck license
				}
				m_lastLicence = null;
			}

			int start = Environment.TickCount;
			try
			{
				var info = config.Settings;
				MobileLicenseLegacy response = null;
				List<Exception> errors = null;

				var licenseServers = GetLicenseServers(info.LicenseServerEnvironment);
				for (int i = 0; i < licenseServers.Length; i++)
				{
					var server = licenseServers[i];
					try
					{
						// A null entry means the license is read through the CRM service rather
						// than a server. The first entry gets a 10-second timeout and later ones
						// get 180 seconds.
						if (server == null)
							response = GetOfflineLicense(service, config);
						else
							response = GetOnlineLicense(config, server, i == 0 ? 10000 : 180000); // 3 min

						if (info.LogSyncDetails)
							logger("License check #{0} succeeded. (Server:{1})\n", new object[]{i,server});
						// An online entry stops the loop even if it returned null, while an
						// offline entry that finds nothing lets the loop go on. Example: with
						// entries [a, null], if a throws, the license is read through the CRM
						// service.
						if (response != null || server != null)
							break;
					}
					catch (Exception e)
					{
						(errors ?? (errors = new List<Exception>())).Add(e);
						logger("License check #{0} failed. (Server:{1})\n{2}\n", new object[]{i,server,e.ExceptionToString()});
						// try next server or default
					}
				}

				// No license and no exceptions gives NOT FOUND. Otherwise every collected
				// exception is thrown together.
				if (response == null)
				{
					if (errors == null)
						throw new CustomizationException("LICENSE: NOT FOUND");
					throw new AggregateException("License check failed", errors);
				}

				info.ResetUsageLogger();
				// Extension data is applied before validation, so it takes effect even if
				// validation then throws.
				if (response.ExtensionData != null)
					ApplyExtensionData(config, response.ExtensionData);

				// Free licenses are returned without validation. Their status is Free, so they are
				// never cached.
				if (response.Type != LicenseType.Free)
					response.ValidateLicense(config);

				if (response.Status == LicenseStatus.Valid)
				{
					m_lastLicence = response;
					m_lastLicenceReceived = DateTime.Now;
				}

				return response;
			}
			finally
			{
				// Runs on success and on failure, so the usage logger always sees the
				// configuration change.
				MobileCrm.Data.Logging.Usage.UsageLogger.OnConfigurationChanged();
			}
		}

		public void ValidateEntities(string customizationDirectory)
		{
			if (!CustomEntities.HasValue && RestrictedEntities == null)
				return;
			var entities = Metadata.ReadMetadata(customizationDirectory).Values;
			ValidateEntities(entities);
		}

		public void ValidateEntities(System.Collections.Generic.IEnumerable<MetaEntity> entities )
		{
			if (!CustomEntities.HasValue && RestrictedEntities == null)
				return;

			bool allowed = true;
			// A null limit becomes int.MaxValue, which means no count limit.
			int customEntities = CustomEntities ?? int.MaxValue;
			// Entities carrying the Custom flag count as custom, except those whose names start
			// with the two listed prefixes.
			Func<MetaEntity, bool> isCustom = e => ((e.Attributes & MetaEntity.Flags.Custom) != 0) && !(e.Name.StartsWith("renvaren_") || e.Name.StartsWith("msdyn_"));
			if (RestrictedEntities == null || RestrictedEntities.Length == 0)
			{
				// With no restricted list, every entity flagged Custom is counted, prefixed ones
				// included.
				allowed = entities.Count(e => (e.Attributes & MetaEntity.Flags.Custom) != 0) <= customEntities;
			}
			else if (RestrictedEntities[0] == "*")
			{
				// A "*" first item means every entity must pass isCustom and the total entity
				// count must not exceed the limit.
				allowed = entities.All(isCustom) && (entities.Count() <= customEntities);
			}
			else
			{
				// Each custom entity uses up one unit of the limit, and any entity named in the
				// list fails the check. Example: with a limit of 2, the third custom entity drives
				// the count to -1 and the loop stops.
				foreach (var ent in entities)
				{
					if (isCustom(ent))
						customEntities--;

					if (customEntities < 0 || RestrictedEntities.Contains(ent.Name))
					{
						allowed = false;
						break;
					}
				}
			}

			if (!allowed)
				throw new CustomizationException("LICENSE: INSUFFICIENT");
		}

		private static MobileLicenseLegacy GetOnlineLicense(Configuration config, string server, int timeout)
		{
			var info = config.Settings;
			var url = string.Format("https://{0}/rest/v1/MobileCRM/MobileCRM", server);
			// The request carries an empty user agent. The response body is read as raw XML into
			// this class.
			using (var client = new MobileCrm.Data.WebService.WebServiceBase { Url = url, IsRaw = true, UserAgent = string.Empty, Timeout = timeout })
			{
				return (MobileLicenseLegacy)client.Invoke("/GetMobileLicenseEx", null, (writer, args) =>
				{
					writer.WriteStartElement("GetMobileLicenseEx");
					MobileCrm.Data.WebService.WebServiceBase.WriteMobileClient(writer);
					// Outside external mode the project type is always sent as "Standard".
					var mode = info.IsExternalMode ? info.UserMode.ToString() : "Standard";
					writer.WriteElementString("MobileProjectType", mode);
					writer.WriteEndElement();
				}, reader =>
				{
					var serializer = new XmlSerializer(typeof(MobileLicenseLegacy));
					return serializer.Deserialize(reader);
				});
			}
		}

		/// <summary>
		/// {0} is filled with the id attribute name. This query matches type 2 records owned by the
		/// current user, or any record of type 1 or 3; these are the Single, Trial and Volume
		/// values of LicenseType.
		/// </summary>
		private const string FetchLicense = "<fetch>\r\n\t<entity name='renvaren_mobilelicense'>\r\n\t\t<attribute name='{0}'/>\r\n\t\t<attribute name='renvaren_licensetype'/>\r\n\t\t<attribute name='renvaren_license'/>\r\n\t\t<filter type='or'>\r\n\t\t\t<filter type='and'>\r\n\t\t\t\t<condition attribute='renvaren_licensetype' operator='eq' value='2'/>\r\n\t\t\t\t<condition attribute='ownerid' operator='eq-userid'/>\r\n\t\t\t</filter>\r\n\t\t\t<condition attribute='renvaren_licensetype' operator='in'>\r\n\t\t\t\t<value>1</value>\r\n\t\t\t\t<value>3</value>\r\n\t\t\t</condition>\r\n\t\t</filter>\r\n\t</entity>\r\n</fetch>";
		/// <summary>
		/// Matches records of type 4, which is LicenseType.External.
		/// </summary>
		private const string FetchExternalLicense = "<fetch>\r\n\t<entity name='renvaren_mobilelicense'>\r\n\t\t<attribute name='{0}'/>\r\n\t\t<attribute name='renvaren_licensetype'/>\r\n\t\t<attribute name='renvaren_license'/>\r\n\t\t<filter type='and'>\r\n\t\t\t<condition attribute='renvaren_licensetype' operator='eq' value='4'/>\r\n\t\t</filter>\r\n\t</entity>\r\n</fetch>";

		private static MobileLicenseLegacy GetOfflineLicense(MobileCrm.Data.WebService.ICrmService service, Configuration config)
		{
			MobileLicenseLegacy result = null;

			// For ServerVersion 1000 the id attribute is named "id".
			var idAttr = service.ServerVersion == 1000 ? "id" : "renvaren_mobilelicenseid";
			var entity = new MetaEntity("renvaren_mobilelicense", idAttr);
			entity.Add(new MetaProperty(idAttr, Renvaren.Common.CrmType.UniqueIdentifier));
			entity.Add(new MetaProperty("renvaren_licensetype", Renvaren.Common.CrmType.Integer));
			entity.Add(new MetaProperty("renvaren_license", Renvaren.Common.CrmType.String));
			var fetchXml = string.Format(config.Settings.IsExternalMode ? FetchExternalLicense : FetchLicense, idAttr);
			var licenses = MobileCrm.Data.WebService.ICrmServiceHelper.ExecuteFetch(service, entity, fetchXml);
			// Only the first record returned is used. An empty or non-string license field gives
			// null.
			var license = licenses.FirstOrDefault();
			if (license != null && license.TryGetValue("renvaren_license", out object licenseData))
			{
				var serLicense = licenseData as string;
				if (!string.IsNullOrEmpty(serLicense))
				{
					using (var reader = new System.IO.StringReader(serLicense))
					{
						var serializer = new XmlSerializer(typeof(MobileLicenseLegacy));
						result = (MobileLicenseLegacy)serializer.Deserialize(reader);
					}
				}
			}

			return result;
		}

		/// <summary>
		/// Checks run in order and the first failure throws. Only Single licenses are tied to one
		/// user.
		/// </summary>
		private void ValidateLicense(Configuration config)
		{
			var info = config.Settings;

			if (Type == LicenseType.Free && config.Settings.ServerVersion == 1000)
				throw new CustomizationException("LICENSE: NOT FOUND");
			if (Type != LicenseType.Trial && IsExpired)
				throw new CustomizationException("LICENSE: EXPIRED");
			if (!OrganizationId.Equals(info.OrganizationId))
				throw new CustomizationException("LICENSE: INVALID ORGANIZATION");
			if (Type == LicenseType.Single)
			{
				if (!UserId.Equals(info.SystemUserId))
					throw new CustomizationException("LICENSE: INVALID USER");
			}

			// A null AllowedEditions or AllowedUrls means no restriction, but an empty array
			// rejects everything because Any finds no match. URLs are compared ignoring case.
			if (AllowedEditions != null && !AllowedEditions.Any(p => p == config.ApplicationEdition))
				throw new CustomizationException("LICENSE: EDITION NOT ALLOWED");

			if (AllowedUrls != null && !AllowedUrls.Any(p => p.Equals(info.Url, StringComparison.OrdinalIgnoreCase)))
				throw new CustomizationException("LICENSE: URL NOT ALLOWED");

			if (!VerifySignature())
				throw new CustomizationException("LICENSE: INVALID SIGNATURE");
		}

		private bool VerifySignature()
		{
			// The checked text is Type as its enum name, then both dates in invariant format, then
			// the organization license count and both GUIDs, all joined by "|".
			var data = new StringBuilder();
			const string fmt = "yyyy-MM-dd HH:mm:ss";
			data.AppendFormat("{0}|{1}|{2}|{3}|{4}|{5}", Type, CreatedOn.ToString(fmt, CultureInfo.InvariantCulture), ExpiresOn.ToString(fmt, CultureInfo.InvariantCulture), OrganizationLicenses, OrganizationId, UserId);

			// Empty URL and edition arrays add nothing. An empty RestrictedEntities array still
			// adds a bare "|". Example: AllowedUrls {"a","b"} adds "|a;b".
			if (AllowedUrls != null && AllowedUrls.Length > 0)
				data.AppendFormat("|{0}", string.Join(";", AllowedUrls));

			if (AllowedEditions != null && AllowedEditions.Length > 0)
				data.AppendFormat("|{0}", string.Join(";", AllowedEditions));

			if (CustomEntities.HasValue)
				data.AppendFormat("|{0}", CustomEntities.Value);

			if (RestrictedEntities != null)
				data.AppendFormat("|{0}", string.Join(";", RestrictedEntities));

			return VerifyData(data.ToString(), Signature);
		}

		/// <summary>
		/// These numeric values match the renvaren_licensetype values used in the fetch queries.
		/// </summary>
		public enum LicenseType
		{
			Free = 0,
			Trial = 1,
			Single = 2,
			Volume = 3,
			External = 4
		}

		public enum LicenseStatus
		{
			Free,
			TrialExpired,
			Valid
		}

	}
}
