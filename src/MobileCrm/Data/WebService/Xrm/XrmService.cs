/*
 * Implements a client for a CRM REST data service that sends and receives XML over the transport
 * in WebServiceBase. The static Connect method hands some logins to other back ends. Otherwise it
 * builds the service URL and picks bearer-token or network-credential authentication. It then runs
 * a WhoAmI call to fill the login settings and set the capability flags. Instance methods go
 * through Invoke, passing a writer delegate for the request body and a reader delegate for the
 * response. ExecuteFetch streams entities page by page: column types are parsed once and applied
 * by AddProperty. Writes serialize XrmEntity objects tagged with an Action, either one by one or
 * batched through ExecuteMultiple.
 */
#pragma warning disable CS0108 // hides inherited member

using System;
using System.Collections.Generic;
using System.Net;
using System.Xml;
using System.Xml.Serialization;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Resources;
using System.Globalization;
using Renvaren.Common;
using System.Reflection;
using System.Linq;
using System.IO;

using MobileCrm.Data.Customization;
using MobileCrm.Data.WebService.Crm2011;

namespace MobileCrm.Data.WebService.Xrm
{
	public class XrmService : WebServiceBase, ICrmService
	{
		/// <summary>
		/// XML namespace of the Entity and ExecuteMultiple elements written by WriteEntityRequest
		/// and ExecuteMultipleRequestWrite.
		/// </summary>
		private const string xmlnsExecuteMultiple = "http://schemas.vendor.example/XRM/Execute";
		public const string DefaultAuthority = "login.microsoftonline.com";
		public const string DefaultClientId = "YOUR-CLIENT-ID";
		/// <summary>
		/// Guards token refresh and re-authentication so that concurrent requests holding an
		/// expired token are serialized through one lock.
		/// </summary>
		private object m_securityLock = new object();

		/// <summary>
		/// Passes a null WhoAmI, so whenever settings is non-null the WhoAmI round trip is made.
		/// </summary>
		public static ICrmService Connect(LoginInfo settings, SimpleLoginInfo login, Action<string, string> Log)
		{
			WhoAmI whoAmI = null;
			return Connect(settings, login, Log, ref whoAmI);
		}
		/// <summary>
		/// The ref WhoAmI lets a caller reuse an earlier result and skip the WhoAmI request; a
		/// freshly fetched result is written back through it.
		/// </summary>
		internal static ICrmService Connect(LoginInfo settings, SimpleLoginInfo login, Action<string, string> Log, ref WhoAmI whoAmI)
		{
			// Logins recognized by URL or by a login flag return their own service type, and
			// nothing below runs for them.
			if (Oracle.OracleService.IsOracleUrl(login.Url))
				return Oracle.OracleService.Connect(settings, login, Log);
			if (login.IsConnectedToSalesforce)
				return Salesforce.SalesforceService.Connect(settings, login, Log, true);

			XrmService service;
			string apiUrl;
			if (string.Compare(login.CrmOrganization, "@sap", StringComparison.OrdinalIgnoreCase) == 0)
			{
				service = new GalraraService();
				apiUrl = "/sap/opu/odata/sap/ZXRM_ODATA_WRAPPER_SRV/XRMMessages/";
			}
			else
			{
				service = new XrmService();
				apiUrl = "/rest/v1/data/";
				if (!string.IsNullOrEmpty(login.CrmOrganization))
				{
					apiUrl += login.CrmOrganization;
				}
			}
			try
			{
				// Stays null in credential mode; whatever it holds ends up in
				// settings.Crm2011AuthUrl.
				string tokenType = null;
				service.Url = FixUrl(login.Url + apiUrl);
				// The token delegates are called from GetCustomHeaders on every request, so an
				// expired token is refreshed lazily, at the point of use, rather than here.
				if (login.IsExternalMode && settings.ExtToken is SecurityToken)
				{
					service.CreateAccessToken = () => service.CreateSecurityAccessToken(settings, login);
					tokenType = ((SecurityToken)settings.ExtToken).TokenType;
				}
				else if (login.UserMode == UserMode.OAuth2 && settings.ProtectedSettings.ServiceToken != null)
				{
					service.CreateAccessToken = () => service.CreateOAuthAccessToken(settings.ProtectedSettings.ServiceToken);
					tokenType = settings.ProtectedSettings.ServiceToken.AuthorityEndpoint;
				}
				else
				{
					service.Credentials = new NetworkCredential(login.UserName, login.Password, login.Domain ?? string.Empty);
				}
				service.Log = Log;

				// With null settings the service is returned without any WhoAmI call, and no
				// capability flag is set.
				if (settings != null)
				{
					// A passed-in WhoAmI only copies the version. ExecuteWhoAmI sets
					// WebServiceVersion itself while it parses the response.
					if (whoAmI == null)
					{
						whoAmI = service.ExecuteWhoAmI();
					}
					else if (service != null)
					{
						service.WebServiceVersion = whoAmI.OrganizationVersion;
					}

					settings.SystemUserId = whoAmI.UserId;
					settings.OrganizationId = whoAmI.OrganizationId;
					settings.ServerVersion = service.ServerVersion;
					settings.CrmWebServiceMinorVersion = whoAmI.OrganizationVersion;
					settings.Crm2011AuthUrl = tokenType;
					// The flags follow OrganizationVersion: version 20 enables many-to-many and
					// InitializeFrom but leaves request compression off.
					service.SupportsManyToMany = whoAmI.OrganizationVersion >= 5;
					service.SupportsInitializeFrom = whoAmI.OrganizationVersion >= 18;
					service.SupportsRequestCompression = whoAmI.OrganizationVersion >= 22;
					// From version 19 the business unit comes from WhoAmI. Versions 13 to 18 query
					// it with a one-row systemuser fetch. Below 13, BusinessUnitId is left
					// unchanged.
					if (whoAmI.OrganizationVersion >= 19)
					{
						settings.BusinessUnitId = whoAmI.BusinessUnitId;
					}
					else if (whoAmI.OrganizationVersion >= 13)
					{
						string sysUserFetch = $"<fetch><entity name='systemuser'><attribute name='businessunitid'/><filter><condition attribute='id' operator='eq' value='{settings.SystemUserId}'/></filter></entity></fetch>";
						var ctx = new FetchRequestParams()
						{
							MaxCount = 1
						};
						// FirstOrDefault stops the lazy ExecuteFetch after the first entity, so
						// only one page is requested.
						var suEntity = service.ExecuteFetch(sysUserFetch, ctx).FirstOrDefault();
						if (suEntity != null && suEntity.TryGetValue("businessunitid", out object v))
						{
							settings.BusinessUnitId = (Guid)v;
						}
					}
				}

				return service;
			}
			catch (Exception ex)
			{
				// The service is disposed before any exception leaves. One specific authorization
				// fault is turned into ChangeXrmPasswordException, and everything else is rethrown
				// with its original stack.
				service?.Dispose();

				RenvarenSoapException renvarenException = ex as RenvarenSoapException;
				if (renvarenException != null)
				{
					string message = renvarenException.ExtendedMessage;
					if (!string.IsNullOrEmpty(message) && message.Contains("-2147187702") && message.Contains("RESTAuthorizationException"))
					{
						throw new ChangeXrmPasswordException(Localization.Get("ChangePassword.ExMessage"));
					}
				}
				throw;
			}
		}
		/// <summary>
		/// True for URLs that Connect hands off to one of the two other back ends.
		/// </summary>
		public static bool IsExternalSystem(string url)
		{
			return Oracle.OracleService.IsOracleUrl(url) || SimpleLoginInfo.IsSalesforceLoginUrl(url);
		}
		public static bool IsExternalService(ICrmService service)
		{
			return service is Salesforce.SalesforceService || service is Oracle.OracleService;
		}
		public static ICrmService ConnectDeployment(SimpleLoginInfo login, Action<string, string> Log)
		{
			return PrvConnectService("deployment", login, Log);
		}

