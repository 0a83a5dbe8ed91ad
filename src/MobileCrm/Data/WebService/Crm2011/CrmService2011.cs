/*
 * Talks to the 2011-style organization SOAP endpoint for sync and record work. Connect picks one
 * sign-in scheme: a refreshing OAuth bearer token, a WS-Security token header, or Windows
 * credentials. It stores that scheme in m_bearer, m_securityHeader or Credentials, then checks the
 * connection with WhoAmI and RetrieveVersion and writes the user, business unit, organization and
 * version into the settings. Every later call goes through Call or BeginCall, which add addressing
 * and security headers only when a security token is in use; Execute reads the reply's Results
 * into a dictionary. The Build* methods only create request objects, which ExecuteRequest and
 * ExecuteMultiple send, while fetches page through RetrieveMultiple lazily and file columns move
 * in blocks between an initialize and a commit message.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Renvaren.Data;

namespace MobileCrm.Data.WebService.Crm2011
{
	/// <summary>
	/// Client of the Dynamics CRM 2011+ organization service (XRMServices/2011/Organization.svc): SOAP Execute and
	/// RetrieveMultiple calls, signed in with an OAuth bearer token, a federation token or Windows credentials.
	/// </summary>
	public class CrmService2011 : WebServiceBase, ICrmService3
	{
		const string ContractsNs = "http://schemas.microsoft.com/xrm/2011/Contracts";
		const string CrmContractsNs = "http://schemas.microsoft.com/crm/2011/Contracts";
		const string ServicesNs = "http://schemas.microsoft.com/xrm/2011/Contracts/Services";
		const string ActionBase = ServicesNs + "/IOrganizationService/";
		const string OrganizationPath = "/XRMServices/2011/Organization.svc";
		const string DefaultRedirectUrl = "https://www.crm-vendor.example/oauth.html";
		/// <summary>
		/// The largest block DownloadFileColumnContent requests and UploadFileColumnContent sends,
		/// 4 MiB; e.g. a 10 MiB file moves as blocks of 4, 4 and 2 MiB.
		/// </summary>
		const int FileBlockSize = 4 * 1024 * 1024;

		/// <summary>
		/// Writes every request and reads fetched entities and, by default, Execute results; it
		/// differs from m_typedSerializer only by having DeserializeCrmPrimitiveTypes on.
		/// </summary>
		readonly XrmSerializer m_serializer = new XrmSerializer { DeserializeCrmPrimitiveTypes = true };
		/// <summary>Reads option sets and money in their wrapped forms, so a read entity can be sent back as it is.</summary>
		readonly XrmSerializer m_typedSerializer = new XrmSerializer();
		/// <summary>
		/// Serializes token checks and renewals, so requests running at once on one service don't
		/// renew the same token twice; the bearer closures and the security header wrapper both
		/// take it.
		/// </summary>
		readonly object m_tokenLock = new object();
		/// <summary>
		/// Starts at 5.0 and is replaced in Connect by the RetrieveVersion reply when that parses;
		/// CanExecuteMultiple and the settings' CrmWebServiceMinorVersion read it.
		/// </summary>
		Version m_version = new Version(5, 0);
		/// <summary>
		/// Set by Connect for OAuth2 and online sign-in and called by GetCustomHeaders for each
		/// request, so every request carries a token checked, and renewed if needed, just before
		/// sending.
		/// </summary>
		Func<string> m_bearer;
		/// <summary>
		/// Set through UseSecurityHeader for external and federation sign-in; when non-null, Call
		/// and BeginCall write WS-Addressing headers and this token into each envelope. Connect's
		/// branches set at most one of this and m_bearer.
		/// </summary>
		Func<SecurityToken> m_securityHeader;

		public CrmService2011()
		{
			PreAuthenticate = true;
			AllowAutoRedirect = true;
			EnableDecompression = true;
		}

		#region Connect and sign-in

		public static ICrmService Connect(LoginInfo settings, SimpleLoginInfo login, Action<string, string> Log)
		{
			var service = new CrmService2011 { Log = Log };
			try
			{
				// Bearer and Windows sign-in post to the endpoint's /web address;
				// UseSecurityHeader later sets Url back to the bare endpoint.
				string orgUrl = FixUrl(login.OrganizationUrl, true);
				string endpoint = orgUrl + OrganizationPath;
				service.Url = endpoint + "/web";
				// The schemes are tried in a fixed order: OAuth2 user with a stored service token,
				// external user with a security token, online organization, federation with an
				// auth URL, else Windows credentials. The first match wins, so an online
				// organization whose user has a service token still uses that token.
				if (login.UserMode == UserMode.OAuth2 && settings.ProtectedSettings.ServiceToken != null)
				{
					var token = settings.ProtectedSettings.ServiceToken;
					// Captures the stored token and, once AccessExpireDate has passed, renews it
					// in place with its refresh token and the organization URL as resource, so the
					// renewed values stay in the settings' token.
					service.m_bearer = () =>
					{
						lock (service.m_tokenLock)
							if (token.AccessExpireDate < DateTime.UtcNow)
								RefreshAccessToken(token, orgUrl, settings);
						return token.AccessToken;
					};
				}
				else if (login.IsExternalMode && settings.ExtToken is SecurityToken)
				{
					// The external token is read from the settings on each call, so a token
					// replaced there is used by the next request.
					service.UseSecurityHeader(endpoint, () => (SecurityToken)settings.ExtToken);
				}
				else if (settings.IsOnlineCrm || login.IsOnlineUrl)
				{
					// The online token lives in this closure's variable and is issued again only
					// when there is none yet or it is no longer valid.
					SecurityToken online = null;
					service.m_bearer = () =>
					{
						lock (service.m_tokenLock)
							if (online == null || !online.IsValid)
								online = OAuth2Service.Issue(endpoint + "/web?SdkClientVersion=8.1.0.383", login, null);
						return online.Token;
					};
				}
				else if (settings.IsFederationCrm && !string.IsNullOrEmpty(settings.Crm2011AuthUrl))
				{
					SecurityToken federation = null;
					// This closure takes no lock itself; UseSecurityHeader runs it under
					// m_tokenLock.
					service.UseSecurityHeader(endpoint, () =>
					{
						if (federation == null || !federation.IsValid)
							federation = FederationService.Issue(null, settings.Crm2011AuthUrl, endpoint,
								FederationService.CreateUserNameSecurityToken(login), "http://docs.oasis-open.org/ws-sx/ws-trust/200512/SymmetricKey");
						return federation;
					});
				}
				else
				{
					// Neither token field is set here, so requests go without extra auth headers
					// and rely on these network credentials.
					service.Credentials = login.ToNetworkCredentials();
				}

				// These are the first server calls, so a wrong sign-in fails here; a version text
				// that doesn't parse only leaves m_version at 5.0.
				var whoAmI = service.Execute(new InternalRequest("WhoAmI") { Namespace = CrmContractsNs });
				var version = service.Execute(new InternalRequest("RetrieveVersion") { Namespace = CrmContractsNs });
				Version v;
				if (version.TryGetValue("Version", out object text) && Version.TryParse((string)text, out v))
					service.m_version = v;
				settings.SystemUserId = (Guid)whoAmI["UserId"];
				settings.BusinessUnitId = (Guid)whoAmI["BusinessUnitId"];
				settings.OrganizationId = (Guid)whoAmI["OrganizationId"];
				settings.ServerVersion = service.ServerVersion;
				// Stores the major number, e.g. 9 for a reply of 9.1.0.0.
				settings.CrmWebServiceMinorVersion = service.m_version.Major;
				return service;
			}
			catch
			{
				// Any failure disposes the half-built service before the exception goes on, so the
				// caller gets either a working service or an exception.
				service.Dispose();
				throw;
			}
		}

		/// <summary>
		/// Url becomes the bare endpoint and Version12 is turned on; the given token function then
		/// runs under m_tokenLock for each request's header.
		/// </summary>
		void UseSecurityHeader(string endpoint, Func<SecurityToken> token)
		{
			Url = endpoint;
			Version12 = true;
			m_securityHeader = () =>
			{
				lock (m_tokenLock)
					return token();
			};
		}

		/// <summary>
		/// Replaces the base headers only for bearer sign-in; the token function runs here, per
		/// request, so the expiry check happens at send time.
		/// </summary>
		protected override Dictionary<string, string> GetCustomHeaders()
		{
			if (m_bearer != null)
				return new Dictionary<string, string> { { "Authorization", "Bearer " + m_bearer() } };
			return base.GetCustomHeaders();
		}

		/// <summary>The authority (sign-in server) the organization names in its Bearer challenge.</summary>
		public static AuthorizationInfo GetAuthority(LoginInfo settings, string url, bool netCore, bool useCommonEndpoints)
		{
			using (var oauth = new OAuth2Service())
			{
				var authority = oauth.GetAuthority(FixUrl(url, true) + OrganizationPath + "/web?SdkClientVersion=8.1.0.383");
				return new AuthorizationInfo
				{
					AuthorizationUri = useCommonEndpoints && authority.Host.Contains("microsoftonline") ? "https://" + authority.Host + "/common" : "https://" + authority.Host + "/" + authority.Tenant,
					ClientId = settings.ProtectedSettings.ServiceToken?.ClientId,
				};
			}
		}

		/// <summary>
		/// The sign-in server's base address: a host, a base URL or an authorize/token URL given as authority
		/// (none: the Azure AD common endpoint; another host without a path: its ADFS endpoint).
		/// </summary>
		static string AuthorityBase(string authority)
		{
			if (string.IsNullOrEmpty(authority))
				authority = Xrm.XrmService.DefaultAuthority;
			if (!authority.Contains("://"))
				authority = "https://" + authority;
			authority = authority.TrimEnd('/');
			// Cutting at '/oauth2' lets a full authorize or token URL be given while callers
			// append their own '/oauth2/...' path without doubling it.
			int i = authority.IndexOf("/oauth2", StringComparison.OrdinalIgnoreCase);
			if (i > 0)
				return authority.Substring(0, i);
			var uri = new Uri(authority);
			if (uri.AbsolutePath.Length > 1)
				return authority;
			return authority + (uri.Host.Contains("microsoftonline") ? "/common" : "/adfs");
		}

		/// <summary>
		/// Builds the authorization-code address the user's browser opens; the code it yields is
		/// redeemed by GetAccessToken with the same client id and the organization as resource.
		/// isOpenId adds the openid scope and forceLogin makes the sign-in page ask again.
		/// </summary>
		public static string MakeAuthorizationUrl(string orgUrl, bool forceLogin, bool isExternal, string authority, bool isOpenId, string clientId)
		{
			var sb = new StringBuilder(AuthorityBase(authority));
			sb.Append("/oauth2/authorize?response_type=code");
			sb.AppendFormat("&client_id={0}", HttpUtility.UrlEncode(clientId));
			sb.AppendFormat("&redirect_uri={0}", HttpUtility.UrlEncode(DefaultRedirectUrl));
			sb.AppendFormat("&resource={0}", HttpUtility.UrlEncode(FixUrl(orgUrl, true)));
			if (isOpenId)
				sb.Append("&scope=openid");
			if (forceLogin)
				sb.Append("&prompt=login");
			return sb.ToString();
		}

		/// <summary>Redeems the authorization code for the organization's tokens.</summary>
		public OAuthToken GetAccessToken(string code, string orgUrl, string redirectUrl, bool isExternal, string authority, bool isOpenId, string clientId)
		{
			// The token keeps its authority and client id so RefreshAccessToken can later reach
			// the same token endpoint with the same client; the user's unique name is derived once
			// the tokens are in.
			var token = new OAuthToken { AuthorityEndpoint = authority ?? Xrm.XrmService.DefaultAuthority, ClientId = clientId, AuthType = isOpenId ? "openid" : null };
			string form = "grant_type=authorization_code&code=" + HttpUtility.UrlEncode(code) + "&client_id=" + HttpUtility.UrlEncode(clientId) +
				"&redirect_uri=" + HttpUtility.UrlEncode(redirectUrl) + "&resource=" + HttpUtility.UrlEncode(FixUrl(orgUrl, true));
			RequestToken(this, token, form);
			token.DefineUserUniqueName();
			return token;
		}

		/// <summary>Gets a new access token for resource (default: the organization) with the refresh token.</summary>
		public static void RefreshAccessToken(OAuthToken token, string resource = null, LoginInfo settings = null)
		{
			// Without a resource the configured organization is used, from the given settings or
			// else the global configuration; a throwaway service carries the request, so no
			// signed-in service is needed.
			resource = resource ?? (settings ?? Configuration.Instance.Settings).OrganizationUrl;
			string form = "grant_type=refresh_token&refresh_token=" + HttpUtility.UrlEncode(token.RefreshToken) + "&client_id=" + HttpUtility.UrlEncode(token.ClientId) +
				"&resource=" + HttpUtility.UrlEncode(FixUrl(resource, true));
			using (var service = new CrmService2011())
				RequestToken(service, token, form);
		}

		static void RequestToken(WebServiceBase service, OAuthToken token, string form)
		{
			// Posts the form to the authority's token endpoint and writes the reply into the given
			// token in place.
			var request = service.CreateRequest(AuthorityBase(token.AuthorityEndpoint) + "/oauth2/token");
			request.Method = "POST";
			request.ContentType = "application/x-www-form-urlencoded";
			SetRequestData(request, Encoding.UTF8.GetBytes(form));
			// The clock is read before the request, so expiry counts from send time: with
			// expires_in 3600 the token is taken as expired one hour after the request started.
			DateTime start = DateTime.UtcNow;
			var response = GetJsonResponse(request);
			token.AccessToken = (string)response["access_token"];
			token.AccessExpireDate = start.AddSeconds(int.Parse((string)response["expires_in"], CultureInfo.InvariantCulture));
			// A reply without a new refresh or ID token keeps the values the token already held.
			if (response.TryGetValue("refresh_token", out object refresh))
				token.RefreshToken = (string)refresh;
			if (response.TryGetValue("id_token", out object id))
				token.IdToken = (string)id;
		}

		#endregion

		#region SOAP calls

		/// <summary>
		/// WS-Addressing Action and To, both marked mustUnderstand, followed by the security
		/// token's XML written raw; Call and BeginCall use this only when m_securityHeader is set.
		/// </summary>
		void WriteHeaders(XmlWriter writer, string action)
		{
			const string addressing = "http://www.w3.org/2005/08/addressing";
			writer.WriteStartElement("a", "Action", addressing);
			writer.WriteAttributeString("mustUnderstand", "http://www.w3.org/2003/05/soap-envelope", "1");
			writer.WriteString(action);
			writer.WriteEndElement();
			writer.WriteStartElement("a", "To", addressing);
			writer.WriteAttributeString("mustUnderstand", "http://www.w3.org/2003/05/soap-envelope", "1");
			writer.WriteString(Url);
			writer.WriteEndElement();
			writer.WriteRaw(m_securityHeader().CreateXmlToken());
		}

		/// <summary>
		/// Every synchronous SOAP call passes here; bearer and Windows sign-in need no SOAP
		/// headers, so the header writer is passed only for a security token.
		/// </summary>
		object Call(string operation, object context, Action<XmlWriter, object> writeBody, Func<XmlReader, object> readResult)
		{
			string action = ActionBase + operation;
			if (m_securityHeader == null)
				return Invoke(action, context, writeBody, readResult);
			return Invoke(action, context, writeBody, w => WriteHeaders(w, action), readResult);
		}

		/// <summary>
		/// The asynchronous form for streamed replies: ExecuteFetch wraps its result in
		/// XmlResponse, and the raw methods hand it to InvokeRawHandler.
		/// </summary>
		object BeginCall(string operation, object context, Action<XmlWriter, object> writeBody)
		{
			string action = ActionBase + operation;
			return InternalBeginInvoke(action, context, writeBody, m_securityHeader == null ? null : (Action<XmlWriter>)(w => WriteHeaders(w, action)));
		}

		void WriteExecute(XmlWriter writer, object request)
		{
			writer.WriteStartElement("Execute", ServicesNs);
			m_serializer.WriteXmlNamespaces(writer);
			m_serializer.WriteRequest(writer, "request", ServicesNs, (InternalRequest)request);
			writer.WriteEndElement();
		}

		/// <summary>Sends one request and gives back its Results (with crmTypes: option sets and money wrapped).</summary>
		Dictionary<string, object> Execute(InternalRequest request, bool crmTypes = false)
		{
			// Children of ExecuteResult other than a non-empty Results are skipped, so a message
			// without results gives an empty dictionary.
			var serializer = crmTypes ? m_typedSerializer : m_serializer;
			return (Dictionary<string, object>)Call("Execute", request, WriteExecute, reader =>
			{
				var results = new Dictionary<string, object>();
				reader.ReadStartElement("ExecuteResponse", ServicesNs);
				reader.ReadStartElement("ExecuteResult", ServicesNs);
				while (reader.NodeType == XmlNodeType.Element)
				{
					if (reader.LocalName == "Results" && !reader.IsEmptyElement)
						serializer.Deserialize(reader, "Results", ContractsNs, results);
					else
						reader.Skip();
				}
				return results;
			});
		}

		/// <summary>
		/// The fetch XML text itself is sent as a FetchExpression query.
		/// </summary>
		void WriteRetrieveMultiple(XmlWriter writer, object query)
		{
			writer.WriteStartElement("RetrieveMultiple", ServicesNs);
			m_serializer.WriteXmlNamespaces(writer);
			writer.WriteStartElement("query", ServicesNs);
			writer.WriteAttributeString("type", "http://www.w3.org/2001/XMLSchema-instance", "b:FetchExpression");
			writer.WriteElementString("Query", ContractsNs, (string)query);
			writer.WriteEndElement();
			writer.WriteEndElement();
		}

		#endregion

		#region ICrmService

		/// <summary>
		/// Always 5 for this client, whatever RetrieveVersion reported; the real version is in
		/// m_version.
		/// </summary>
		public int ServerVersion => 5;

		public object InternalWebService => this;

		/// <summary>
		/// Worked cases: major 6 or later is true; within 5.x, build 9690 or above is true, and
		/// e.g. 5.0.9689.0 is false.
		/// </summary>
		public bool CanExecuteMultiple => m_version.Major > 5 || m_version.Build >= 9690;

		/// <summary>
		/// Shifts by ServerTimeDiff seconds, e.g. a difference of -30 moves 12:00:30 to 12:00:00.
		/// </summary>
		public DateTime DeviceToServerTime(DateTime deviceTime)
		{
			return deviceTime.AddSeconds(ServerTimeDiff);
		}

		/// <summary>
		/// Lazy: nothing is sent until enumerated, and each page's response stays open while its
		/// entities are yielded; disposing the enumerator closes it. ctx carries Page, Cookie,
		/// HasMoreRecords, LastRowVersion and MinActiveRowVersion between pages and back to the
		/// caller.
		/// </summary>
		public IEnumerable<ServerEntity> ExecuteFetch(string fetchQuery, FetchRequestParams ctx)
		{
			int count = ctx.MaxCount;
			while (count > 0)
			{
				// PrepareFetch gets the number of records still wanted and whether labels are left
				// unresolved.
				var request = BeginCall("RetrieveMultiple", ctx.PrepareFetch(fetchQuery, count, !ctx.ResolveLabels), WriteRetrieveMultiple);
				using (var response = new XmlResponse(request, true, this, m_xmlReaderSettings))
				{
					var reader = response.Reader;
					reader.ReadStartElement("RetrieveMultipleResponse", ServicesNs);
					reader.ReadStartElement("RetrieveMultipleResult", ServicesNs);
					// Reset for every page, so a reply without MoreRecords ends the paging.
					ctx.HasMoreRecords = false;
					while (reader.NodeType == XmlNodeType.Element)
					{
						switch (reader.LocalName)
						{
							case "Entities":
								if (reader.IsEmptyElement)
								{
									reader.Skip();
									break;
								}
								reader.ReadStartElement();
								// Each entity after the first of a page is constructed from the
								// page's first entity.
								ServerEntity shared = null;
								while (reader.NodeType == XmlNodeType.Element)
								{
									var entity = ReadEntity(reader, new ServerEntity(shared));
									if (shared == null)
										shared = entity;
									yield return entity;
									if (count-- <= 0)
										break;
								}
								// Entities left once the count is used up are skipped, so the
								// reader reaches the end of Entities and the later result elements
								// can still be read.
								while (reader.NodeType == XmlNodeType.Element)
									reader.Skip();
								reader.ReadEndElement();
								break;
							case "MoreRecords":
								ctx.HasMoreRecords = reader.ReadElementContentAsBoolean();
								break;
							case "PagingCookie":
								ctx.Cookie = reader.ReadElementContentAsString();
								// Takes the digits after last= on the cookie's versionnumber
								// element, e.g. versionnumber last="12345" gives '12345'; no match
								// clears LastRowVersion.
								var m = Regex.Match(ctx.Cookie ?? "", "versionnumber[^>]*?last=[\"'](\\d+)");
								ctx.LastRowVersion = m.Success ? m.Groups[1].Value : null;
								break;
							case "MinActiveRowVersion":
								string row = reader.ReadElementContentAsString();
								// Empty and '-1' mean no value; a real one is kept and
								// RequestMinActiveRowVersion turned off so later pages don't ask
								// again.
								if (!string.IsNullOrEmpty(row) && row != "-1")
								{
									ctx.MinActiveRowVersion = row;
									ctx.RequestMinActiveRowVersion = false;
								}
								break;
							default:
								reader.Skip();
								break;
						}
					}
				}
				// Stops when the server has no more records or the wanted count is used up;
				// otherwise the next page number is requested.
				if (!ctx.HasMoreRecords || count <= 0)
					break;
				ctx.Page++;
			}
		}

		/// <summary>
		/// Attributes go through DeserializeAndDecomposeReferences and LogicalName is set; other
		/// children are skipped, and an empty element leaves the entity as given.
		/// </summary>
		ServerEntity ReadEntity(XmlReader reader, ServerEntity entity)
		{
			if (reader.IsEmptyElement)
			{
				reader.Skip();
				return entity;
			}
			reader.ReadStartElement();
			while (reader.NodeType == XmlNodeType.Element)
			{
				if (reader.LocalName == "Attributes")
					m_serializer.DeserializeAndDecomposeReferences(reader, "Attributes", ContractsNs, entity);
				else if (reader.LocalName == "LogicalName")
					entity.LogicalName = reader.ReadElementContentAsString();
				else
					reader.Skip();
			}
			reader.ReadEndElement();
			return entity;
		}

		public string GetMaxRowVersion(string entityName)
		{
			// Fetches one record only to read the MinActiveRowVersion the reply carries; the empty
			// loop still matters because enumerating is what sends the request. If the server
			// reports none, ctx keeps what it held.
			var ctx = new FetchRequestParams { MaxCount = 1, PageSize = 1, RequestMinActiveRowVersion = true };
			foreach (var e in ExecuteFetch("<fetch mapping='logical'><entity name='" + entityName + "'></entity></fetch>", ctx))
			{
			}
			return ctx.MinActiveRowVersion;
		}

		public void InvokeRawFetch(string query, Action<Stream> handler)
		{
			InvokeRawHandler(false, BeginCall("RetrieveMultiple", query, WriteRetrieveMultiple), handler);
		}

		/// <summary>Retrieves one record (columns null: all) and hands the raw Execute reply to handler.</summary>
		public void RetrieveRecordRaw(string entityName, Guid id, string[] columns, Action<Stream> handler)
		{
			// Columns null sets AllColumns, so every attribute is returned.
			var request = new InternalRequest("Retrieve")
			{
				["Target"] = new EntityReference(entityName, id),
				["ColumnSet"] = new ColumnSet(columns) { AllColumns = columns == null },
			};
			InvokeRawHandler(false, BeginCall("Execute", request, WriteExecute), handler);
		}

		public ICrmWritableEntity CreateWritableEntity(string entityName)
		{
			return new CrmEntity2011(entityName);
		}

		public ICrmWritableEntity InitializeFrom(Guid sourceId, string sourceEntityName, string targetEntityName)
		{
			// Read with crmTypes so option sets and money stay wrapped, then copied into a new
			// writable entity that can be created on the server as it is; a reply without Entity
			// gives an empty target.
			var results = Execute(new InternalRequest("InitializeFrom")
			{
				Namespace = CrmContractsNs,
				["EntityMoniker"] = new EntityReference(sourceEntityName, sourceId),
				["TargetEntityName"] = targetEntityName,
				["TargetFieldType"] = TargetFieldType.All,
			}, true);
			var target = new CrmEntity2011(targetEntityName);
			if (results.TryGetValue("Entity", out object value) && value is ServerEntity entity)
				foreach (var kv in entity)
					target[kv.Key] = kv.Value;
			return target;
		}

		public Guid ConvertQuote(Guid quoteId, string targetEntityName)
		{
			// Only conversion to a sales order is supported; any other target returns Guid.Empty
			// without a server call, as does a reply without the order.
			if (targetEntityName != "salesorder")
				return Guid.Empty;
			var results = Execute(new InternalRequest("ConvertQuoteToSalesOrder")
			{
				Namespace = CrmContractsNs,
				["QuoteId"] = quoteId,
				["ColumnSet"] = new ColumnSet("salesorderid"),
			});
			return results.TryGetValue("Entity", out object value) && value is ServerEntity order ? order.GetKey("salesorderid") : Guid.Empty;
		}

		/// <summary>
		/// These only build requests; ExecuteRequest or ExecuteMultiple sends them, and
		/// ParseResponse turns the results into the caller's value.
		/// </summary>
		public object BuildCreateRequest(ICrmWritableEntity entity)
		{
			return new InternalCreateRequest { ["Target"] = entity };
		}

		public object BuildUpdateRequest(ICrmWritableEntity entity)
		{
			return new InternalRequest("Update") { ["Target"] = entity };
		}

		public object BuildDeleteRequest(string entityName, Guid id)
		{
			return new InternalRequest("Delete") { ["Target"] = new EntityReference(entityName, id) };
		}

		/// <summary>
		/// Closing an opportunity, case, quote or order needs its own message with a close activity; an e-mail
		/// given the sent status (3) with SendCrm is sent by the server (SendEmail); any other state change is a
		/// SetState.
		/// </summary>
		public object BuildChangeStatusRequest(string entityName, Guid id, int status, int state, string stateName, Dictionary<string, object> extendedInfo)
		{
			// E.g. an e-mail given status 3 with SendCrm in extendedInfo becomes SendEmail,
			// whatever state is passed.
			if (entityName == "email" && status == 3 && extendedInfo != null && extendedInfo.ContainsKey("SendCrm"))
				return new InternalRequest("SendEmail")
				{
					Namespace = CrmContractsNs,
					["EmailId"] = id,
					["IssueSend"] = true,
					["TrackingToken"] = string.Empty,
				};
			// Worked mapping: opportunity state 1 wins and 2 loses; quote 2 wins and 3 closes;
			// order 3 fulfils and 2 cancels; case 1 resolves. Other states of these, and every
			// other entity, fall through to SetState.
			string message = null, closeEntity = null;
			switch (entityName)
			{
				case "opportunity":
					message = state == 1 ? "WinOpportunity" : state == 2 ? "LoseOpportunity" : null;
					closeEntity = "opportunityclose";
					break;
				case "incident":
					message = state == 1 ? "CloseIncident" : null;
					closeEntity = "incidentresolution";
					break;
				case "quote":
					message = state == 2 ? "WinQuote" : state == 3 ? "CloseQuote" : null;
					closeEntity = "quoteclose";
					break;
				case "salesorder":
					message = state == 3 ? "FulfillSalesOrder" : state == 2 ? "CancelSalesOrder" : null;
					closeEntity = "orderclose";
					break;
			}
			if (message == null)
				return new InternalRequest("SetState")
				{
					Namespace = CrmContractsNs,
					["EntityMoniker"] = new EntityReference(entityName, id),
					["State"] = new OptionSetValue(state),
					["Status"] = new OptionSetValue(status),
				};

			var close = new CrmEntity2011(closeEntity);
			// The close activity points back at the record through salesorderid, opportunityid,
			// incidentid or quoteid.
			close[entityName == "salesorder" ? "salesorderid" : entityName + "id"] = new EntityReference(entityName, id);
			if (extendedInfo != null && entityName == "opportunity")
				InitializeOpportunityClose(close, extendedInfo);
			// The parameter name follows the close entity, e.g. CloseIncident takes
			// IncidentResolution.
			string parameter = closeEntity == "incidentresolution" ? "IncidentResolution" : closeEntity == "orderclose" ? "OrderClose" : closeEntity == "quoteclose" ? "QuoteClose" : "OpportunityClose";
			return new InternalRequest(message)
			{
				Namespace = CrmContractsNs,
				[parameter] = close,
				["Status"] = new OptionSetValue(status),
			};
		}

		/// <summary>
		/// Fills the opportunity close activity with the field values (lower-case names, e.g. actualrevenue,
		/// description) given with the state change; control entries (CloseOpportunity, ReviseQuote...) and ids stay out.
		/// </summary>
		public static void InitializeOpportunityClose(CrmEntity2011 close, Dictionary<string, object> extendedInfo)
		{
			// Example: {CloseOpportunity=true, actualrevenue=100m, description='x'} sets
			// actualrevenue to CrmMoney(100) and description; CloseOpportunity is skipped for its
			// capitals, and opportunityid, already set by the caller, is not overwritten.
			foreach (var kv in extendedInfo)
			{
				object value = kv.Value;
				if (kv.Key != kv.Key.ToLowerInvariant() || close.ContainsKey(kv.Key) || value is Guid)
					continue;
				if (value is decimal money)
					value = new CrmMoney(money);
				close[kv.Key] = value;
			}
		}

		public object BuildChangeOwnerRequest(string entityName, Guid id, Guid ownerId, object ownerIdTarget)
		{
			// An owner target that isn't a string is taken as a systemuser.
			return new InternalRequest("Assign")
			{
				Namespace = CrmContractsNs,
				["Target"] = new EntityReference(entityName, id),
				["Assignee"] = new EntityReference((ownerIdTarget as string) ?? "systemuser", ownerId),
			};
		}

		public object BuildUpdateManyToManyRequest(string entityName, string relationshipName, bool create, string attribute1, Guid k1, string target1, string attribute2, Guid k2, string target2)
		{
			// Two records of the same entity get PrimaryEntityRole 'Referencing', telling the
			// server which side Target is on.
			return new InternalRequest(create ? "Associate" : "Disassociate")
			{
				["Target"] = new EntityReference(target1, k1),
				["Relationship"] = new Relationship { SchemaName = relationshipName, PrimaryEntityRole = target1 == target2 ? "Referencing" : null },
				["RelatedEntities"] = new List<EntityReference> { new EntityReference(target2, k2) },
			};
		}

		public object ExecuteRequest(object request)
		{
			var req = (InternalRequest)request;
			return req.ParseResponse(Execute(req));
		}

		/// <summary>Runs the requests in one ExecuteMultiple; each result is the request's result or its fault (an Exception).</summary>
		public IEnumerable ExecuteMultiple(List<object> requests)
		{
			// ContinueOnError keeps later requests running after a fault and ReturnResponses asks
			// for every result. The output has one item per request, in request order, matched by
			// RequestIndex; a request the reply leaves out gets an exception object instead.
			var list = requests.Cast<InternalRequest>().ToList();
			var results = Execute(new InternalRequest("ExecuteMultiple")
			{
				["Requests"] = list,
				["Settings"] = new ExecuteMultipleSettings { ContinueOnError = true, ReturnResponses = true },
			});
			var responses = (results.TryGetValue("Responses", out object value) ? value as List<InternalResponse> : null) ?? new List<InternalResponse>();
			var output = new List<object>();
			for (int i = 0; i < list.Count; i++)
			{
				var response = responses.FirstOrDefault(r => r.RequestIndex == i);
				if (response == null)
					output.Add(new RenvarenSoapException("No response for request " + i));
				else if (response.Fault != null)
					output.Add(response.Fault);
				else
					output.Add(list[i].ParseResponse(response));
			}
			return output;
		}

		#endregion

		#region ICrmService3 (file columns)

		public byte[] DownloadFileColumnContent(IReference parentRecord, string fieldName)
		{
			var init = Execute(new InternalRequest("InitializeFileBlocksDownload")
			{
				Namespace = CrmContractsNs,
				["Target"] = new EntityReference(parentRecord.EntityName, parentRecord.Id),
				["FileAttributeName"] = fieldName,
			});
			// The continuation token ties each DownloadBlock to this download; e.g. 10 MiB takes
			// three block calls, and a size of 0 gives an empty array without any.
			string continuation = (string)init["FileContinuationToken"];
			long size = Convert.ToInt64(init["FileSizeInBytes"], CultureInfo.InvariantCulture);
			var data = new MemoryStream();
			for (long offset = 0; offset < size; offset += FileBlockSize)
			{
				var block = Execute(new InternalRequest("DownloadBlock")
				{
					Namespace = CrmContractsNs,
					["FileContinuationToken"] = continuation,
					["Offset"] = offset,
					["BlockLength"] = Math.Min((long)FileBlockSize, size - offset),
				});
				var bytes = (byte[])block["Data"];
				data.Write(bytes, 0, bytes.Length);
			}
			return data.ToArray();
		}

		public void UploadFileColumnContent(IReference parentRecord, string fieldName, string fileName, byte[] binaryContent)
		{
			var init = Execute(new InternalRequest("InitializeFileBlocksUpload")
			{
				Namespace = CrmContractsNs,
				["Target"] = new EntityReference(parentRecord.EntityName, parentRecord.Id),
				["FileAttributeName"] = fieldName,
				["FileName"] = fileName,
			});
			string continuation = (string)init["FileContinuationToken"];
			var blocks = new List<string>();
			// blocks.Count == 0 makes an empty file still send one empty block, so the commit
			// always has a block list; e.g. 9 MiB goes as 4, 4 and 1 MiB.
			for (int offset = 0; offset < binaryContent.Length || blocks.Count == 0; offset += FileBlockSize)
			{
				// Each block id is the Base64 of a new GUID, so all ids have the same length and
				// differ within the upload.
				string blockId = Convert.ToBase64String(Guid.NewGuid().ToByteArray());
				var block = new byte[Math.Min(FileBlockSize, binaryContent.Length - offset)];
				Array.Copy(binaryContent, offset, block, 0, block.Length);
				Execute(new InternalRequest("UploadBlock")
				{
					Namespace = CrmContractsNs,
					["BlockId"] = blockId,
					["BlockData"] = block,
					["FileContinuationToken"] = continuation,
				});
				blocks.Add(blockId);
			}
			// The commit lists the block ids in the order they were sent, which sets the file's
			// content order, and takes the MIME type from the file name.
			Execute(new InternalRequest("CommitFileBlocksUpload")
			{
				Namespace = CrmContractsNs,
				["FileContinuationToken"] = continuation,
				["FileName"] = fileName,
				["MimeType"] = MimeMapping(fileName),
				["BlockList"] = blocks.ToArray(),
			});
		}

		static string MimeMapping(string fileName)
		{
			// Extensions match case-insensitively, e.g. 'Scan.JPEG' gives image/jpeg; no name, no
			// extension or any other extension gives application/octet-stream.
			switch (Path.GetExtension(fileName ?? "").ToLowerInvariant())
			{
				case ".pdf": return "application/pdf";
				case ".png": return "image/png";
				case ".jpg":
				case ".jpeg": return "image/jpeg";
				case ".txt": return "text/plain";
				default: return "application/octet-stream";
			}
		}

		public void DeleteFileColumnContent(Guid fileId)
		{
			Execute(new InternalRequest("DeleteFile") { Namespace = CrmContractsNs, ["FileId"] = fileId });
		}

		#endregion

		#region Dynamics specific calls

		/// <summary>Runs a custom action (a message by its unique name) and gives back its output parameters.</summary>
		public Dictionary<string, object> ExecuteCustomAction(string actionName, IDictionary<string, object> parameters)
		{
			// Written with an empty namespace instead of CrmContractsNs; parameters are copied as
			// given and the raw Results dictionary is returned.
			var request = new InternalRequest(actionName) { Namespace = "" };
			if (parameters != null)
				foreach (var p in parameters)
					request[p.Key] = p.Value;
			return Execute(request);
		}

		/// <summary>Business process flow instances are read by the fetch as it stands (no row-version paging).</summary>
		public IEnumerable<ServerEntity> ExecuteBusinessProcessFlowInstanceFetch(MobileCrm.Data.FetchXml.Fetch fetch, FetchRequestParams p)
		{
			return ExecuteFetch(fetch.Serialize(), p);
		}

		/// <summary>Creates (new) or updates the business process flow instance.</summary>
		public void UpdateBusinessProcessFlowInstace(ICrmWritableEntity entity, Dictionary<string, object> extendedInfo, bool isNew)
		{
			ExecuteRequest(isNew ? BuildCreateRequest(entity) : BuildUpdateRequest(entity));
		}

		/// <summary>Logical names and type codes of all the organization's entities.</summary>
		public List<EntityMetadata> RetrieveMetadata()
		{
			var results = Execute(new InternalRequest("RetrieveAllEntities")
			{
				["EntityFilters"] = EntityFilters.Entity,
				["RetrieveAsIfPublished"] = true,
			});
			// A reply without EntityMetadata gives an empty list.
			return (results.TryGetValue("EntityMetadata", out object value) ? value as List<EntityMetadata> : null) ?? new List<EntityMetadata>();
		}

		public Dictionary<int, string> GetServerTypeCodeMap()
		{
			var map = new Dictionary<int, string>();
			// If two entities report the same type code, the later one wins.
			foreach (var meta in RetrieveMetadata())
				map[meta.ObjectTypeCode] = meta.LogicalName;
			return map;
		}

		/// <summary>
		/// Lookups of each entity: (lookup, its only target or null, the column naming the target's type for a
		/// lookup with several targets), from the entity's many-to-one relationships and attributes.
		/// </summary>
		public Dictionary<string, List<Tuple<string, string, string>>> GetEntityRelationships(List<MetaEntity> metas)
		{
			var map = new Dictionary<string, List<Tuple<string, string, string>>>();
			foreach (var meta in metas)
			{
				var request = new InternalRequest("RetrieveEntity")
				{
					["EntityFilters"] = EntityFilters.Attributes | EntityFilters.Relationships,
					["LogicalName"] = meta.Name,
					["MetadataId"] = Guid.Empty,
					["RetrieveAsIfPublished"] = true,
				};
				// The reply is read as raw XML rather than through the serializer, and fields are
				// found by local name, so their namespaces don't matter.
				var xml = (XElement)Call("Execute", request, WriteExecute, reader => XNode.ReadFrom(reader));
				Func<XElement, string, string> child = (e, name) => e.Elements().FirstOrDefault(c => c.Name.LocalName == name)?.Value;
				// Maps each lookup with several targets to the column naming its target type: an
				// EntityName attribute whose AttributeOf names the lookup, e.g. customeridtype for
				// customerid.
				var typeColumns = xml.Descendants().Where(e => e.Name.LocalName == "AttributeMetadata" && child(e, "AttributeType") == "EntityName" && !string.IsNullOrEmpty(child(e, "AttributeOf")))
					.GroupBy(e => child(e, "AttributeOf")).ToDictionary(g => g.Key, g => child(g.First(), "LogicalName"));
				var manyToOne = xml.Descendants().FirstOrDefault(e => e.Name.LocalName == "ManyToOneRelationships");
				// An entity whose metadata has no many-to-one list gets no entry in the map.
				if (manyToOne == null)
					continue;
				map[meta.Name] = manyToOne.Elements()
					.GroupBy(r => child(r, "ReferencingAttribute"))
					.Select(g =>
					{
						// Example: customerid referencing account and contact gives (customerid,
						// null, customeridtype); parentaccountid referencing only account gives
						// (parentaccountid, account, null).
						var targets = g.Select(r => child(r, "ReferencedEntity")).Distinct().ToList();
						typeColumns.TryGetValue(g.Key, out string typeColumn);
						return Tuple.Create(g.Key, targets.Count == 1 ? targets[0] : null, targets.Count == 1 ? null : typeColumn);
					}).ToList();
			}
			return map;
		}

		#endregion
	}
}
