/*
 * Signs in to Salesforce, then reads and writes records on its behalf, passing every entity
 * Salesforce metadata does not know to a second CRM service. Connect must run first: it fills the
 * access token, instance URL, user and organization ids, and the organization object that the
 * query, permission, layout and upload methods use. Reads build SOQL from a fetch, page through
 * the REST query API and turn each JSON record into a ServerEntity, with ids translated through
 * the shared IdMapper. Writes are turned into request objects and passed to the lazily created
 * uploader. Partner SOAP calls are used only for login and lead conversion.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;
using MobileCrm.Data.FetchXml;
using MobileCrm.Data.Synchronization;
using MobileCrm.Data.WebService.Salesforce.Upload;
using MobileCrm.Data.WebService.Xrm;
using Renvaren.Common;
using Renvaren.Data;

namespace MobileCrm.Data.WebService.Salesforce
{
	/// <summary>
	/// Routes each entity either to Salesforce or to the companion CRM service in m_xrmService.
	/// Entities that SalesforceMetadata knows are read with SOQL over the REST query API and written
	/// through the sObject Collections / Composite APIs (SalesforceUploader); all other entities are
	/// forwarded unchanged.
	/// </summary>
	public class SalesforceService : WebServiceBase, ICrmService, ICompoundService, SalesforceUploader.IServiceContext
	{
		/// <summary>
		/// Used in the SOAP login and lead conversion paths and in every REST data URL built here.
		/// </summary>
		public const string ApiVersion = "52.0";
		/// <summary>
		/// Namespace of every partner SOAP element that is built or read in this class.
		/// </summary>
		private const string SoapNs = "urn:partner.soap.sforce.com";

		/// <summary>
		/// Only Connect with connectXrm sets this, so the forwarding methods rely on that path
		/// having run.
		/// </summary>
		private ICrmService m_xrmService;
		/// <summary>
		/// Filled through IdMapper.GetInstance on first use and handed back with ReleaseInstance in
		/// Dispose.
		/// </summary>
		private IdMapper m_idMapper;
		private SalesforceOrganization m_organization;
		private SalesforceUploader m_uploader;
		private SyncFilter m_syncFilter;
		/// <summary>
		/// Holds the SOAP session id or the OAuth access token. It is sent as the Bearer header on
		/// REST calls and as the SessionHeader on SOAP calls.
		/// </summary>
		private string m_accessToken;
		/// <summary>
		/// May hold a path-like value. UserId and GetLoggedUserPermissions keep only the text after
		/// its last '/'.
		/// </summary>
		private string m_userId;
		private string m_organizationId;
		/// <summary>
		/// Counts each REST or token call sent through ExecuteRequest and is added to the base
		/// count in NumApiCalls.
		/// </summary>
		private int m_restCalls;

		public SalesforceService()
		{
		}

		public SalesforceService(SimpleLoginInfo login)
		{
			Login = login;
		}

		#region Connect

		/// <summary>
		/// Signs in to Salesforce (OAuth2 refresh token or username/password SOAP login), reads the
		/// organization and, with connectXrm, connects the companion organization derived from it.
		/// On failure the half-built service is disposed and the exception propagates.
		/// </summary>
		public static SalesforceService Connect(LoginInfo settings, SimpleLoginInfo login, Action<string, string> log, bool connectXrm)
		{
			var service = new SalesforceService(login) { Log = log };
			try
			{
				// The sandbox flag makes GetLoginHost choose the test login host, both for the
				// OAuth token call and for a SOAP login that has no URL of its own.
				service.IsSandboxConnection = login.IsConnectedToSalesforceSandbox || SimpleLoginInfo.IsSalesforceSandboxLoginUrl(FixUrl(login.Url, true));
				// Mode 2 exchanges a stored refresh token; any other mode falls back to a
				// username/password SOAP login.
				if (login.OAuthMode == 2)
					service.LoginOAuth2(settings.ProtectedSettings.ServiceToken);
				else
					service.LoginSoap(login.UserName, login.Password);

				// OAuth2 login fills only the token and URL, so the user and organization ids come
				// from the userinfo endpoint. SOAP login has already set m_userId and skips this
				// call.
				if (service.m_userId == null)
				{
					var userInfo = JsonFactory.ParseAsDictionary(service.ExecuteRequest(service.CreateRequestForRest(service.SalesforceUrl + "/services/oauth2/userinfo", "GET")));
					service.m_userId = userInfo.GetValue<string>("user_id");
					service.m_organizationId = userInfo.GetValue<string>("organization_id");
				}
				string orgId = service.m_organizationId;
				// QueryRecords runs here before m_organization exists, so it builds the plain
				// query URL. The organization name falls back to its id when Name is missing.
				var org = service.QueryRecords("SELECT Name FROM Organization").FirstOrDefault();
				service.m_organization = new SalesforceOrganization(service.SalesforceUrl, orgId, org.GetValue<string>("Name") ?? orgId, Crypto.EncryptedFile.CalculateHMACSHA256);
				settings.SalesforceOrganizationUrl = service.SalesforceUrl;

				if (connectXrm)
				{
					// The second organization's login is derived from the Salesforce organization
					// just read, so m_organization must be set first.
					SimpleLoginInfo xrmLogin = service.m_organization.GetXrmOrganizationLogin(settings, false);
					try
					{
						service.m_xrmService = XrmService.Connect(settings, xrmLogin, log);
					}
					catch (HttpException ex) when (ex.StatusCode == (int)HttpStatusCode.Unauthorized)
					{
						// A 401 from the second service becomes a not-found error that carries
						// both logins; other errors propagate unchanged.
						throw new XrmOrganizationNotFoundException(BackEndType.Salesforce, login, xrmLogin, "Organization '" + xrmLogin.CrmOrganization + "' not found on server", ex);
					}
					// The settings' user id is updated only when the second service was connected.
					settings.SystemUserId = service.UserId;
				}
			}
			catch
			{
				// Releases the second service and the id mapper, if either was acquired, before
				// the original exception is rethrown.
				service.Dispose();
				throw;
			}
			return service;
		}

		private static string GetLoginHost(bool isSandbox)
		{
			return isSandbox ? "https://test.salesforce.com" : "https://login.salesforce.com";
		}

		/// <summary>Partner API login; keeps the session id and the instance URL.</summary>
		private void LoginSoap(string userName, string password)
		{
			// An explicit login URL wins; otherwise the production or test host is used. The SOAP
			// path carries ApiVersion.
			string loginUrl = (string.IsNullOrEmpty(Login?.Url) ? GetLoginHost(IsSandboxConnection) : FixUrl(Login.Url, true)) + "/services/Soap/u/" + ApiVersion;
			var body = new XElement(XName.Get("login", SoapNs), new XElement(XName.Get("username", SoapNs), userName), new XElement(XName.Get("password", SoapNs), password));
			// No session exists yet, so the envelope is sent without a SessionHeader.
			XElement result = InvokeSoap(loginUrl, body, withSession: false).Descendants(XName.Get("result", SoapNs)).First();
			m_accessToken = (string)result.Element(XName.Get("sessionId", SoapNs));
			string serverUrl = (string)result.Element(XName.Get("serverUrl", SoapNs));
			// Keeps everything before the first "/services" segment, so the REST paths appended
			// later start at the instance root.
			SalesforceUrl = serverUrl.Substring(0, serverUrl.IndexOf("/services", StringComparison.Ordinal));
			m_userId = (string)result.Element(XName.Get("userId", SoapNs));
			// organizationId sits nested inside userInfo in the reply, hence the Descendants
			// search instead of a direct child lookup.
			m_organizationId = (string)result.Descendants(XName.Get("organizationId", SoapNs)).FirstOrDefault();
		}

		/// <summary>Gets a fresh access token (and the instance URL) from the stored refresh token.</summary>
		private void LoginOAuth2(OAuthToken token)
		{
			var secrets = Configuration.Instance.Settings.ProtectedSettings.Secrets;
			// A null client secret is sent as an empty value rather than omitting the parameter.
			var result = RequestToken("grant_type=refresh_token&refresh_token=" + Uri.EscapeDataString(token.RefreshToken)
				+ "&client_id=" + Uri.EscapeDataString(secrets.SalesforceClientId) + "&client_secret=" + Uri.EscapeDataString(secrets.SalesforceClientSecret ?? ""), IsSandboxConnection);
			m_accessToken = result.GetValue<string>("access_token");
			SalesforceUrl = result.GetValue<string>("instance_url");
		}

		private Dictionary<string, object> RequestToken(string form, bool isSandbox)
		{
			// Token requests always go to the login host, never to the instance URL.
			var request = CreateRequestForUri(new Uri(GetLoginHost(isSandbox) + "/services/oauth2/token"));
			request.Method = "POST";
			request.ContentType = "application/x-www-form-urlencoded";
			request.SetBody(Encoding.UTF8.GetBytes(form));
			return JsonFactory.ParseAsDictionary(ExecuteRequest(request));
		}

		/// <summary>
		/// Redeems an authorization code. Result order: access token, user id, refresh token, user name.
		/// </summary>
		public string[] GetOAuth2Tokens(string code, bool isSandbox)
		{
			var secrets = Configuration.Instance.Settings.ProtectedSettings.Secrets;
			var result = RequestToken("grant_type=authorization_code&code=" + Uri.EscapeDataString(code)
				+ "&client_id=" + Uri.EscapeDataString(secrets.SalesforceClientId) + "&client_secret=" + Uri.EscapeDataString(secrets.SalesforceClientSecret ?? "")
				+ "&redirect_uri=" + Uri.EscapeDataString("https://www.crm-vendor.example/oauth.html"), isSandbox);
			m_accessToken = result.GetValue<string>("access_token");
			SalesforceUrl = result.GetValue<string>("instance_url");
			var userInfo = JsonFactory.ParseAsDictionary(ExecuteRequest(CreateRequestForRest(SalesforceUrl + "/services/oauth2/userinfo", "GET")));
			return new[] { m_accessToken, userInfo.GetValue<string>("user_id"), result.GetValue<string>("refresh_token"), userInfo.GetValue<string>("preferred_username") };
		}

		#endregion

		#region Properties

		public SimpleLoginInfo Login { get; private set; }
		public string SalesforceUrl { get; private set; }
		public string SalesforceSessionId => m_accessToken;
		public bool IsSandboxConnection { get; private set; }
		public SalesforceOrganization SfOrganization => m_organization;
		public ICrmService RenvarenMobileService => m_xrmService;
		public int ServerVersion => 1000;
		public object InternalWebService => this;
		public bool CanExecuteMultiple => true;
		/// <summary>REST calls of this service plus those sent through the base class.</summary>
		public new int NumApiCalls => base.NumApiCalls + m_restCalls;

		public IDatabase LocalDatabase { get; set; }
		public bool IsCreatedForSync { get; set; }
		public Action<string> SyncDetailLogWriter { get; set; }
		public Action<string> SyncDiagnosticLogWriter { get; set; }
		public LinkedContentManager LinkedContentManager { get; private set; }
		public Action<string, string> LogDelegate => Log;

		/// <summary>The local id of the signed-in user (its Salesforce id converted).</summary>
		public Guid UserId => string.IsNullOrEmpty(m_userId) ? Configuration.Instance.Settings.SystemUserId : IdMapper.SalesforceIdConverter.ToGuid(SalesforcePropertyMetadata.NormalizeSalesforceId(m_userId.Substring(m_userId.LastIndexOf('/') + 1)));

		public IdMapper IdMapper
		{
			get
			{
				// Obtains the shared mapper into the field by reference on each access; Dispose
				// releases that same instance.
				IdMapper.GetInstance(ref m_idMapper);
				return m_idMapper;
			}
		}

		/// <summary>
		/// Created on the first write, so a service that only reads never builds an uploader.
		/// </summary>
		private SalesforceUploader Uploader => m_uploader ?? (m_uploader = new SalesforceUploader(this, new SalesforceUploader.Configuration(false)));

		#endregion

		#region Logging

		public void LogSyncDetails(string message) => SyncDetailLogWriter?.Invoke(message);
		public void LogSyncDiagnostic(string message) => SyncDiagnosticLogWriter?.Invoke(message);

		/// <summary>Writes the API call counts of this sync into the sync details.</summary>
		public void LogDetails()
		{
			// The second service's count is reported as 0 when it was never connected.
			LogSyncDetails("<SalesforceApi Calls='" + NumApiCalls + "' XrmCalls='" + (m_xrmService?.NumApiCalls ?? 0) + "' />");
		}

		#endregion

		#region HTTP

		public HttpWebRequestSync CreateRequestForRest(string url, string method, Func<string> requestBodyBuilder = null)
		{
			// Relative paths such as nextRecordsUrl values get the instance URL prefixed; absolute
			// URLs are used as given.
			if (!url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
				url = SalesforceUrl + url;
			HttpWebRequestSync request = CreateRequestForUri(new Uri(url));
			request.Method = method;
			request.Accept = "application/json";
			request.Headers["Authorization"] = "Bearer " + m_accessToken;
			if (requestBodyBuilder != null)
			{
				request.ContentType = "application/json; charset=UTF-8";
				// The body builder runs now, once, when the request is created.
				request.SetBody(Encoding.UTF8.GetBytes(requestBodyBuilder()));
			}
			return request;
		}

		/// <summary>Sends the request and returns the reply text; an HTTP error becomes a RenvarenSoapException.</summary>
		public string ExecuteRequest(HttpWebRequestSync request)
		{
			// Counted before sending, so failed calls are included in NumApiCalls.
			m_restCalls++;
			ApiCallLogger?.Invoke(WebServiceKind.Salesforce);
			RequestSentDate = DateTime.UtcNow;
			string text;
			int status;
			try
			{
				using (var response = GetWebResponse(request))
				using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
				{
					text = reader.ReadToEnd();
					status = HttpRequestFactory.GetResponseCode(response);
					ResponseServerDate = response.Headers["Date"];
					// ServerTimeDiff is server time minus device time, in seconds. For example, a
					// server Date 5 s ahead of the device clock gives 5, and DeviceToServerTime
					// then adds 5 s.
					if (DateTime.TryParse(ResponseServerDate, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime serverDate))
						ServerTimeDiff = (serverDate - DateTime.UtcNow).TotalSeconds;
				}
			}
			catch (HttpException ex)
			{
				// An empty body or a 401 keeps the original HttpException so its status code is
				// still visible to callers; other errors get the parsed Salesforce message.
				if (string.IsNullOrEmpty(ex.ResponseText) || ex.StatusCode == (int)HttpStatusCode.Unauthorized)
					throw;
				throw BuildRenvarenSoapExceptionFromJsonResponse(ex.ResponseText, ex);
			}
			// Covers error statuses that reach this point without an exception.
			if (status >= 400)
				throw BuildRenvarenSoapExceptionFromJsonResponse(text, null);
			return text;
		}

		/// <summary>Builds an exception from a Salesforce error reply: [{"message","errorCode","fields"}] or {"errors":[...]}.</summary>
		public static RenvarenSoapException BuildRenvarenSoapExceptionFromJsonResponse(string json, Exception innerException)
		{
			object parsed;
			try
			{
				parsed = JsonFactory.Parse(json);
			}
			catch (Exception)
			{
				return new RenvarenSoapException(json, innerException);
			}
			// Accepts the three reply shapes: a bare array, an object with an "errors" array, or a
			// single error object, which is wrapped into a one-item array.
			object[] errors = parsed as object[] ?? (parsed as IDictionary<string, object>)?.GetValue<object[]>("errors") ?? new[] { parsed };
			var message = new StringBuilder();
			foreach (var error in errors.OfType<IDictionary<string, object>>())
			{
				if (message.Length > 0)
					message.Append(' ');
				message.Append(error.GetValue<string>("message"));
				// REST errors use errorCode and composite results use statusCode. For example,
				// [{"message":"Required fields are missing","errorCode":"REQUIRED_FIELD_MISSING"}]
				// becomes "Required fields are missing (REQUIRED_FIELD_MISSING)".
				string code = error.GetValue<string>("errorCode") ?? error.GetValue<string>("statusCode");
				if (code != null)
					message.Append(" (").Append(code).Append(')');
			}
			// Falls back to the raw JSON as the message when no error object was found; the raw
			// JSON is always kept as the ExtendedMessage.
			return new RenvarenSoapException(message.Length > 0 ? message.ToString() : json, innerException) { ExtendedMessage = json };
		}

		/// <summary>Sends a partner SOAP call (with the session header) and returns the reply envelope.</summary>
		private XElement InvokeSoap(string url, XElement body, bool withSession = true)
		{
			XNamespace env = "http://schemas.xmlsoap.org/soap/envelope/";
			var envelope = new XElement(env + "Envelope",
				withSession ? new XElement(env + "Header", new XElement(XName.Get("SessionHeader", SoapNs), new XElement(XName.Get("sessionId", SoapNs), m_accessToken))) : null,
				new XElement(env + "Body", body));
			var request = CreateRequestForUri(new Uri(url));
			request.Method = "POST";
			request.ContentType = "text/xml; charset=UTF-8";
			// The partner API expects an empty quoted SOAPAction header.
			request.Headers["SOAPAction"] = "\"\"";
			request.SetBody(Encoding.UTF8.GetBytes(envelope.ToString(SaveOptions.DisableFormatting)));
			using (var response = new XmlResponse(request, false, this))
				return XElement.Load(response.Reader);
		}

		#endregion

		#region Query

		/// <summary>Runs a SOQL query and yields every record, following nextRecordsUrl.</summary>
		internal IEnumerable<IDictionary<string, object>> QueryRecords(string soql)
		{
			// Before Connect has read the organization, the query URL is built directly from the
			// instance URL with an escaped SOQL string.
			string url = m_organization != null ? m_organization.GetRestQueryUrl(ApiVersion, soql, false) : SalesforceUrl + "/services/data/v" + ApiVersion + "/query?q=" + Uri.EscapeDataString(soql);
			// The method is lazy: each page costs one request, and only when the consumer reaches
			// it.
			while (url != null)
			{
				var result = JsonFactory.ParseAsDictionary(ExecuteRequest(CreateRequestForRest(url, "GET")));
				foreach (var record in result.GetValue<object[]>("records") ?? new object[0])
					yield return (IDictionary<string, object>)record;
				string next = result.GetValue<string>("nextRecordsUrl");
				// nextRecordsUrl is relative, so it is prefixed with the instance URL; an empty
				// value ends the loop.
				url = string.IsNullOrEmpty(next) ? null : SalesforceUrl + next;
			}
		}

		public static FetchRequestParams CreateFetchParamsWithSfPaging() => SalesforceFetchExtensions.CreateFetchParamsWithSfPaging();

		public static string GetRecordIdFromResultDict(IDictionary<string, object> record) => record?.GetValue<string>("Id");

		public Fetch GetSyncFilter(string entityName)
		{
			// The filter set is built once per service; Clone keeps callers from changing the
			// cached fetch.
			m_syncFilter = m_syncFilter ?? new SyncFilter(Configuration.Instance);
			return m_syncFilter.GetFilter(entityName).Clone();
		}

		public IEnumerable<ServerEntity> ExecuteFetch(string fetchQuery, FetchRequestParams ctx)
		{
			return ExecuteFetch(fetchQuery, ctx, true, null);
		}

		/// <summary>
		/// Salesforce entities are read with SOQL, page by page through nextRecordsUrl, until
		/// ctx.MaxCount records are returned; other entities are delegated to the companion service.
		/// </summary>
		public IEnumerable<ServerEntity> ExecuteFetch(string fetchQuery, FetchRequestParams ctx, bool includeLookupLabels, SalesforceEntityMetadata sfMetaEntity)
		{
			Fetch fetch = Fetch.Deserialize(fetchQuery);
			// Callers may pass the metadata in; otherwise it is looked up by local entity name,
			// and null means the entity is not a Salesforce one.
			sfMetaEntity = sfMetaEntity ?? SalesforceMetadata.GetEntityByRenvarenName(fetch.Entity.Name);
			if (sfMetaEntity == null)
			{
				foreach (var entity in m_xrmService.ExecuteFetch(fetchQuery, ctx))
					yield return entity;
				yield break;
			}
			if (ctx.HasSalesforcePaging())
				fetch.SetSalesforcePaging();

			var links = FetchToSoql.LinkEntityInfo.CreateFromFetch(fetch.Entity, sfMetaEntity);
			// Linked lookups are resolved by re-entering ExecuteFetch with label resolution off.
			var resolver = new LinkedPropertyResolver((q, p) => ExecuteFetch(q, p, false, null), includeLookupLabels, Log);
			bool includeFiles = LinkedContentManager?.IsScanForLinkedContentDocumentsInFetchesNeeded(sfMetaEntity) == true;
			// Label fields are requested only when the caller asked for them and the request
			// params allow it.
			string soql = FetchToSoql.Transform(fetch, IdMapper, UserId, includeFiles, includeLookupLabels && ctx.ResolveLabels, false, resolver, sfMetaEntity);

			int count = 0;
			var buffer = new List<ServerEntity>();
			foreach (var record in QueryRecords(soql))
			{
				var entity = new ServerEntity { LogicalName = sfMetaEntity.RenvarenName };
				ReadRecord(sfMetaEntity, record, string.Empty, entity);
				foreach (var link in links)
				{
					IDictionary<string, object> linked = record;
					// Walks nested relationship objects by the dotted path. For example,
					// "Account.Owner" reads record["Account"]["Owner"] and stops at null.
					foreach (var part in link.FullPathName.Split('.'))
						linked = linked?.GetValue<IDictionary<string, object>>(part);
					// A child (sub-query) link comes back as its own record list and is not flattened.
					if (linked != null && !linked.ContainsKey("records"))
						ReadRecord(link.SalesforceMetaEntity, linked, link.LinkEntity.Alias + ".", entity);
				}
				// Aggregate values are copied raw under their alias, since no property metadata
				// describes them.
				if (fetch.IsAggregate && fetch.Entity.Attributes != null)
				{
					foreach (var attribute in fetch.Entity.Attributes.Where(a => a.IsAggregate && a.Alias != null && record.ContainsKey(a.Alias)))
						entity[attribute.Alias] = record[attribute.Alias];
				}
				if (includeFiles)
					LinkedContentManager.LoadContentDocumentIdsFromResults((Dictionary<string, object>)record, sfMetaEntity.RenvarenName);
				buffer.Add(entity);
				// Flushes when MaxCount is reached or a page fills. For example, PageSize 2 and
				// MaxCount 5 yield after records 2, 4 and 5, then stop. New id mappings are
				// committed and the resolver runs before the buffered entities are handed out.
				if (++count >= ctx.MaxCount || buffer.Count >= ctx.PageSize)
				{
					IdMapper.Commit();
					resolver.Resolve();
					foreach (var e in buffer)
						yield return e;
					buffer.Clear();
					if (count >= ctx.MaxCount)
						break;
				}
			}
			// Emits the last partial page, after the same commit and resolve as a full page.
			IdMapper.Commit();
			resolver.Resolve();
			foreach (var e in buffer)
				yield return e;
			ctx.HasMoreRecords = false;
		}

		/// <summary>
		/// Copies the record's fields under their local names (with prefix): ids become local Guids
		/// (lookups also get name+"Target" and name+"Label"), dates DateTime, numbers their local type.
		/// </summary>
		private void ReadRecord(SalesforceEntityMetadata sfMeta, IDictionary<string, object> record, string prefix, ServerEntity entity)
		{
			string primaryKey = sfMeta.RenvarenMetaEntity.PrimaryKeyName;
			foreach (var property in sfMeta.GetAllProperties())
			{
				// Fields absent from the reply are skipped, while explicit nulls are stored as
				// null.
				if (!record.TryGetValue(property.SalesforceName, out object value))
					continue;
				MetaProperty meta = property.RenvarenMetaProperty;
				string name = prefix + property.RenvarenName;
				if (value == null)
				{
					entity[name] = null;
					continue;
				}
				if (meta.IsReference)
				{
					// The related object under the relationship name carries attributes.type,
					// which picks the target of polymorphic lookups. Without it, the property's
					// first target is used.
					var related = record.GetValue<IDictionary<string, object>>(property.SalesforceNameForQueryReference ?? "");
					string sfType = related?.GetValue<IDictionary<string, object>>("attributes")?.GetValue<string>("type");
					string target = (sfType != null ? SalesforceMetadata.GetEntityBySalesforceName(sfType)?.RenvarenName : null) ?? (property.HasTargets ? meta.Targets[0] : null);
					// Lookup ids are normalized and mapped to local Guids for the chosen target
					// entity.
					entity[name] = IdMapper.FindRenvarenId(SalesforcePropertyMetadata.NormalizeSalesforceId(Convert.ToString(value, CultureInfo.InvariantCulture)), target);
					entity[name + "Target"] = target;
					// A label is stored only if the related object actually returned the label
					// field.
					string labelField = property.GetLookupLabelPropertyName();
					if (related != null && labelField != null && related.TryGetValue(labelField, out object label))
						entity[name + "Label"] = label;
				}
				else if (meta.Type == CrmType.PrimaryKey)
					entity[name] = IdMapper.FindRenvarenId(SalesforcePropertyMetadata.NormalizeSalesforceId(Convert.ToString(value, CultureInfo.InvariantCulture)), sfMeta.RenvarenName);
				else
					entity[name] = ConvertValue(meta.Type, value);
				// When the property holding the Salesforce key maps to a different local name, the
				// local primary key is filled from the same id as well.
				if (property.RenvarenName == sfMeta.RenvarenPrimaryKeyName && property.RenvarenName != primaryKey && value is string id)
					entity[prefix + primaryKey] = IdMapper.FindRenvarenId(SalesforcePropertyMetadata.NormalizeSalesforceId(id), sfMeta.RenvarenName);
			}
			// The raw Id is a fallback: id2 keeps the Salesforce text, and the primary key is
			// derived only if no property filled it.
			if (record.TryGetValue("Id", out object sfId) && sfId is string sfIdText)
			{
				if (!entity.ContainsKey(prefix + "id2"))
					entity[prefix + "id2"] = sfIdText;
				if (!entity.ContainsKey(prefix + primaryKey))
					entity[prefix + primaryKey] = IdMapper.FindRenvarenId(SalesforcePropertyMetadata.NormalizeSalesforceId(sfIdText), sfMeta.RenvarenName);
			}
		}

		/// <summary>
		/// Numbers use the invariant culture, date strings are parsed as UTC, and nested objects or
		/// arrays pass through unchanged. Any other value becomes a string.
		/// </summary>
		private static object ConvertValue(CrmType type, object value)
		{
			switch (type)
			{
				case CrmType.DateTime:
					return value is string s ? DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal) : value;
				case CrmType.Integer:
					return Convert.ToInt32(value, CultureInfo.InvariantCulture);
				case CrmType.BigInt:
					return Convert.ToInt64(value, CultureInfo.InvariantCulture);
				case CrmType.Float:
				case CrmType.Double:
					return Convert.ToDouble(value, CultureInfo.InvariantCulture);
				case CrmType.Money:
				case CrmType.Decimal:
					return Convert.ToDecimal(value, CultureInfo.InvariantCulture);
				case CrmType.Boolean:
					return Convert.ToBoolean(value, CultureInfo.InvariantCulture);
				default:
					return value is IDictionary<string, object> || value is object[] ? value : Convert.ToString(value, CultureInfo.InvariantCulture);
			}
		}

		/// <summary>Runs each aggregate fetch; the entry is its first row, or the exception it threw.</summary>
		public IList<object> ExecuteMultipleAggregateFetches(List<Fetch> fetches)
		{
			// Results keep the input order, so result i always belongs to fetch i.
			var results = new List<object>(fetches.Count);
			foreach (var fetch in fetches)
			{
				try
				{
					// Only the first row is kept, or null when the fetch returned nothing.
					results.Add(ExecuteFetch(fetch.Serialize(), new FetchRequestParams()).FirstOrDefault());
				}
				catch (Exception ex)
				{
					// A failing fetch does not stop the rest; its exception takes its place in the
					// list.
					results.Add(ex);
				}
			}
			return results;
		}

		public void InvokeRawFetch(string query, Action<Stream> handler)
		{
			Fetch fetch = Fetch.Deserialize(query);
			// Entities that Salesforce metadata does not know go to the second service.
			if (!SalesforceMetadata.IsSalesforceEntity(fetch.Entity.Name))
			{
				m_xrmService.InvokeRawFetch(query, handler);
				return;
			}
			string soql = FetchToSoql.Transform(fetch, IdMapper, UserId, false, false, false);
			// Only the first page is read, and the handler gets that page's raw JSON.
			using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(ExecuteRequest(CreateRequestForRest(m_organization.GetRestQueryUrl(ApiVersion, soql, false), "GET")))))
				handler(stream);
		}

		public string GetMaxRowVersion(string entityName)
		{
			// Salesforce entities have no row version here, so null is returned for them.
			return SalesforceMetadata.IsSalesforceEntity(entityName) ? null : m_xrmService.GetMaxRowVersion(entityName);
		}

		/// <summary>Records deleted on Salesforce since the date (queryAll with IsDeleted), per synced entity.</summary>
		public IEnumerable<DeletedSObject> GetDeletedSObjects(DateTime since)
		{
			// The deleted endpoint takes ISO UTC timestamps with seconds precision.
			string start = since.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss'Z'", CultureInfo.InvariantCulture);
			foreach (var sfMeta in SalesforceMetadata.Entities.Where(e => e.IsReplicateable && e.RenvarenMetaEntity.IsEnabled))
			{
				// The end is set one minute past now, so deletions that happen during the sync are
				// still inside the window.
				string url = SalesforceUrl + "/services/data/v" + ApiVersion + "/sobjects/" + sfMeta.SalesforceName + "/deleted/?start=" + Uri.EscapeDataString(start)
					+ "&end=" + Uri.EscapeDataString(DateTime.UtcNow.AddMinutes(1).ToString("yyyy-MM-ddTHH:mm:ss'Z'", CultureInfo.InvariantCulture));
				var result = JsonFactory.ParseAsDictionary(ExecuteRequest(CreateRequestForRest(url, "GET")));
				string earliest = result.GetValue<string>("earliestDateAvailable");
				// earliestDateAvailable is passed on with each deleted record so callers can tell
				// whether the requested start was covered.
				DateTime? earliestDate = earliest == null ? (DateTime?)null : DateTime.Parse(earliest, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
				foreach (IDictionary<string, object> record in result.GetValue<object[]>("deletedRecords") ?? new object[0])
				{
					string id = SalesforcePropertyMetadata.NormalizeSalesforceId(record.GetValue<string>("id"));
					Guid local = IdMapper.FindRenvarenId(id, sfMeta.RenvarenName);
					// Without a local database, every deleted record is treated as present
					// locally.
					bool hasLocalId = LocalDatabase == null || LocalDatabase.ExecuteScalar("SELECT 1 FROM [" + sfMeta.RenvarenName + "] WHERE [" + sfMeta.RenvarenMetaEntity.PrimaryKeyName + "]=?", local) != null;
					yield return new DeletedSObject(sfMeta.RenvarenMetaEntity, local, hasLocalId, earliestDate);
				}
			}
		}

		/// <summary>One record deleted on Salesforce.</summary>
		public sealed class DeletedSObject
		{
			public DeletedSObject(MetaEntity meta, Guid renvarenId, bool hasLocalId, DateTime? earliestDateAvailable)
			{
				Meta = meta;
				RenvarenId = renvarenId;
				HasLocalId = hasLocalId;
				EarliestDateAvailable = earliestDateAvailable;
			}

			public MetaEntity Meta { get; }
			public Guid RenvarenId { get; }
			public bool HasLocalId { get; }
			public DateTime? EarliestDateAvailable { get; }
		}

		#endregion

		#region Permissions, layouts, currencies

		/// <summary>
		/// Reads the object and field permissions of the user's permission sets and the share
		/// objects of the synced entities. Entity masks hold a 4-bit depth per EntityPermission.
		/// </summary>
		public void GetLoggedUserPermissions(out Dictionary<string, uint> entityPermissions, out Dictionary<string, Dictionary<string, uint>> fieldPermissions, out Dictionary<string, string> sharedObjects)
		{
			// Each permission's 4-bit slot gets the Organization depth. For example, a permission
			// whose enum value is 2 gets this value shifted left by 8 bits.
			const uint Org = (uint)EntityPermissionDepth.Organization;
			// The quote escape keeps the id usable inside the SOQL string literal.
			string userId = m_userId.Substring(m_userId.LastIndexOf('/') + 1).Replace("'", "\\'");
			// Limits both permission queries to the permission sets assigned to this user.
			string parents = " WHERE ParentId IN (SELECT PermissionSetId FROM PermissionSetAssignment WHERE AssigneeId = '" + userId + "')";
			entityPermissions = new Dictionary<string, uint>();
			foreach (var record in QueryRecords("SELECT SobjectType, PermissionsRead, PermissionsCreate, PermissionsEdit, PermissionsDelete FROM ObjectPermissions" + parents))
			{
				var sfMeta = SalesforceMetadata.GetEntityBySalesforceName(record.GetValue<string>("SobjectType"));
				if (sfMeta == null)
					continue;
				uint mask = 0;
				if (IsTrue(record, "PermissionsRead")) mask |= Org << ((int)EntityPermission.Read * 4);
				// Edit access grants Write, Append, AppendTo, Assign and Share at once.
				if (IsTrue(record, "PermissionsEdit")) mask |= (Org << ((int)EntityPermission.Write * 4)) | (Org << ((int)EntityPermission.Append * 4)) | (Org << ((int)EntityPermission.AppendTo * 4)) | (Org << ((int)EntityPermission.Assign * 4)) | (Org << ((int)EntityPermission.Share * 4));
				if (IsTrue(record, "PermissionsCreate")) mask |= Org << ((int)EntityPermission.Create * 4);
				if (IsTrue(record, "PermissionsDelete")) mask |= Org << ((int)EntityPermission.Delete * 4);
				// Masks are ORed across the user's permission sets, so any set that grants a right
				// is enough.
				entityPermissions.TryGetValue(sfMeta.RenvarenName, out uint old);
				entityPermissions[sfMeta.RenvarenName] = old | mask;
			}
			fieldPermissions = new Dictionary<string, Dictionary<string, uint>>();
			foreach (var record in QueryRecords("SELECT SobjectType, Field, PermissionsRead, PermissionsEdit FROM FieldPermissions" + parents))
			{
				var sfMeta = SalesforceMetadata.GetEntityBySalesforceName(record.GetValue<string>("SobjectType"));
				string field = record.GetValue<string>("Field");
				// Field comes as "Object.Field", for example "Account.Name", so only the part
				// after the dot is looked up.
				var property = sfMeta?.GetPropertyBySalesforceName(field.Substring(field.IndexOf('.') + 1));
				if (property == null)
					continue;
				// Read maps to Read, and Edit maps to both Create and Update.
				uint permission = (uint)((IsTrue(record, "PermissionsRead") ? PropertyPermission.Read : 0) | (IsTrue(record, "PermissionsEdit") ? PropertyPermission.Create | PropertyPermission.Update : 0));
				if (!fieldPermissions.TryGetValue(sfMeta.RenvarenName, out var fields))
					fieldPermissions[sfMeta.RenvarenName] = fields = new Dictionary<string, uint>();
				fields.TryGetValue(property.RenvarenName, out uint old);
				fields[property.RenvarenName] = old | permission;
			}
			// Lists every object the organization exposes, so share objects are reported only when
			// they exist.
			var objects = new HashSet<string>(JsonFactory.ParseAsDictionary(ExecuteRequest(CreateRequestForRest(SalesforceUrl + "/services/data/v" + ApiVersion + "/sobjects", "GET")))
				.GetValue<object[]>("sobjects").OfType<IDictionary<string, object>>().Select(o => o.GetValue<string>("name")));
			sharedObjects = new Dictionary<string, string>();
			foreach (var sfMeta in SalesforceMetadata.Entities)
			{
				// Custom names drop their last character before "Share" is appended; "Invoice__c"
				// becomes "Invoice__Share", and "Account" becomes "AccountShare".
				string share = sfMeta.IsCustomEntity ? sfMeta.SalesforceName.Substring(0, sfMeta.SalesforceName.Length - 1) + "Share" : sfMeta.SalesforceName + "Share";
				if (objects.Contains(share))
					sharedObjects[sfMeta.RenvarenName] = share;
			}
		}

		/// <summary>
		/// A missing key counts as false.
		/// </summary>
		private static bool IsTrue(IDictionary<string, object> record, string key)
		{
			return record.TryGetValue(key, out object value) && Convert.ToBoolean(value, CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Downloads the record type to page layout mappings (and picklist values per record type)
		/// of the layoutable entities and stores them.
		/// </summary>
		public void SyncLayoutConfiguration()
		{
			foreach (var sfMeta in SalesforceMetadata.Entities.Where(e => e.IsLayoutable))
			{
				var layouts = JsonFactory.ParseAsDictionary(ExecuteRequest(CreateRequestForRest(SalesforceUrl + "/services/data/v" + ApiVersion + "/sobjects/" + sfMeta.SalesforceName + "/describe/layouts", "GET")));
				var map = new Dictionary<string, string>();
				var picklists = new List<SalesforceEntityMetadata.PicklistForRecordType>();
				foreach (IDictionary<string, object> mapping in layouts.GetValue<object[]>("recordTypeMappings") ?? new object[0])
				{
					string recordTypeId = mapping.GetValue<string>("recordTypeId");
					map[recordTypeId] = mapping.GetValue<string>("layoutId");
					// The mapping flagged as default sets the entity's default record type.
					if (IsTrue(mapping, "defaultRecordTypeMapping"))
						sfMeta.DefaultRecordTypeId = recordTypeId;
					foreach (IDictionary<string, object> picklist in mapping.GetValue<object[]>("picklistsForRecordType") ?? new object[0])
					{
						// Each record type's picklist restrictions are kept separately, together
						// with its default value.
						var item = new SalesforceEntityMetadata.PicklistForRecordType(recordTypeId, picklist.GetValue<string>("picklistName"));
						foreach (IDictionary<string, object> value in picklist.GetValue<object[]>("picklistValues") ?? new object[0])
						{
							item.Values.Add(value.GetValue<string>("value"));
							if (IsTrue(value, "defaultValue"))
								item.DefaultValue = value.GetValue<string>("value");
						}
						picklists.Add(item);
					}
				}
				// The map and picklists are replaced per entity, not merged with earlier values.
				sfMeta.RecordTypeLayoutMap = map;
				sfMeta.PicklistsForRecordType = picklists.ToArray();
			}
			// Stored once, after every layoutable entity has been read.
			SalesforceMetadata.SaveLayoutConfiguration();
		}

		/// <summary>
		/// Copies the active Salesforce currencies (multi-currency organizations only) into the local
		/// transactioncurrency table.
		/// </summary>
		public void UpdateTransactionCurrencies(IDatabase db)
		{
			// Without a local currency table there is nothing to fill.
			MetaEntity meta = Metadata.TryGetEntity("transactioncurrency");
			if (meta == null)
				return;
			List<IDictionary<string, object>> currencies;
			try
			{
				currencies = QueryRecords("SELECT Id, IsoCode, ConversionRate, DecimalPlaces FROM CurrencyType WHERE IsActive = true").ToList();
			}
			catch (RenvarenSoapException ex)
			{
				// CurrencyType exists only in multi-currency organizations, so a query error is
				// logged and the update is skipped.
				Log?.Invoke("Currencies not read: {0}", ex.Message);
				return;
			}
			using (var transaction = db.BeginTransaction())
			{
				foreach (var currency in currencies)
				{
					string iso = currency.GetValue<string>("IsoCode");
					var values = new Dictionary<string, object>
					{
						{ meta.PrimaryKeyName, IdMapper.SalesforceIdConverter.ToGuid(SalesforcePropertyMetadata.NormalizeSalesforceId(currency.GetValue<string>("Id"))) },
						{ "isocurrencycode", iso }, { "currencyname", iso }, { "currencysymbol", iso },
						{ "exchangerate", Convert.ToDecimal(currency["ConversionRate"], CultureInfo.InvariantCulture) },
						{ "currencyprecision", Convert.ToInt32(currency["DecimalPlaces"], CultureInfo.InvariantCulture) }
					};
					// Only columns that the local metadata knows are written.
					var columns = values.Keys.Where(k => meta[k] != null).ToList();
					// INSERT OR REPLACE keyed on the primary key updates currencies that were
					// already stored.
					db.ExecuteNonQuery("INSERT OR REPLACE INTO [transactioncurrency] ([" + string.Join("],[", columns) + "]) VALUES (" + string.Join(",", columns.Select(c => "?")) + ")", columns.Select(c => values[c]).ToArray());
				}
				// All rows are committed together, or none are if a row fails.
				transaction.Commit();
			}
		}

		#endregion

		#region Sync helpers

		public void InitializeLinkedContentManager(bool isFullSync)
		{
			LinkedContentManager = new LinkedContentManager(this);
			LinkedContentManager.Init(isFullSync);
		}

		/// <summary>Keeps the database the after-sync cleanup will work on.</summary>
		public void BuildCleanupAfterSyncCache(IDatabase db)
		{
			// Only keeps the database; CleanupAfterSync prefers this one over the database it is
			// passed.
			LocalDatabase = db;
		}

		/// <summary>Removes the local files no longer linked to any record; returns the rows removed.</summary>
		public int CleanupAfterSync(IDatabase db, Action<string> log)
		{
			LocalDatabase = LocalDatabase ?? db;
			int count = LinkedContentManager?.ExecuteContentDocumentCleanup() ?? 0;
			log?.Invoke("CleanupAfterSync: " + count);
			// A negative count from the cleanup is reported as 0.
			return Math.Max(count, 0);
		}

		public void TryDeleteSyncLogRecords(IEnumerable<Guid> recordIds)
		{
			try
			{
				foreach (var id in recordIds)
					LocalDatabase?.ExecuteNonQuery("DELETE FROM [rs_changelog] WHERE [id]=?", id);
			}
			catch (Exception ex)
			{
				// Failures are logged and swallowed, so the sync goes on.
				Log?.Invoke("WARN: sync log records not deleted: {0}", ex.Message);
			}
		}

		/// <summary>Forgets every local-to-Salesforce id mapping (the mapping database is deleted).</summary>
		public static void DiscardPersistedIdMappings()
		{
			IdMapper.Delete();
		}

		public static IList<object[]> SplitToBatches(ICollection<object> requests, int batchSize)
		{
			// Groups by index divided by the batch size. For example, 5 requests with size 2 give
			// [0,1], [2,3] and [4].
			return requests.Select((r, i) => new { r, i }).GroupBy(x => x.i / batchSize).Select(g => g.Select(x => x.r).ToArray()).ToList();
		}

		/// <summary>Questionnaire lookup conversion (see the top-level class).</summary>
		public abstract class LookupQuestionSyncProcessor : Salesforce.LookupQuestionSyncProcessor
		{
		}

		#endregion

		#region Requests

		public ICrmWritableEntity CreateWritableEntity(string entityName) => new XrmEntity(entityName);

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

		public object BuildDeleteRequest(string entityName, Guid id)
		{
			var entity = new XrmEntity(entityName) { Action = "Delete" };
			// Falls back to "id" when the entity has no metadata.
			entity[Metadata.TryGetEntity(entityName)?.PrimaryKeyName ?? "id"] = id;
			return entity;
		}

		/// <summary>
		/// These operations are passed to the second service unchanged.
		/// </summary>
		public object BuildChangeStatusRequest(string entityName, Guid id, int status, int state, string stateName, Dictionary<string, object> extendedInfo)
			=> m_xrmService.BuildChangeStatusRequest(entityName, id, status, state, stateName, extendedInfo);

		public object BuildChangeOwnerRequest(string entityName, Guid id, Guid ownerId, object ownerIdTarget)
			=> m_xrmService.BuildChangeOwnerRequest(entityName, id, ownerId, ownerIdTarget);

		public object BuildUpdateManyToManyRequest(string entityName, string relationshipName, bool create, string attribute1, Guid k1, string target1, string attribute2, Guid k2, string target2)
			=> m_xrmService.BuildUpdateManyToManyRequest(entityName, relationshipName, create, attribute1, k1, target1, attribute2, k2, target2);

		public ICrmWritableEntity InitializeFrom(Guid sourceId, string sourceEntityName, string targetEntityName) => m_xrmService.InitializeFrom(sourceId, sourceEntityName, targetEntityName);

		public Guid ConvertQuote(Guid quoteId, string targetEntityName) => m_xrmService.ConvertQuote(quoteId, targetEntityName);

		public DateTime DeviceToServerTime(DateTime deviceTime) => deviceTime.AddSeconds(ServerTimeDiff);

		/// <summary>A single request; a failure comes back as an exception and is thrown.</summary>
		public object ExecuteRequest(object request)
		{
			// One request goes through the same batch path; an exception returned in place of a
			// result is rethrown here.
			object result = ExecuteMultiple(new List<object> { request }).Cast<object>().FirstOrDefault();
			if (result is Exception ex)
				throw ex;
			return result;
		}

		public IEnumerable ExecuteMultiple(List<object> requests) => Uploader.ExecuteMultiple(requests);

		public IEnumerable ExecuteMultipleXrmRequests(List<object> requests) => m_xrmService.ExecuteMultiple(requests);

		/// <summary>Converts leads through the partner SOAP API (convertLead); one result per input.</summary>
		public List<ConvertLeadResult> SendConvertLeadRequest(ICollection<ConvertLeadInput> inputs)
		{
			XName N(string name) => XName.Get(name, SoapNs);
			// Optional ids and names are left out when null; the flags are always sent as "true"
			// or "false".
			var body = new XElement(N("convertLead"), inputs.Select(i => new XElement(N("leadConverts"),
				i.AccountId != null ? new XElement(N("accountId"), i.AccountId) : null,
				i.ContactId != null ? new XElement(N("contactId"), i.ContactId) : null,
				new XElement(N("convertedStatus"), i.ConvertedStatus),
				new XElement(N("doNotCreateOpportunity"), i.DoNotCreateOpportunity ? "true" : "false"),
				new XElement(N("leadId"), i.LeadId),
				i.OpportunityName != null ? new XElement(N("opportunityName"), i.OpportunityName) : null,
				new XElement(N("overwriteLeadSource"), i.OverwriteLeadSource ? "true" : "false"),
				i.OwnerId != null ? new XElement(N("ownerId"), i.OwnerId) : null,
				new XElement(N("sendNotificationEmail"), i.SendNotificationEmail ? "true" : "false"))));
			// Sent to the instance URL with the current session header.
			var reply = InvokeSoap(SalesforceUrl + "/services/Soap/u/" + ApiVersion, body);
			return reply.Descendants(N("result")).Select(r =>
			{
				var error = r.Element(N("errors"));
				return new ConvertLeadResult((string)r.Element(N("accountId")), (string)r.Element(N("contactId")), (string)r.Element(N("leadId")), (string)r.Element(N("opportunityId")),
					(string)r.Element(N("success")) == "true",
					error == null ? (ConvertLeadErrorDescription?)null : new ConvertLeadErrorDescription(string.Join(",", error.Elements(N("fields")).Select(f => f.Value)), (string)error.Element(N("message")), (string)error.Element(N("statusCode"))));
			}).ToList();
		}

		#endregion

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				// Both shared resources are released and cleared before the base class is
				// disposed.
				m_xrmService?.Dispose();
				m_xrmService = null;
				m_idMapper?.ReleaseInstance();
				m_idMapper = null;
			}
			base.Dispose(disposing);
		}
	}
}