		public static ICrmService ConnectSync(SimpleLoginInfo login, Action<string, string> Log)
		{
			return PrvConnectService("sync", login, Log);
		}

		/// <summary>
		/// Builds a service under "/rest/v1/{serviceName}/{organization}". Credentials are set only
		/// when a user name exists, no WhoAmI call is made, and so no capability flags are set.
		/// </summary>
		private static ICrmService PrvConnectService(string serviceName, SimpleLoginInfo login, Action<string, string> Log)
		{
			XrmService service = new XrmService();
			string syncApi = $"/rest/v1/{serviceName}/{login.CrmOrganization}";
			try
			{
				service.Url = FixUrl(login.Url + syncApi);
				if (!string.IsNullOrEmpty(login.UserName))
				{
					service.Credentials = new NetworkCredential(login.UserName, login.Password, login.Domain ?? string.Empty);
				}
				service.Log = Log;

				return service;
			}
			catch
			{
				service?.Dispose();
				throw;
			}
		}

		private static string FixUrl(string url)
		{
			if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
				url = "https://" + url;
			return url;
		}

		/// <summary>
		/// Returns null on success. A 401 returns the localized incorrect-old-password text, and
		/// any other failure of the call returns its extended message instead of throwing.
		/// </summary>
		public static string ChangePassword(string newPassword, string oldPassword)
		{
			LoginInfo settings = Configuration.Instance.Settings;

			XrmService service = new XrmService();
			service.Url = FixUrl(settings.Url + "/rest/v1/data/" + settings.CrmOrganization);
			service.Credentials = new NetworkCredential(settings.UserName, oldPassword, settings.Domain ?? string.Empty);

			ChangeUserPassword changeReq = new ChangeUserPassword() { Password = newPassword };
			string msg = string.Empty;
			try
			{
				service.Invoke("/ChangeUserPassword",
					changeReq,
					delegate (XmlWriter writer, object arg) // write
					{
						var req = arg as ChangeUserPassword;
						var s = new XmlSerializer(typeof(ChangeUserPassword));
						s.Serialize(writer, req);
					},
					delegate (XmlReader reader) // read
					{
						// The text read here is discarded, because msg is reset to null once
						// Invoke returns.
						return reader.ReadElementString();
					});

				msg = null;
			}
			catch (HttpException e)
			{
				if (e.StatusCode == 401)
				{
					msg = Localization.Get("ChangePassword.IncorrectOldPassword");
				}
				else
				{
					msg = e.GetExtendedMessage();
				}
			}
			catch (Exception e)
			{
				msg = e.GetExtendedMessage();
			}
			return msg;
		}
		/// <summary>
		/// Only probes the connection and always disposes the service. It returns false when
		/// Connect throws XrmOrganizationNotFoundException, with the details in xrmConnectInfo;
		/// other exceptions propagate.
		/// </summary>
		public static bool OrganizationConnected(out ConnectInfo xrmConnectInfo, Action<string, string> logger = null)
		{
			ICrmService service = null;
			xrmConnectInfo = null;
			try
			{
				service = XrmService.Connect(Configuration.Instance.Settings, Configuration.Instance.Settings, logger);
			}
			catch (XrmOrganizationNotFoundException req)
			{
				xrmConnectInfo = req.XrmConnectInfo;
			}
			finally
			{
				service?.Dispose();
			}
			return xrmConnectInfo == null;
		}

