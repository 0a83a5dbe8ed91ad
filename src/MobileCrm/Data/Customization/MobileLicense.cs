/*
 * Client side of licensing and external authentication, talking to a list of license servers
 * picked by environment. AuthenticateEx sends credentials encrypted with a one-off AES key, which
 * is itself wrapped with the embedded RSA public key. It decrypts the reply with that same key and
 * stores the resulting auth type and token in the login settings. GetLicenses fetches signed
 * license data online or from a CRM record and validates it through UserLicenses.ValidateLicense,
 * which checks the RSA signature. In background sync it reuses a licensed result for up to a day.
 * License extension data can also reconfigure usage logging.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Collections.Generic;
using System;
using System.Xml;
using System.Xml.Serialization;
using System.Diagnostics;
using System.Linq;
using MobileCrm.Data.WebService;
using MobileCrm.Data.WebService.Crm2011;
using Renvaren.Common;
using System.Globalization;
using MobileCrm.Data.Logging.Usage;

namespace MobileCrm.Data.Customization
{
	public class MobileLicenseBase
	{
		#region Implementation
		/// <summary>
		/// RSA public key used both to verify license signatures and to wrap the AES key and IV
		/// sent with external authentication.
		/// </summary>
		private const string PublicKey = "<RSAKeyValue><Modulus>uRNi7hAj/JGJbN40TJ8kbehQMNzwVw6BrmwPAz3ptogzH85yteWVzyPeMjaHMqyCBTlTPsEwsno43nrFtKBtoy3fD2QR4NnS5YOKDailCWrhWfPk2e/OIRqZAsbbXXfkMyJATcmbyNzLX3oKkDhL5I/ouudgC5ANuKWQ0G/C47c=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

		/// <summary>
		/// Callers try the entries in order. A null entry is a placeholder: GetLicenses reads the
		/// license from the CRM record at that point, while AuthenticateEx and GetADFSServer skip
		/// it.
		/// </summary>
		internal static string[] GetLicenseServers(string environmentName)
		{
			switch (environmentName)
			{
				case "LocalDev": return new string[] { "localhost:44300" };
				case "Dev": return new string[] { "licensing-dev.example" };
				default: return new string[] { "licensing.example", null, "licensing-backup.example" };
			}
		}

		public static ExternalUserCredentials AuthenticateEx(LoginInfo settings, SimpleLoginInfo userLogin, ExternalAuthType authType, Action<string, string> log)
		{
			// Certificate validation is forced on for the license-server calls; the finally block
			// restores the user's own setting, whether or not the call fails.
			WebServiceBase.EnableCertificateValidation(true);
			try
			{
				if (userLogin.UserMode == UserMode.OAuth2)
				{
					OAuthToken token = settings.ProtectedSettings.ServiceToken;

					// An expired token is refreshed first because EncryptRequest embeds the access
					// or ID token in the payload.
					if (token.AccessExpireDate < DateTime.UtcNow)
					{
						CrmService2011.RefreshAccessToken(token, settings.Url);
					}
				}

				byte[] key, iv;
				var request = ExternalUserCredentials.EncryptRequest(settings, userLogin, out key, out iv);
				// Key and IV are wrapped with the RSA public key so the server can decrypt Data;
				// the unwrapped pair stays local to decrypt the reply.
				var encryptedKey = EncryptData(key);
				var encryptedIV = EncryptData(iv);
				var base64Data = Convert.ToBase64String(request);
				string response = null;
				List<Exception> errors = null;
				var servers = GetLicenseServers(settings.LicenseServerEnvironment);
				var start = Environment.TickCount;

				// Stops at the first server that returns a response; each failure is recorded and
				// the next entry is tried.
				for (int i = 0; i < servers.Length && response == null; i++)
				{
					var server = servers[i];
					if (server == null)
						continue;

					try
					{
						using (WebServiceBase ws = new WebServiceBase())
						{
							ws.Url = string.Format("https://{0}/rest/v1/MobileCRM/Portal", server);
							ws.IsRaw = true;

							// Request body: an AuthenticateEx element with client info and a
							// CrmPortalCredentials block holding version 2, the wrapped key and
							// IV, the base64 payload and the numeric auth type. The reply is read
							// as a single base64 string.
							response = (string)ws.Invoke("/AuthenticateEx", null,
								(XmlWriter w, object s) =>
								{
									w.WriteStartElement("AuthenticateEx");
									WebServiceBase.WriteMobileClient(w);
									w.WriteStartElement("CrmPortalCredentials");
									w.WriteElementString("Version", "2");
									w.WriteElementString("Key", encryptedKey);
									w.WriteElementString("IV", encryptedIV);
									w.WriteElementString("Data", base64Data);
									w.WriteElementString("AuthenticationType", ((int)authType).ToString());
									w.WriteEndElement();
									w.WriteEndElement();
								}, null, (XmlReader r) => r.ReadElementContentAsString());
						}
					}
					catch (Exception ex)
					{
						if (errors == null)
							errors = new List<Exception>();
						errors.Add(ex);

						if (settings.LogSyncDetails && log != null)
							log(string.Format("ExtAuth #{0} failed. (Server:{1})\n{2}\n", i, server, ex.ExceptionToString()), null);
						response = null;
					}
				}

				if (response == null)
				{
					throw new AggregateException(string.Format("ExtAuth failed. ({0})", string.Join(",", servers)), errors);
				}

				// The reply is base64 of AES ciphertext under the same key and IV generated above.
				var credentials = ExternalUserCredentials.DecryptResponse(key, iv, Convert.FromBase64String(response));

				settings.ExtAuthType = credentials.AuthenticationType;
				// Unknown is rejected only after ExtAuthType has already been written to settings.
				if (settings.ExtAuthType == ExternalAuthType.Unknown)
				{
					throw new InvalidOperationException(string.Format("ExtAuth: Invalid AuthenticationType: '{0}'.", settings.ExtAuthType));
				}

				settings.ExtToken = credentials.Token;
				// Every auth type except Standard must come with a token.
				if (settings.ExtAuthType != ExternalAuthType.Standard && settings.ExtToken == null)
				{
					throw new InvalidOperationException("ExtAuth: Missing security token.");
				}

				return credentials;
			}
			finally
			{
				WebServiceBase.EnableCertificateValidation(settings.VerifyServerCertificate);
			}
		}

		/// <summary>
		/// Calls take effect only in builds that define FORCE_USAGE_LOGGING; the method then
		/// overrides usage logging with fixed values.
		/// </summary>
		[Conditional("FORCE_USAGE_LOGGING")]
		protected static void ConditionalForceLogging(Configuration config)
		{
			config.Settings.UsageLoggerEnabledCategories = UsageEventCategory.All;
			config.Settings.UsageLoggerEnabledCategoriesSlowConn = UsageEventCategory.Features;
			config.Settings.UsageLoggerDispatchPeriod = 10;
			config.Settings.UsageLoggerDispatchBufferSize = 20;
			config.Settings.UsageLoggerDispatchOnSync = true;
		}

		public static string GetADFSServer(string alias, LoginInfo settings)
		{
			List<Exception> errors = null;
			var servers = GetLicenseServers(settings.LicenseServerEnvironment);

			// Returns the answer of the first server that succeeds. Null entries are skipped, and
			// when all attempts fail the collected errors are thrown together.
			for (int i = 0; i < servers.Length; i++)
			{
				var server = servers[i];
				if (server == null)
					continue;

				try
				{
					using (WebServiceBase ws = new WebServiceBase())
					{
						ws.Url = string.Format("https://{0}/rest/v1/MobileCRM/Portal", server);
						ws.IsRaw = true;

						return (string)ws.Invoke("/GetADFSServer", null,
							(XmlWriter w, object s) =>
							{
								w.WriteStartElement("GetADFSServer");
								WebServiceBase.WriteMobileClient(w);
								w.WriteElementString("Alias", alias);
								w.WriteEndElement();
							}, null, (XmlReader r) => r.ReadElementContentAsString());
					}
				}
				catch (Exception ex)
				{
					if (errors == null)
						errors = new List<Exception>();
					errors.Add(ex);
				}
			}

			throw new AggregateException(string.Format("GetADFSServer failed. ({0})", string.Join(",", servers)), errors);
		}

		/// <summary>
		/// Expected text is a "GA V1" header line, then the enabled categories, the slow-connection
		/// categories, "period;buffer;onSync" and "trackingId;appName". Any other header leaves
		/// config unchanged, and exceptions are only traced, never rethrown.
		/// </summary>
		protected static void ApplyExtensionData(Configuration config, string extensionData)
		{
			try
			{
				using (StringReader reader = new StringReader(extensionData))
				{
					if (reader.ReadLine() == "GA V1")
					{
						UsageEventCategory enabled;
						// Enum.TryParse accepts names, comma-separated flag names or numbers; a
						// missing line (null) or bad text gives None.
						if (!Enum.TryParse(reader.ReadLine(), out enabled))
							enabled = UsageEventCategory.None;

						UsageEventCategory enabledSlow;
						if (!Enum.TryParse(reader.ReadLine(), out enabledSlow))
							enabledSlow = UsageEventCategory.None;

						// Missing parts fall back to DispatchSettings defaults: "600;50;1" gives
						// period 600, buffer 50 and dispatch on sync; "600;;0" gives period 600,
						// the default buffer and no dispatch on sync; a missing line yields [""],
						// so all three use defaults.
						var dispatch = (reader.ReadLine() ?? string.Empty).Split(";".ToCharArray(), StringSplitOptions.None);
						int period;
						int dispatchPeriod = dispatch.Length < 1 || !int.TryParse(dispatch[0], out period)
							? Convert.ToInt32(DispatchSettings.Default.DispatchPeriod.TotalSeconds)
							: period;

						int buffer;
						int dispatchBuffer = dispatch.Length < 2 || !int.TryParse(dispatch[1], out buffer)
							? DispatchSettings.Default.DispatchBufferSize
							: buffer;

						bool dispatchOnSync = dispatch.Length < 3 || string.IsNullOrEmpty(dispatch[2])
							? DispatchSettings.Default.DispatchOnSync
							: dispatch[2].Trim() == "1";

						// An empty tracking id or application name keeps the value already in
						// config.
						var ga = (reader.ReadLine() ?? string.Empty).Split(";".ToCharArray());
						string tid = ga.Length == 0 || string.IsNullOrEmpty(ga[0])
							? config.Settings.UsageLoggerTrackingIdentifier
							: ga[0];

						string appName = ga.Length < 2 || string.IsNullOrEmpty(ga[1])
							? config.Settings.UsageLoggerApplicationName
							: ga[1];

						// All values are parsed before this point, so a parse failure leaves every
						// setting as it was.
						config.Settings.UsageLoggerTrackingIdentifier = tid.Trim();
						config.Settings.UsageLoggerApplicationName = appName.Trim();
						config.Settings.UsageLoggerEnabledCategories = enabled;
						config.Settings.UsageLoggerEnabledCategoriesSlowConn = enabledSlow;
						// The slow-connection policy is switched on only when some slow-connection
						// category is enabled.
						config.Settings.UsageLoggerUseSlowConnectionPolicy = enabledSlow != UsageEventCategory.None;
						config.Settings.UsageLoggerDispatchPeriod = dispatchPeriod;
						config.Settings.UsageLoggerDispatchBufferSize = dispatchBuffer;
						config.Settings.UsageLoggerDispatchOnSync = dispatchOnSync;
					}
				}
			}
			catch (Exception ex)
			{
				Trace.WriteLine("Failed to initialize Usage Logging settings due to exception: " + ex);
			}
		}

		public static bool VerifyData(string data, string sig)
		{
			// A null signature fails verification, while a malformed base64 signature throws
			// FormatException.
			if (sig == null)
				return false;

			var b64 = Convert.FromBase64String(sig);

			RSACryptoServiceProvider r = new RSACryptoServiceProvider();
			r.FromXmlString(PublicKey);

			SHA1CryptoServiceProvider h = new SHA1CryptoServiceProvider();
			// Checks a PKCS#1 v1.5 RSA signature over the SHA-1 hash of the UTF-8 bytes, using the
			// embedded public key.
			return r.VerifyData(Encoding.UTF8.GetBytes(data), h, b64);
		}

		internal static string EncryptData(byte[] data)
		{
			RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
			rsa.FromXmlString(PublicKey);
			// PKCS#1 v1.5 RSA encryption with the embedded public key, returned as base64 for the
			// XML request.
			return Convert.ToBase64String(rsa.Encrypt(data, RSAEncryptionPadding.Pkcs1));
		}
		#endregion
	}

	public class MobileLicense : MobileLicenseBase
	{
		/// <summary>
		/// ValidateLicense relies on this numeric order: any product above Core counts as covering
		/// Core, and Free as the first requested item means no license is needed.
		/// </summary>
		public enum Product
		{
			Free = -1,
			External = 0,
			Core = 1,
			Inspections = 2,
			Routes = 3
		}
		public enum ValidationStatus
		{
			Free = 0,
			Licensed = 1,
			TrialExpired = 2
		}
		public enum LicenseStatus
		{
			Assigned = 0,
			Disabled = 1,
			Pending = 2,
			Trial = -1,
			Unassigned = -2
		}

		#region Implementation
		/// <summary>
		/// Last Licensed result and when it arrived. These fields are shared by every caller and
		/// reused only during background sync, for up to 24 hours.
		/// </summary>
		static UserLicenses m_lastLicence;
		static DateTime m_lastLicenceReceived;

		public static UserLicenses GetLicenses(List<Product> products, ICrmService service, Configuration config, Action<string, object[]> logger)
		{
			// get new license only every 24h in background sync
			if (!config.IsBackgroundSync || DateTime.Now.Subtract(m_lastLicenceReceived).TotalSeconds > 24 * 60 * 60)
				m_lastLicence = null;

			// A cached license is revalidated; if it no longer comes out Licensed, or validation
			// throws, it is dropped and the servers are asked again.
			if (m_lastLicence != null)
			{
				try
				{
					if (m_lastLicence.ValidateLicense(config.Settings, products, logger) == ValidationStatus.Licensed)
						return m_lastLicence;
				}
				catch { }
				m_lastLicence = null;
			}

			var start = Environment.TickCount;

			try
			{
				var settings = config.Settings;
				UserLicenses response = null;
				List<Exception> errors = new List<Exception>();
				var servers = GetLicenseServers(settings.LicenseServerEnvironment);

				// The first entry gets timeout 10000 and later entries 180000; a null entry reads
				// the CRM license record instead. A null result or an exception (logged and
				// collected) moves on to the next entry.
				for (int i = 0; i < servers.Length; i++)
				{
					var server = servers[i];

					try
					{
						if (server == null)
						{
							response = GetOfflineLicenses(products, service, config);
						}
						else
						{
							response = GetOnlineLicenses(products, config, server, i == 0 ? 10000 : 180000);
						}

						if (settings.LogSyncDetails)
							logger("New license check #{0} succeeded. (Server:{1})\n", new object[] { i, server });

						// The success message is logged even when the offline lookup found
						// nothing, and in that case the loop continues.
						if (response != null)
							break;
					}
					catch (Exception ex)
					{
						errors.Add(ex);
						logger("New license check #{0} failed. (Server:{1})\n{2}\n", new object[] { i, server, ex.ExceptionToString() });
					}
				}

				if (response == null)
				{
					throw new AggregateException("License check failed", errors);
				}

				// Both GUIDs empty means the feature is off; the null return tells the caller to
				// use the older check.
				if (response.OrganizationId == Guid.Empty && response.UserId == Guid.Empty)
				{
					logger("New license check is disabled. Fallback to the legacy check.\n", null);
					return null; // new license feature is disabled
				}

				// Throws CustomizationException on a failed check, which propagates before
				// anything is cached; the status is read back from response.ValidationStatus
				// below.
				response.ValidateLicense(settings, products, logger);
				// The usage logger is reset before the extension data reapplies its settings, and
				// the finally block announces the change.
				settings.ResetUsageLogger();

				if (response.ExtensionData != null)
				{
					ApplyExtensionData(config, response.ExtensionData);
				}

				// Only a Licensed result is cached, so free or trial-expired results are fetched
				// again next time.
				if (response.ValidationStatus == ValidationStatus.Licensed)
				{
					// cache license for background thread
					m_lastLicence = response;
					m_lastLicenceReceived = DateTime.Now;
				}

				return response;
			}
			finally
			{
				// Runs on every path past the cache check, including failed lookups.
				UsageLogger.OnConfigurationChanged();
			}
		}

		static UserLicenses GetOnlineLicenses(List<Product> products, Configuration config, string server, int timeout)
		{
			var settings = config.Settings;
			var url = string.Format("https://{0}/api/v2/mobilecrm", server);

			using (var ws = new WebServiceBase { Url = url, IsRaw = true, UserAgent = string.Empty, Timeout = timeout })
			{
				// Requested products are sent as enum names, and the reply is deserialized
				// directly into UserLicenses.
				var response = (UserLicenses)ws.Invoke("/getmobilelicenses", null, (XmlWriter writer, object args) =>
				{
					writer.WriteStartElement("MobileLicenseRequest");

					WebServiceBase.WriteMobileClient(writer);

					writer.WriteStartElement("Products");
					for (int i = 0; i < products.Count; i++)
						writer.WriteElementString("Product", products[i].ToString());
					writer.WriteEndElement();

					writer.WriteEndElement();

				}, (XmlReader reader) => (UserLicenses)new XmlSerializer(typeof(UserLicenses)).Deserialize(reader));

				// Marks the source, since ValidateLicense treats offline licenses differently.
				response.IsOffline = false;
				return response;
			}
		}

		private static UserLicenses GetOfflineLicenses(List<Product> products, ICrmService service, Configuration config)
		{
			UserLicenses lic = null;

			// Server version 1000 names the key "id"; any other version uses the entity's own id
			// attribute.
			var licenseIdName = service.ServerVersion == 1000 ? "id" : "renvaren_mobilelicenseid";
			var meta = new MetaEntity("renvaren_mobilelicense", licenseIdName, null, 0, 0, 0);
			meta.Add(new MetaProperty(licenseIdName, CrmType.PrimaryKey));
			meta.Add(new MetaProperty("renvaren_licensetype", CrmType.Integer));
			meta.Add(new MetaProperty("renvaren_license", CrmType.String));

			// External mode matches license type 10 only. Otherwise it matches type 12 rows owned
			// by the current user, or any type 11 row, because the outer filter joins them with
			// 'or'.
			string filter = config.Settings.IsExternalMode
				? "<condition attribute='renvaren_licensetype' operator='eq' value='10'/>"
				: "<filter type='and'><condition attribute='renvaren_licensetype' operator='eq' value='12'/><condition attribute='ownerid' operator='eq-userid'/></filter>" +
				"<condition attribute='renvaren_licensetype' operator='eq' value='11'/>";

			// Descending order on license type puts the highest matching type first, so a
			// user-owned type 12 row wins over a type 11 row.
			var fetch = string.Format("<fetch>\r\n" +
				"\t<entity name='renvaren_mobilelicense'>\r\n" +
				"\t\t<attribute name='renvaren_license'/>\r\n" +
				"\t\t<filter type='or'>\r\n" +
				"\t\t\t{0}\r\n" +
				"\t\t</filter>\r\n" +
				"\t\t<order attribute='renvaren_licensetype' descending='true' />\r\n" +
				"\t</entity>\r\n" +
				"</fetch>", filter);

			// No matching row gives null, which leaves the result null.
			var licRow = service.ExecuteFetch(meta, fetch).FirstOrDefault();
			object license;

			if (licRow != null && licRow.TryGetValue("renvaren_license", out license))
			{
				var xml = license as string;
				// A missing or empty license string returns null so GetLicenses can move on to the
				// next entry.
				if (!string.IsNullOrEmpty(xml))
				{
					using (var sr = new StringReader(xml))
					{
						lic = (UserLicenses)new XmlSerializer(typeof(UserLicenses)).Deserialize(sr);
						lic.IsOffline = true;
					}
				}
			}

			return lic;
		}

		public class ProductLicense
		{
			public Product Product { get; set; }
			public LicenseStatus Status { get; set; }
			public DateTime ExpiresOn { get; set; }
		}

		/// <summary>
		/// OrganizationId, UserId, Products and ExtensionData are covered by Signature; IsOffline,
		/// ValidationStatus and ValidationDetails are set locally.
		/// </summary>
		public class UserLicenses
		{
			public Guid OrganizationId { get; set; }
			public Guid UserId { get; set; }
			public List<ProductLicense> Products { get; set; }
			public string Signature { get; set; }
			public string ExtensionData { get; set; }

			/// <summary>
			/// Overwritten by the fetch method after deserializing, so the payload cannot set it.
			/// </summary>
			public bool IsOffline { get; set; }
			public ValidationStatus ValidationStatus { get; set; }
			public string ValidationDetails { get; set; }

			/// <summary>
			/// Sets and returns ValidationStatus. The requested list must be non-empty because
			/// products[0] is read. Any check that sets an error leads to CustomizationException
			/// instead of a return.
			/// </summary>
			public ValidationStatus ValidateLicense(LoginInfo settings, List<Product> products, Action<string, object[]> logger)
			{
				this.ValidationStatus = ValidationStatus.Free;
				this.ValidationDetails = null;
				string error = null;

				// Free requested with no product entries returns Free without checking the
				// signature.
				if (products[0] == Product.Free && Products.Count == 0)
				{
					logger("LicenseCheck: Requested: Free => Response: None => Free\r\n", null);
					return ValidationStatus.Free; // license not needed
				}

				if (ValidateSignature())
				{
					// An offline license with no user whose entries are all External or Trial
					// skips the user match.
					bool trialOnly = IsOffline && UserId == Guid.Empty && Products.All(product => product.Product == Product.External || product.Status == LicenseStatus.Trial);

					if (!OrganizationId.Equals(settings.OrganizationId))
					{
						error = "INVALID ORGANIZATION";
					}
					else if (!trialOnly && !UserId.Equals(settings.SystemUserId))
					{
						error = "INVALID USER";
					}
					else
					{
						// For a Free request, any licensed entry gives Licensed; per-product
						// errors go to a discarded variable, so this branch never throws.
						if (products[0] == Product.Free)
						{
							string err = null;
							if (Products.Exists(p => ValidateProduct(p, ref err) == ValidationStatus.Licensed))
							{
								ValidationStatus = ValidationStatus.Licensed;
							}
						}
						else if (Products.Count > 0)
						{
							// Every requested product must be Licensed, and the loop stops at the
							// first failure. With no product entries the status stays Free with no
							// error, so nothing is thrown.
							ValidationStatus = ValidationStatus.Free;
							for (int i = 0; i < products.Count; i++)
							{
								var product = Products.FirstOrDefault(p => products[i] == p.Product);
								ValidationStatus = ValidateProduct(product, ref error);
								// fallback to the core xor any other product (core is light version of any other product or free version of itself)
								if (ValidationStatus != ValidationStatus.Licensed)
								{
									string err = null;
									// E.g. requested [Core, Routes] with only an active Routes
									// entry: Core gets NOT FOUND, the fallback finds Routes
									// licensed and clears the error, and Routes then passes too,
									// so the result is Licensed.
									if (products[i] == Product.Core && Products.Exists(p => p.Product > Product.Core && ValidateProduct(p, ref err) == ValidationStatus.Licensed))
									{
										error = null;
										ValidationStatus = ValidationStatus.Licensed;
										continue;
									}

									// Leaves Free with an error (which throws below) or
									// TrialExpired without one (which is returned).
									break;
								}
							}
						}
					}
				}
				else
				{
					error = "INVALID SIGNATURE";
				}

				// Each entry is logged as [product/status/expiry], with the expiry in round-trip
				// format.
				var licenses = Products.Count == 0
					? "None"
					: string.Join(",", Products.Select(p => string.Format("[{0}/{1}/{2:o}]", p.Product, p.Status, p.ExpiresOn)));

				logger(string.Format("LicenseCheck: Requested: {0} => Response: ({1}) => ",
					products.Count == 0 ? "None" : string.Join(",", products), licenses), null);

				if (error == null)
				{
					ValidationDetails = licenses;
					logger(string.Format("{0}\r\n", ValidationStatus), null);
				}
				else
				{
					// Any error forces Free and throws, so callers see an exception rather than a
					// Free status.
					ValidationStatus = ValidationStatus.Free;
					ValidationDetails = "ERROR: " + error;
					logger(string.Format("Free ({0})\r\n", ValidationDetails), null);
					throw new CustomizationException("LICENSE: " + error);
				}

				return ValidationStatus;
			}

			private ValidationStatus ValidateProduct(ProductLicense product, ref string error)
			{
				// A missing entry is treated as Unassigned and reported as NOT FOUND.
				var status = product == null ? LicenseStatus.Unassigned : product.Status;
				if (status == LicenseStatus.Disabled || status == LicenseStatus.Unassigned)
				{
					error = "NOT FOUND";
					return ValidationStatus.Free;
				}

				// An expired trial returns TrialExpired without setting an error; Assigned and
				// Pending entries expire as EXPIRED.
				if (product.ExpiresOn < DateTime.UtcNow)
				{
					if (status == LicenseStatus.Trial)
						return ValidationStatus.TrialExpired;

					error = "EXPIRED";
					return ValidationStatus.Free;
				}

				return ValidationStatus.Licensed;
			}

			private bool ValidateSignature()
			{
				StringBuilder data = new StringBuilder();
				// GUIDs use format N (32 hex digits, no hyphens), products and statuses their enum
				// names, and expiry is given to the second. Products are added in list order, and
				// a null ExtensionData appends nothing. Any change to these formats stops existing
				// signatures from verifying.
				data.AppendFormat(CultureInfo.InvariantCulture, "{0:N}{1:N}", OrganizationId, UserId);
				for (int i = 0; i < Products.Count; i++)
				{
					var product = Products[i];
					data.AppendFormat(CultureInfo.InvariantCulture, "{0}{1}{2:yyyy-MM-dd HH:mm:ss}", product.Product, product.Status, product.ExpiresOn);
				}
				data.Append(ExtensionData);
				return VerifyData(data.ToString(), Signature);
			}
		}
		#endregion
	}
}