		/// <summary>
		/// Changes the passed login in place and returns the same instance.
		/// </summary>
		public static SimpleLoginInfo FixRenvarenUrl(SimpleLoginInfo login)
		{
			if (login.Url.EndsWith(".vendor"))
			{
				login.Url += "crm.example";
			}
			return login;
		}

		#region ICrmService
		public XrmService()
		{
			IsRaw = true;
			PreAuthenticate = true;
			AllowAutoRedirect = true;
		}

		/// <summary>
		/// Subtracts ServerTimeDiff seconds: with a difference of 30, a device time of 12:00:30
		/// becomes 12:00:00.
		/// </summary>
		public DateTime DeviceToServerTime(DateTime deviceTime)
		{
			return deviceTime.AddSeconds(-ServerTimeDiff);
		}

		/// <summary>
		/// Constant value that Connect copies into settings.ServerVersion.
		/// </summary>
		public int ServerVersion
		{
			get { return 1000; }
		}

		public object InternalWebService
		{
			get { return this; }
		}

		/// <summary>
		/// When set, every request carries an Authorization bearer header whose value is produced
		/// at the time the header is built.
		/// </summary>
		public Func<string> CreateAccessToken { get; set; }
		/// <summary>
		/// Checks expiry, then checks again under the lock, so a thread that waited for the lock
		/// does not refresh a token another thread already refreshed. RefreshAccessToken updates
		/// the token object in place, and AccessToken is then read from it.
		/// </summary>
		private string CreateOAuthAccessToken(OAuthToken oAuthToken)
		{
			if (oAuthToken == null)
				throw new InvalidOperationException("OAuth security token empty.");

			if (oAuthToken.AccessExpireDate < DateTime.UtcNow)
			{
				lock (m_securityLock)
				{
					if (oAuthToken.AccessExpireDate < DateTime.UtcNow)
					{
						CrmService2011.RefreshAccessToken(oAuthToken);
					}
				}
			}

			return oAuthToken.AccessToken;
		}
		/// <summary>
		/// When the token is missing or invalid, AuthenticateEx re-authenticates and replaces
		/// settings.ExtToken, which is why the token is read again after the call.
		/// </summary>
		private string CreateSecurityAccessToken(LoginInfo settings, SimpleLoginInfo login)
		{
			var securityToken = settings.ExtToken as SecurityToken;
			if (securityToken == null || !securityToken.IsValid)
			{
				lock (m_securityLock)
				{
					if (securityToken == null || !securityToken.IsValid)
					{
						MobileLicenseBase.AuthenticateEx(settings, login, ExternalAuthType.Federation | ExternalAuthType.OnlineFederation, Log);
						securityToken = settings.ExtToken as SecurityToken;
					}
				}
			}

			if (securityToken == null)
				throw new InvalidOperationException("ExtAuth: Missing security token.");

			return securityToken.Token;
		}
		/// <summary>
		/// Without a token delegate the base class headers are used, and authentication relies on
		/// Credentials.
		/// </summary>
		protected override Dictionary<string, string> GetCustomHeaders()
		{
			if (CreateAccessToken != null)
			{
				return new Dictionary<string, string> { { "Authorization", "Bearer " + CreateAccessToken() } };
			}
			else
			{
				return base.GetCustomHeaders();
			}
		}

		/// <summary>
		/// Filled by ExecuteWhoAmI; an element missing from the response leaves Guid.Empty or 0.
		/// </summary>
		internal class WhoAmI
		{
			public Guid UserId { get; set; }
			public Guid OrganizationId { get; set; }
			public Guid BusinessUnitId { get; set; }
			public int OrganizationVersion { get; set; }
		}
		/// <summary>
		/// Sends an empty body, then reads the root's child elements in any order and skips unknown
		/// ones. A malformed Guid or integer throws.
		/// </summary>
		private WhoAmI ExecuteWhoAmI()
		{
			return (WhoAmI)Invoke("/WhoAmI",
				null,
				delegate (XmlWriter a, object b) { },
				delegate (XmlReader reader)
				{
					WhoAmI whoAmI = new WhoAmI();
					reader.ReadStartElement();
					while (reader.NodeType == XmlNodeType.Element)
					{
						string sname = reader.LocalName;
						switch (sname)
						{
							case "OrganizationId":
								whoAmI.OrganizationId = new Guid(reader.ReadElementString());
								break;
							case "UserId":
								whoAmI.UserId = new Guid(reader.ReadElementString());
								break;
							case "OrganizationVersion":
								WebServiceVersion = whoAmI.OrganizationVersion = int.Parse(reader.ReadElementString());
								break;
							case "BusinessUnitId":
								whoAmI.BusinessUnitId = new Guid(reader.ReadElementString());
								break;
							default:
								reader.Skip();
								break;
						}
					}
					reader.ReadEndElement();
					return whoAmI;
				});
		}

		/// <summary>
		/// Serialized by XmlSerializer under the InitializeFrom root; SourceEntity has the form
		/// "entityname:id".
		/// </summary>
		[XmlRoot("InitializeFrom")]
		public class InitializeFromRequest
		{
			#region Properties
			public string SourceEntity
			{
				get;set;
			}
			public string TargetEntityName
			{
				get;set;
			}
			public XrmMappingMode MappingMode
			{
				get;set;
			}
			#endregion
		}
		public enum XrmMappingMode
		{
			Default = 0,
			Auto = 1,
			Generate = 2
		}

		public int WebServiceVersion { get; set; }

		/// <summary>
		/// Issues an unauthenticated GET and disposes the service. Any failure, including a missing
		/// endpoint, returns null.
		/// </summary>
		public static string GetVersion(SimpleLoginInfo login)
		{
			using (XrmService req = new XrmService())
			{
				try
				{
					req.Url = FixUrl(login.Url + "/rest/v1/metadata/$version");
					req.PreAuthenticate = false;
					HttpWebRequestSync request = req.CreateRequest(null);
					request.Method = "GET";
					return (string)req.InternalEndInvoke(request, ReadGetVersionResponse);
				}
				catch
				{
					// ignore any errors if version's not there
					return null;
				}
			}
		}
		private static object ReadGetVersionResponse(XmlReader reader)
		{
			return reader.ReadElementContentAsString();
		}

		/// <summary>
		/// Like InvokeRawFetch, but posts to the FetchBinary action and hands the raw response
		/// stream to handler.
		/// </summary>
		public void FetchBinary(string query, Action<Stream> handler)
		{
			InvokeRawFetch("/FetchBinary", query, handler);
		}

		/// <summary>
		/// The returned object owns the response behind reader. Callers must dispose it, and the
		/// reader is only usable before that.
		/// </summary>
		protected virtual IDisposable BeginInvoke(string action, object context, Action<XmlWriter, object> writeXml, out XmlReader reader)
		{
			object request = InternalBeginInvoke(action, context, writeXml);
			XmlReaderSettings settings = new XmlReaderSettings() { IgnoreComments = true, IgnoreProcessingInstructions = true, IgnoreWhitespace = true, CheckCharacters = false };
			XmlResponse response = new XmlResponse(request, !IsRaw, this, settings);
			reader = response.Reader;
			return response;
		}

		/// <summary>
		/// This is an iterator, so no request is sent until enumeration begins, and each further
		/// page is requested only when enumeration reaches it. Metadata is parsed from the first
		/// page and reused, and later pages skip it. The ctx object carries state between pages:
		/// HasMoreRecords, Cookie, LastRowVersion, MinActiveRowVersion and Page are updated here
		/// and read by PrepareFetch for the next request.
		/// </summary>
		public virtual IEnumerable<ServerEntity> ExecuteFetch(string fetchQuery, FetchRequestParams ctx)
		{
			Dictionary<string, CrmType> meta = null;

			// A MaxCount of zero or less yields nothing and sends no request.
			int count = ctx.MaxCount;
			while (count > 0) // we will 'repeat' the loop if the user iterates beyond the max performed records
			{
				object request = null;
				try
				{
					string query = ctx.PrepareFetch(fetchQuery, count, !ctx.ResolveLabels);

					XmlReader reader;
					using (this.BeginInvoke(null, query, WriteFetchRequest, out reader))
					{
						reader.ReadStartElement("EntitySet");

						if (meta == null)
						{
							meta = ReadFetchResultMetadata(reader);
						}
						else
						{
							reader.Skip();
						}

						bool isEmpty = reader.IsEmptyElement;
						reader.ReadStartElement("Entities");
						if (!isEmpty)
						{
							// The first entity of each page is passed to the constructor of later
							// entities on that page. It is reset per page.
							ServerEntity shared = null;
							while (reader.NodeType != XmlNodeType.EndElement)
							{
								var serverEntity = new ServerEntity(shared);
								ReadFetchResultEntity(reader, serverEntity, meta);
								if (shared == null)
									shared = serverEntity;
								yield return serverEntity;

								// count is decremented after each yielded entity, and the
								// remaining value is what PrepareFetch gets as the size of the
								// next page.
								if (count-- <= 0)
									break;
							}
							reader.ReadEndElement();
							shared = null;
						}

						// The trailer elements are each optional but are only recognized in this
						// order: MoreRecords, PagingCookie, MinActiveRowVersion.
						ctx.HasMoreRecords = false;
						if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "MoreRecords")
						{
							ctx.HasMoreRecords = true;
							reader.Skip();
						}
						if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "PagingCookie")
						{
							ctx.Cookie = reader.ReadElementString();
							ctx.LastRowVersion = GetLastRowVersionFromCookie(ctx.Cookie);
						}
						if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "MinActiveRowVersion")
						{
							ctx.MinActiveRowVersion = reader.ReadElementString();
							ctx.RequestMinActiveRowVersion = false;
						}
					}
                    reader = null;
				}
				finally
				{
					(request as IDisposable)?.Dispose();
				}
				// Stops once a page lacks MoreRecords. Otherwise the incremented Page drives the
				// next PrepareFetch call.
				if (!ctx.HasMoreRecords)
					break;
				ctx.Page++;
				request = null;
			}
		}

		/// <summary>
		/// Trace for `&lt;cookie&gt;&lt;versionnumber last="12345" first="1"/&gt;&lt;/cookie&gt;`:
		/// find "versionnumber" and skip its 13 characters. Then find "last=" and skip 5
		/// characters. Take the quote character there as the delimiter, and return "12345" once it
		/// parses as a long. A non-numeric value, a match at index 0 or a missing delimiter returns
		/// null.
		/// </summary>
		private static string GetLastRowVersionFromCookie(string cookie)
		{
			if (!string.IsNullOrEmpty(cookie))
			{
				int idx = cookie.IndexOf("versionnumber");
				if (idx > 0)
				{
					idx += 13;
					int end = cookie.IndexOf("last=", idx);
					if (end > 0)
					{
						end += 5;
						if (cookie.Length > end)
						{
							char mark = cookie[end++];
							int to = cookie.IndexOf(mark, end);
							if (to > 0)
							{
								string text = cookie.Substring(end, to - end);
								if (long.TryParse(text, out _))
									return text;
							}
						}
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Writes the fetch XML verbatim, with no escaping.
		/// </summary>
		private void WriteFetchRequest(XmlWriter writer, object args)
		{
			writer.WriteRaw((string)args);
		}

		/// <summary>
		/// An Entity element becomes properties through AddProperty, and an empty Entity adds none.
		/// A Fault element throws the parsed exception, and any other element is skipped.
		/// </summary>
		private void ReadFetchResultEntity(XmlReader reader, ServerEntity serverEntity, Dictionary<string, CrmType> meta, bool decomposeReferences = true)
		{
			if (reader.LocalName == "Entity")
			{
				if (reader.IsEmptyElement)
				{
					reader.Skip();
					return;
				}

				reader.ReadStartElement();
				while (reader.NodeType != XmlNodeType.EndElement)
					AddProperty(serverEntity, reader, meta, true, decomposeReferences);
				reader.ReadEndElement();
			}
			else if (reader.LocalName == "Fault")
			{
				throw ParseException(reader);
			}
			else
			{
				reader.Skip();
			}
		}

		/// <summary>
		/// Columns from linked entities are keyed as "entity.name" so they match the element names
		/// in the rows. With PrimaryEntity "account", Entity "contact" and Name "fullname", the key
		/// is "contact.fullname". Enum.Parse is case-sensitive and throws on an unknown type name.
		/// </summary>
		private Dictionary<string, CrmType> ReadFetchResultMetadata(XmlReader reader)
		{
			Dictionary<string, CrmType> meta = new Dictionary<string, CrmType>();
			string primaryEntity = reader.GetAttribute("PrimaryEntity");

			reader.ReadStartElement("Metadata");
			{
				reader.ReadStartElement("Attributes");
				while (reader.NodeType != XmlNodeType.EndElement)
				{
					string aliasEntity = reader.GetAttribute("Entity");
					string name = reader.GetAttribute("Name");
					string type = reader.GetAttribute("Type");
					if (!string.IsNullOrEmpty(aliasEntity) && string.Compare(primaryEntity, aliasEntity, StringComparison.Ordinal) != 0)
					{
						name = aliasEntity + "." + name;
					}
					meta[name] = (CrmType)Enum.Parse(typeof(CrmType), type, false);
					reader.Skip();
				}
				reader.ReadEndElement();
			}
			reader.ReadEndElement();

			return meta;
		}

		/// <summary>
		/// Every element name must exist in meta, or the lookup throws. Empty text adds no
		/// property, so a null column is simply absent from the entity.
		/// </summary>
		private void AddProperty(ServerEntity entity, XmlReader reader, Dictionary<string, CrmType> meta, bool resolveLabels, bool decomposeReferences = true)
		{
			string name = reader.LocalName;
			CrmType type = meta[name];
			string text = reader.ReadElementString();
			if (string.IsNullOrEmpty(text)) // ignore NULLs
			{
				return;
			}

			object value = null;
			switch (type)
			{
				case CrmType.PrimaryKey:
				case CrmType.UniqueIdentifier: value = new Guid(text); break;
				case CrmType.Memo:
				case CrmType.String:
				case CrmType.EntityName:
				case CrmType.MultiSelectPicklist: value = text; break;
				case CrmType.Integer:
				case CrmType.Picklist:
				case CrmType.State:
				case CrmType.Status: value = int.Parse(text, NumberStyles.Integer, NumberFormatInfo.InvariantInfo); break;
				// Only "1", "true" and "True" give true; any other non-empty text gives false.
				case CrmType.Boolean: value = text == "1" || text == "true" || text == "True"; break;
				case CrmType.Float: if (!string.IsNullOrEmpty(text)) value = double.Parse(text, NumberStyles.Float, NumberFormatInfo.InvariantInfo); break;
				case CrmType.Decimal:
				// Allows a sign and a decimal point but no exponent or group separators, always
				// with invariant formatting.
				case CrmType.Money: if (!string.IsNullOrEmpty(text)) value = decimal.Parse(text, NumberStyles.Integer | NumberStyles.AllowDecimalPoint, NumberFormatInfo.InvariantInfo); break;
				case CrmType.Customer:
				case CrmType.Lookup:
				// The lookup text is "entity:guid[:label]". For example, "account:<guid>:Main"
				// stores the Guid under the name, "account" under name+"Target" and "Main" under
				// name+"Label". With decomposeReferences false, one Reference holding all three is
				// stored instead. Text without a colon past index 0 asserts and is skipped.
				case CrmType.Owner: int typeIdx = text.IndexOf(':'); if (typeIdx > 0) { int ctIdx = text.IndexOf(':', typeIdx + 1); if (ctIdx == -1) ctIdx = text.Length; value = new Guid(text.Substring(typeIdx + 1, ctIdx - typeIdx - 1)); string et = text.Substring(0, typeIdx); string label = null; if (resolveLabels && ctIdx < text.Length) label = text.Substring(ctIdx + 1); if (decomposeReferences) { entity[name + "Target"] = et; if (!string.IsNullOrEmpty(label)) entity[name + "Label"] = label; } else value = new Reference((Guid)value, et, label, false); } else { Trace.Assert(false, "unknown lookup format!"); return; } break;
				case CrmType.DateTime: value = ICrmServiceHelper.DeserializeTime(text); break;
				case CrmType.BigInt: value = long.Parse(text, NumberStyles.Integer, NumberFormatInfo.InvariantInfo); break;
				default: Trace.Assert(false, "unknown data type!"); return;
			}

			entity[name] = value;
		}

		/// <summary>
		/// Requests one page of one record with min-active-row-version set. It returns the
		/// MinActiveRowVersion text found among the EntitySet children, or null.
		/// </summary>
		public string GetMaxRowVersion(string entityName)
		{
			string query = "<fetch mapping='logical' page='1' count='1' min-active-row-version='1'>\r\n\t<entity name='" + entityName + "'>\r\n\t</entity>\r\n</fetch>";
			return (string)Invoke(null,
				query,
				WriteFetchRequest,
				delegate (XmlReader reader) // read
				{
					reader.ReadStartElement("EntitySet");
					while (reader.NodeType != XmlNodeType.EndElement && reader.Name != "EntitySet")
					{
						if (reader.LocalName == "MinActiveRowVersion")
							return reader.ReadElementContentAsString();
						reader.Skip();
					}
					reader.ReadEndElement();
					return null;
				});
		}

		public void InvokeRawFetch(string query, Action<Stream> handler)
		{
			InvokeRawFetch(null, query, handler);
		}

		/// <summary>
		/// Unlike ExecuteFetch, the response body is not parsed but handed to handler as a stream.
		/// </summary>
		private void InvokeRawFetch(string action, string query, Action<Stream> handler)
		{
			object request = InternalBeginInvoke(action, query, WriteFetchRequest);
			InvokeRawHandler(IsRaw, request, handler);
		}

		public ICrmWritableEntity CreateWritableEntity(string entityName)
		{
			return new XrmEntity(entityName);
		}

		/// <summary>
		/// The entity must be an XrmEntity, or the cast throws. The request object is the entity
		/// itself, tagged with its action.
		/// </summary>
		public object BuildCreateRequest(ICrmWritableEntity entity)
		{
			((XrmEntity)entity).Action = "Create";
			return entity;
		}

		public object BuildUpdateRequest(ICrmWritableEntity entity)
		{
			((XrmEntity)entity).Action = "Update";
			return entity;
		}

		/// <summary>
		/// The key attribute name comes from metadata when the entity is known and otherwise falls
		/// back to "id".
		/// </summary>
		public object BuildDeleteRequest(string entityName, Guid id)
		{
			XrmEntity entity = new XrmEntity(entityName) { Action = "Delete" };
			string pkName = "id";
			MetaEntity metaEntity = Metadata.TryGetEntity(entityName);
			if (metaEntity != null)
			{
				pkName = metaEntity.PrimaryKeyName;
			}
			entity[pkName] = id;
			return entity;
		}

		/// <summary>
		/// Represents the link as an entity with a two-attribute composite key, both holding Lookup
		/// references. The create flag selects Create or Delete.
		/// </summary>
		public object BuildUpdateManyToManyRequest(string entityName, string relationshipName, bool create,
			string attribute1, Guid k1, string target1,
			string attribute2, Guid k2, string target2
			)
		{
			XrmEntity entity = new XrmEntity(entityName);
			entity.Action = create ? "Create" : "Delete";
			entity.PrimaryKey = new string[] { attribute1, attribute2 };
			entity.Add(attribute1, CrmType.Lookup, new Reference(k1, target1));
			entity.Add(attribute2, CrmType.Lookup, new Reference(k2, target2));

			return entity;
		}

		/// <summary>
		/// ReadEntityResponse returns faults as exception objects, and here they are thrown.
		/// ExecuteMultiple instead leaves them in its result list.
		/// </summary>
		public object ExecuteRequest(object request)
		{
			object result = Invoke("/Execute",
				request,
				WriteEntityRequest,
				ReadEntityResponse);
			if (result is Exception ex) throw ex;
			return result;
		}

		[SuppressMessage("Microsoft.Performance", "CA1800:DoNotCastUnnecessarily")]
		private static void WriteEntityRequest(XmlWriter writer, object arg)
		{
			XrmEntity entity = (XrmEntity)arg;
			writer.WriteStartElement("Entity", xmlnsExecuteMultiple);
			writer.WriteAttributeString("EntityName", entity.LogicalName);
			writer.WriteAttributeString("Action", entity.Action);
			if (entity.PrimaryKey != null)
			{
				if (entity.PrimaryKey.Length > 1 || entity.PrimaryKey[0] != "id")
				{
					writer.WriteAttributeString("PrimaryKey", string.Join(";", entity.PrimaryKey));
				}
			}
			string attr = "?";
			try
			{
				foreach (var kvp in entity)
				{
					attr = kvp.Key;
					object value = kvp.Value;
					// A reference list becomes party children. A direct ActivityParty writes only
					// an addressused attribute, preferring PrimaryName over AddressUsed. Every
					// other reference writes "entity:guid" as text.
					var refList = value as IList<IReference>;
					if (refList != null)
					{
						writer.WriteStartElement(kvp.Key);
						foreach (var refValue in refList)
						{
							bool activityParty = false;
							writer.WriteStartElement("party");
							if (refValue is ActivityParty party)
							{
								activityParty = party.IsDirectParty;
								string addressUsed = party.AddressUsed;
								if (activityParty && !string.IsNullOrEmpty(party.PrimaryName) && addressUsed != party.PrimaryName)
								{
									addressUsed = party.PrimaryName;
								}
								if (!string.IsNullOrEmpty(addressUsed))
								{
									writer.WriteAttributeString("addressused", addressUsed);
								}
							}
							if (!activityParty)
							{
								writer.WriteString(refValue.EntityName + ":" + refValue.Id.ToString());
							}
							writer.WriteEndElement();
						}
						writer.WriteEndElement();
						continue;
					}

					// A single reference is sent as "entity:guid". A DateTime is converted to UTC
					// in round-trip "o" format. Other values use invariant formatting, so decimals
					// always use '.'.
					if (value is IReference entityReference)
					{
						value = entityReference.EntityName + ":" + entityReference.Id.ToString();
					}
					else if (value is DateTime dt)
					{
						// convert to UTC
						dt = dt.ToUniversalTime();
						value = dt.ToString("o");
					}

					writer.WriteElementString(kvp.Key, string.Format(CultureInfo.InvariantCulture, "{0}", value));
				}
			}
			catch (Exception ex)
			{
				// Wraps the failure with the entity name, the primary name or else the id in
				// brackets, and the attribute being written, for example "Error writing
				// account[Main], attribute 'revenue'". Failures in this lookup are swallowed so
				// that the original error is still reported.
				string div = entity.LogicalName;

				try
				{
					var metaEntity = Metadata.TryGetEntity(entity.LogicalName);
					if (metaEntity != null)
					{
						string pk = metaEntity.PrimaryKeyName;  // Primary Key field always contains Guid, for webservice we need to pass them as strings
						string pn = metaEntity.PrimaryFieldName;  //  Primary name field, always contains string

						string name = null;
						if (!string.IsNullOrEmpty(pn) && entity.TryGetValue(pn, out object oname) && oname is string)
							name = oname as string;

						if (string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(pk) && entity.TryGetValue(pk, out object oid) && oid is Guid gid)
						{
							name = gid.ToString();
						}

						if (!string.IsNullOrEmpty(name))
						{
							div = div + "[" + name + "]";
						}
					}

				}
				catch
				{
					// do nothing!
				}

				throw new System.Exception("Error writing " + div + ", attribute '" + attr + "'", ex);
			}
			writer.WriteEndElement();
		}

		/// <summary>
		/// Reads one Response element. A Result is typed by its Type attribute as bool, guid or
		/// string, and a Fault becomes an exception object that is returned, not thrown. When
		/// several appear, the last one wins. When neither appears, an "Unknown ExecuteMultiple
		/// Response" exception is returned.
		/// </summary>
		private static object ReadEntityResponse(XmlReader reader)
		{
			object result = null;
			reader.ReadStartElement();
			while (reader.NodeType == XmlNodeType.Element)
			{
				if (reader.LocalName == "Result")
				{
					string type = reader.GetAttribute("Type");
					reader.ReadStartElement();
					string value = reader.ReadContentAsString();
					if (type == "bool") result = value == "true";
					else if (type == "guid") result = new Guid(value);
					else result = value;
					reader.ReadEndElement(); // close Result
				}
				else if (reader.LocalName == "Fault")
				{
					result = ParseException(reader);
				}
				else
				{
					reader.Skip();
				}
			}
			if (result == null)
			{
				result = new RenvarenSoapException("Unknown ExecuteMultiple Response " + reader.LocalName);
			}
			reader.ReadEndElement(); // Response
			return result;
		}

		public object BuildChangeStatusRequest(string entityName, Guid id, int status, int state, string stateName, Dictionary<string, object> extendedInfo)
		{
			return null;
		}

		public object BuildChangeOwnerRequest(string entityName, Guid id, Guid ownerId, object ownerIdTarget)
		{
			return null;
		}

		/// <summary>
		/// Sends all entities in one request with ContinueOnError set. The list returned follows
		/// response order, each item being a value or an exception object.
		/// </summary>
		public System.Collections.IEnumerable ExecuteMultiple(List<object> requests)
		{
			return (System.Collections.IEnumerable)Invoke("/ExecuteMultiple",
				requests,
				ExecuteMultipleRequestWrite,
				ExecuteMultipleResponseRead);
		}

		private static void ExecuteMultipleRequestWrite(XmlWriter writer, object arg)
		{
			writer.WriteStartElement("ExecuteMultiple", xmlnsExecuteMultiple);
			writer.WriteAttributeString("ContinueOnError", "true");
			List<object> requests = (List<object>)arg;
			// Every item in the list must be an XrmEntity, or the foreach cast throws.
			foreach (XrmEntity entity in requests)
			{
				WriteEntityRequest(writer, entity);
			}
			writer.WriteEndElement();
		}

		/// <summary>
		/// An empty root element yields an empty list.
		/// </summary>
		private static object ExecuteMultipleResponseRead(XmlReader reader)
		{
			List<object> list = new List<object>();
			if (!reader.IsEmptyElement)
			{
				reader.ReadStartElement();
				while (reader.NodeType == XmlNodeType.Element)
				{
					if (reader.LocalName == "Response")
					{
						object result = ReadEntityResponse(reader);
						list.Add(result);
					}
					else
					{
						reader.Skip();
					}
				}
				reader.ReadEndElement();
			}
			else
			{
				reader.Skip();
			}
			return list;
		}

		public bool CanExecuteMultiple => true;

		public bool SupportsManyToMany { get; private set; }

		public bool SupportsInitializeFrom { get; private set; }
		/// <summary>The server accepts compressed requests (organization version 22 and later).</summary>
		public bool SupportsRequestCompression { get; private set; }

		/// <summary>
		/// The user id is passed in the action's query string. The response's TeamId children are
		/// collected, and other elements are ignored.
		/// </summary>
		public Guid[] QueryUserTeams(Guid userId)
		{
			return (Guid[])Invoke($"/$getUserTeams?$id={userId}",
				null,
				(a, b) => { },
				reader =>
				{
					var teams = new List<Guid>();
					if (!reader.IsEmptyElement)
					{
						reader.ReadStartElement();
						while (reader.NodeType == XmlNodeType.Element)
						{
							if (reader.LocalName == "TeamId")
							{
								teams.Add(new Guid(reader.ReadElementString()));
							}
							else
							{
								reader.Skip();
							}
						}
						reader.ReadEndElement();
					}
					return teams.ToArray();
				});
		}

		/// <summary>
		/// Serializes regInfo as RegistrationInfo, which it must be, and deserializes the reply as
		/// RegistrationResult.
		/// </summary>
		public RegistrationResult RegisterOrganization(object regInfo)
		{
			return (RegistrationResult)Invoke("$register",
				regInfo,
				RegisterOrganizationResponseWrite,
				RegisterOrganizationResponseRead);
		}

		private static void RegisterOrganizationResponseWrite(XmlWriter writer, object arg)
		{
			RegistrationInfo regInfo = (RegistrationInfo)arg;

			XmlSerializer serializer = new XmlSerializer(typeof(RegistrationInfo));
			serializer.Serialize(writer, regInfo);
		}

		private static RegistrationResult RegisterOrganizationResponseRead(XmlReader reader)
		{
			XmlSerializer serializer = new XmlSerializer(typeof(RegistrationResult));
			return (RegistrationResult)serializer.Deserialize(reader);
		}

		/// <summary>
		/// Serializes the argument as ConnectRequest, which it must be, and returns the
		/// deserialized ConnectResult.
		/// </summary>
		public ConnectResult CreateOrganization(object connectRequest)
		{
			return (ConnectResult)Invoke("/ConnectAsync",
				connectRequest,
				CreateOrganizationResponseWrite,
				CreateOrganizationResponseRead);
		}

		private static void CreateOrganizationResponseWrite(XmlWriter writer, object arg)
		{
			ConnectRequest request = (ConnectRequest)arg;
			XmlSerializer serializer = new XmlSerializer(typeof(ConnectRequest));
			serializer.Serialize(writer, request);
		}

		private static object CreateOrganizationResponseRead(XmlReader reader)
		{
			XmlSerializer serializer = new XmlSerializer(typeof(ConnectResult));
			return serializer.Deserialize(reader);
		}
		/// <summary>
		/// Saves the setup without connecting; the response is ignored.
		/// </summary>
		public void AddUserOnly(object syncSetup)
		{
			Invoke("/Connect?saveOnly=true",
				syncSetup,
				AddUserOnlyResponseWrite,
				AddUserOnlyResponseRead);
		}

		private static void AddUserOnlyResponseWrite(XmlWriter writer, object arg)
		{
			SyncSetup request = (SyncSetup)arg;

			XmlSerializer serializer = new XmlSerializer(typeof(SyncSetup));
			serializer.Serialize(writer, request);
		}

		private static object AddUserOnlyResponseRead(XmlReader reader)
		{
			return null;
		}
		/// <summary>
		/// Returns null unless Connect enabled the feature for an organization version of 18 or
		/// later. The response is read like a fetch page but with decomposeReferences false, so
		/// lookups arrive as Reference values. When several entities come back, the last one is
		/// copied into a new XrmEntity of the target name.
		/// </summary>
		public ICrmWritableEntity InitializeFrom(Guid sourceId, string sourceEntityName, string targetEntityName)
		{
			if (!SupportsInitializeFrom)
				return null;
			return (ICrmWritableEntity)Invoke("/InitializeFrom",
				null,
				(writer, state) =>
				{
					var request = new InitializeFromRequest() { SourceEntity = $"{sourceEntityName}:{sourceId}", TargetEntityName = targetEntityName, MappingMode = XrmMappingMode.Default };
					var serializer = new XmlSerializer(typeof(InitializeFromRequest));
					serializer.Serialize(writer, request);
				},
				reader =>
				{
					reader.ReadStartElement("EntitySet");
					Dictionary<string, CrmType> meta = ReadFetchResultMetadata(reader);

					bool isEmpty = reader.IsEmptyElement;
					reader.ReadStartElement("Entities");
					ServerEntity serverEntity = null;
					if (!isEmpty)
					{
						while (reader.NodeType != XmlNodeType.EndElement)
						{
							serverEntity = new ServerEntity();
							ReadFetchResultEntity(reader, serverEntity, meta, false);
						}
						reader.ReadEndElement();
					}

					if (serverEntity == null)
						return null;

					var entity = new XrmEntity(targetEntityName);
					foreach (var prop in serverEntity)
					{
						entity.Add(prop.Key, prop.Value);
					}
					return entity;
				});
		}

		/// <summary>
		/// Sends an unauthenticated WhoAmI and expects a 401 with a Bearer challenge. Its
		/// comma-separated key=value pairs fill AuthorizationInfo: `Bearer authorization_uri="u",
		/// client_id="c"` gives AuthorizationUri "u", ClientId "c" and a null Caps. A successful
		/// call or any other failure returns null.
		/// </summary>
		public static AuthorizationInfo GetAuthority(string url, bool isExternal = false, AuthorizationInfo authInfo = null)
		{
			authInfo = authInfo ?? new AuthorizationInfo();
			SimpleLoginInfo login = FixRenvarenUrl(new SimpleLoginInfo() { OrganizationUrl = url });
			XrmService service = new XrmService();
			string apiUrl = "/rest/v1/data/";
			if (!string.IsNullOrEmpty(login.CrmOrganization))
			{
				apiUrl += login.CrmOrganization;
			}
			service.Url = FixUrl(login.Url + apiUrl);
			try
			{
				service.ExecuteWhoAmI();
			}
			catch (Exception ex)
			{
				HttpException hex = ex as HttpException;
				if (hex != null && hex.StatusCode == 401)
				{
					if (hex.WWWAuthenticate?.StartsWith("Bearer ") ?? false)
					{
						var fields = hex.WWWAuthenticate.Substring("Bearer ".Length).Split(',')
							.Select(x => x.Trim().Split('='))
							.ToDictionary(x => x[0], x => x[1].Replace("\"", ""));
						authInfo.AuthorizationUri = fields.ContainsKey("authorization_uri") ? fields["authorization_uri"] : null;
						authInfo.ClientId = fields.ContainsKey("client_id") ? fields["client_id"] : null;
						authInfo.Caps = fields.ContainsKey("caps") ? fields["caps"] : null;
						return authInfo;
					}
				}
			}
			return null;
		}
		public Guid ConvertQuote(Guid quoteId, string targetEntityName)
		{
			return Guid.Empty;
		}
		#endregion
	}
}
