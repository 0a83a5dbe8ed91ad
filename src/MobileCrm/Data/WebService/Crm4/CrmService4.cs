/*
 * Implements the CRM service contract against the older CRM 4 SOAP web service. Connect builds and
 * authenticates the underlying CrmService proxy, either through an online login or through the
 * discovery service, and writes the resolved user, organization, authentication type and server
 * version back into the LoginInfo. After connecting, ExecuteFetch pages through fetch queries and
 * turns each XML result row into a ServerEntity through ParseFetchResult. The Build* methods only
 * construct request objects, which ExecuteRequest later sends and converts. Every instance member
 * reads m_service, which Connect assigns and Dispose clears, so none of them can be used after
 * disposal.
 */
namespace MobileCrm.Data.WebService.Crm4
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Xml;
    using Renvaren.Common;
    using Renvaren.Data;
    using MobileCrm.DynamicsCrm;
    using MobileCrm.Data.WebService.Crm2011;
    using MobileCrm.Data.DynamicsCrmDiscovery;


    /// <summary>
    /// Connects to a Microsoft CRM Server by communicating with the Microsoft CRM Web Service.
    /// </summary>
    public class CrmService4 : Disposable, ICrmService
    {
        /// <summary>
        /// Object type codes resolved to logical names without consulting metadata;
        /// ParseFetchResult checks this map first and searches Metadata.Entities only for codes
        /// missing here.
        /// </summary>
        static readonly Dictionary<int, string> SystemTypeCodeMap = new Dictionary<int, string> {
            { 8, "systemuser" },
            { 9, "team" },
            { 4200, "activitypointer" },
        };

        /// <summary>
        /// Proxy used by every service call; Connect assigns it as its last step, and Dispose
        /// disposes it and sets it back to null.
        /// </summary>
        internal CrmService m_service;

        /// <summary>
        /// Connects to the Microsoft CRM web service.
        /// </summary>
        /// <param name="settings">The login info.</param>        
        /// <param name="login">The login info with multiple organizations info</param>
        /// <returns>A CrmService object.</returns>
        public static CrmService4 Connect(LoginInfo settings, SimpleLoginInfo login, Action<string, string> Log)
        {
            // The wrapper gets its proxy only after authentication and the WhoAmI check have
            // succeeded, so any exception thrown along the way leaves no partly connected wrapper
            // returned to the caller.
            CrmService4 service = new CrmService4();
            CrmService m_service;

            // build the new service
            if (login.IsOnlineUrl)
            {
                // The online path skips discovery, organization matching and WhoAmI entirely; only
                // the authentication type is recorded in the settings.
                m_service = CrmOnline.Login(settings);
                settings.Crm2011AuthType = "LiveId";
            }
            else
            {
                string orgName;

                using (var discovery = new CrmDiscoveryService())
                {
                    // A null domain becomes an empty string; the same credential object is used
                    // for both the discovery service and the CRM service proxy.
                    NetworkCredential cred = new NetworkCredential(login.UserName, login.Password, login.Domain ?? string.Empty);
                    string discoUrl = login.Url;
                    if (!(discoUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || discoUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase)))
                    {
                        discoUrl = "http://" + discoUrl;
                    }
                    
                    discovery.UserAgent = string.Empty;
                    discovery.AllowAutoRedirect = true;
                    discovery.Credentials = cred;

                    string userId = login.UserLogin;

                    string authType = settings.Crm2011AuthType;
                    if (string.IsNullOrEmpty(authType))
                        authType = discoUrl.StartsWith("https://") ? "SPLA" : "AD";

                    // first try to connect using the CRM2011AuthType setting, if not set then try SPLA for https:// and AD for http://
                    // if the connection fails then try the other authentication type as a fallback
                    RetrieveOrganizationsResponse response;
                    bool isFallback = false;
                    // The loop runs at most twice: first with the configured or default
                    // authentication type, then once with the other one. For example, an https URL
                    // with no setting tries SPLA first and then AD; a second failure is logged and
                    // rethrown.
                    while (true)
                    {
                        discovery.Url = discoUrl + "/MSCRMServices/2007/" + authType + "/CrmDiscoveryService.asmx";
                        var request = new RetrieveOrganizationsRequest();
                        request.UserId = userId;
                        request.Password = login.Password;

                        try
                        {
                            // The break only runs after a successful Execute, so response is
                            // always assigned once the loop exits.
                            response = (RetrieveOrganizationsResponse)discovery.Execute(request);
                            break; // valid auth type; continue with connection
                        }
                        catch
                        {
                            if (isFallback)
                            {
                                if (Log != null)
                                {
                                    Log("CRM4: Disco connection failed to :'{0}'\n", discovery.Url);
                                }

                                throw; // report the error
                            }

                            // switch the authentication type and try again
                            authType = authType == "AD" ? "SPLA" : "AD";
                            isFallback = true;
                        }
                    }

                    // Organization name precedence: login.CrmOrganization, then
                    // settings.Organization, then the first host label (SPLA only), then
                    // login.Domain. Example: SPLA with host "sales.server.local" and no name
                    // configured gives "sales".
                    orgName = login.CrmOrganization ?? settings.Organization;
                    if (authType == "SPLA" && string.IsNullOrEmpty(orgName))
                    {
                        string host = new Uri(discoUrl).Host;
                        int ix = host.IndexOf('.');
                        // ix > 0 requires a dot that is not the first character; a single-label
                        // host such as "server" leaves orgName empty, so the domain is used next.
                        if (ix > 0)
                            orgName = host.Substring(0, ix);
                    }
                    if (string.IsNullOrEmpty(orgName))
                    {
                        orgName = login.Domain;
                    }

                    OrganizationDetail organization = null;
                    foreach (var org in response.OrganizationDetails)
                    { 
                        // The first organization matching by web application URL (trailing slashes
                        // trimmed, case-sensitive), by name (case-insensitive) or by the stored
                        // OrganizationId wins.
                        if (string.Compare(org.WebApplicationUrl.Trim('/'), discoUrl) == 0 || string.Compare(org.OrganizationName, orgName, StringComparison.CurrentCultureIgnoreCase) == 0
                            || settings.OrganizationId == org.OrganizationId) // just a safety... web application and org should match
                            {
                                organization = org;
                                break;
                            }
                    }

                    // With exactly one organization returned, it is chosen even when nothing
                    // matched, overriding the loop result.
                    if(response.OrganizationDetails.Length == 1)
                        organization = response.OrganizationDetails[0]; // recover from invalid organization name

                    if (organization == null)
                    {
                        // Builds a comma-separated list of the returned organization names, e.g.
                        // "Sales, Support", for the log message before throwing.
                        string available = string.Empty;
                        bool isFirst = true;
                        foreach (var org in response.OrganizationDetails)
                        { 
                            if(isFirst)
                                isFirst = false;
                            else
                                available += ", ";
                            available += org.OrganizationName;
                        }

                        // The log line is written only when at least one organization was
                        // returned; an empty list goes straight to the exception.
                        if(available.Length > 0)
                            Log("Invalid Organization: " + orgName + "; Available: " + available + "\n", null);

                        throw new InvalidOperationException("Invalid Organization");
                    }

                    string crmTicket = null;
                    int authenticationType = 0;
                    // Ticket authentication applies only to SPLA; for AD the token keeps a null
                    // ticket and authentication type 0.
                    if (authType == "SPLA")
                    {
                        // ADFS requires ticket authentication; fetch the access token from the disco service and use it in our service wrapper
                        RetrieveCrmTicketRequest ticketRequest = new RetrieveCrmTicketRequest();
                        ticketRequest.UserId = userId;
                        ticketRequest.Password = login.Password;
                        ticketRequest.OrganizationName = organization.OrganizationName;
                        crmTicket = ((RetrieveCrmTicketResponse)discovery.Execute(ticketRequest)).CrmTicket;
                        authenticationType = 2; // ADFS
                    }

                    // The proxy is created before the try block so the catch below can dispose it
                    // on any failure.
                    m_service = new CrmService();
                    // set the service paramaters
                    try
                    {
                        string serviceUrl = organization.CrmServiceUrl;

                        m_service.UserAgent = string.Empty;
                        // The first attempt keeps the scheme and host the user entered, combined
                        // with the path of the URL reported by discovery.
                        m_service.Url = BuildServiceUrl(discoUrl, serviceUrl);
                        m_service.Credentials = cred;
                        // The token carries the resolved organization name, the authentication
                        // type and the optional ticket on every request sent by this proxy.
                        m_service.CrmAuthenticationTokenValue = new CrmAuthenticationToken() { OrganizationName = organization.OrganizationName, AuthenticationType = authenticationType, CrmTicket = crmTicket };
                        m_service.AllowAutoRedirect = true;
                        m_service.PreAuthenticate = true;
                        m_service.EnableDecompression = true;

                        // get the login response
                        WhoAmIRequest whoAmIRequest = new WhoAmIRequest();
                        WhoAmIResponse whoAmIResponse;

                        try
                        {
                            // WhoAmI serves as the connection test and supplies the user and
                            // business unit ids stored below.
                            whoAmIResponse = (WhoAmIResponse)m_service.Execute(whoAmIRequest);
                        }
                        catch (Exception)
                        {
                            if (Log != null)
                                Log("Connection failed to :'{0}'\n", m_service.Url);

                            // try always fallback to URL from discovery
                            string fallbackCrmUrl = serviceUrl;
                            // When the discovered URL equals the rewritten one there is nothing
                            // different to try, so the original exception is rethrown and then
                            // wrapped by the outer catch.
                            if (m_service.Url == fallbackCrmUrl)
                                throw; // fallback service URL matches the URL that we already tried.
                            if (Log != null)
                                Log("Falling back to:'{0}'\n", fallbackCrmUrl);
                            m_service.Url = fallbackCrmUrl;

                            // reexecute whoAmIRequest with the replaced URL
                            whoAmIResponse = (WhoAmIResponse)m_service.Execute(whoAmIRequest);
                        }

                        // Settings are written back only after WhoAmI succeeded, on the first URL
                        // or on the fallback one.
                        settings.SystemUserId = whoAmIResponse.UserId;
                        settings.OrganizationId = organization.OrganizationId;
                        settings.BusinessUnitId = whoAmIResponse.BusinessUnitId;
                        // The parsed version is stored both in the settings and on the proxy,
                        // which ServerVersion reads.
                        settings.ServerVersion = m_service.ServerVersion = organization.ParseServerVersion();

                        settings.CrmOrganization = organization.OrganizationName;
                        // The authentication type that actually worked, possibly the fallback, is
                        // saved, so the next Connect tries it first.
                        settings.Crm2011AuthType = authType;
                        // The resolved name now lives in CrmOrganization, so the raw Organization
                        // value is cleared.
                        settings.Organization = null;
                    }
                    catch (Exception ex)
                    {
                        // Every failure inside the setup block, including the rethrows above,
                        // disposes the proxy and is wrapped in an InvalidOperationException that
                        // names the URL last tried.
                        m_service.Dispose();
                        throw new InvalidOperationException("Unable to connect to the server:" + m_service.Url, ex);
                    }
                }
            }

            // The log callback is attached on both the online and the discovery paths before the
            // proxy is handed to the wrapper.
            m_service.Log = Log;
            service.m_service = m_service;
            return service;
        }

        /// <summary>
        /// Keeps only the path and query of the discovered service URL and joins them to the
        /// discovery base through HttpUtility.BuildUrl, so the host comes from the user-entered
        /// address.
        /// </summary>
        static string BuildServiceUrl(string discoUrl, string serviceUrl)
        {
            string path = new Uri(serviceUrl).PathAndQuery;
            serviceUrl = HttpUtility.BuildUrl(discoUrl, path);
            return serviceUrl;
        }

        public object InternalWebService
        {
            // Exposes the raw proxy untyped; it returns null after Dispose.
            get { return m_service; }
        }

        /// <summary>
        /// Gets CRM Server Version.
        /// </summary>
        public int ServerVersion
        {
            get { return m_service.ServerVersion; }
        }
        #region Disposable methods
        /// <summary>
        /// Releases the unmanaged resources used by the <see cref="CrmService"/> and optionally releases  
        /// the managed resources.
        /// </summary>
        /// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; 
        /// <code>false</code> to release only unmanaged resources.</param>
        protected override void Dispose(bool disposing)
        {
            // dispose the web service
            if (disposing && m_service != null)
            {
                // The reference is cleared after disposal so a second Dispose does not dispose the
                // proxy again.
                m_service.Dispose();
                m_service = null;
            }
            base.Dispose(disposing);
        }
        #endregion


        #region CrmService
        /// <summary>
        /// Subtracts the server time difference in seconds; with ServerTimeDiff = 30, a device time
        /// of 10:00:30 becomes 10:00:00.
        /// </summary>
        public DateTime DeviceToServerTime(DateTime deviceTime)
        {
            // time correction is already implemented in DynamicEntity - DeviceToServerTime
            return deviceTime.AddSeconds(-m_service.ServerTimeDiff);
        }

        /// <summary>
        /// CheckCharacters is off, so characters that are invalid in XML inside record data do not
        /// stop parsing of fetch results.
        /// </summary>
        XmlReader CreateXmlReader(TextReader reader)
        {
            return XmlReader.Create(reader, new XmlReaderSettings()
            {
                CheckCharacters = false
            });
        }

        /// <summary>
        /// Fetches the single row with the highest versionnumber for the entity and returns that
        /// value as text. It returns null when the result has no rows or the first row has no
        /// versionnumber element. The entity name is escaped with SecurityElement.Escape so quotes
        /// or angle brackets cannot break the fetch XML.
        /// </summary>
        public string GetMaxRowVersion(string entityName)
        {
            //prepare max version query
            var maxVersionQuery = "<fetch mapping='logical' page='1' count='1'>\r\n\t<entity name='" + System.Security.SecurityElement.Escape(entityName) + "'>" +
                "\r\n\t\t<attribute name='versionnumber'/>\r\n\t\t<order attribute='versionnumber' descending='true'/>\r\n\t</entity>\r\n</fetch>";
            using (StringReader reader = new StringReader(m_service.Fetch(maxVersionQuery)))
            using (XmlReader xml = CreateXmlReader(reader))
            {
                xml.MoveToContent();
                // After MoveToContent positions on the root element, Read moves to its first
                // child, which is an element only when a result row exists.
                xml.Read();
                if (xml.NodeType == XmlNodeType.Element)
                {
                    xml.ReadStartElement("result");
                    // Skips the sibling elements of the row until versionnumber is found or the
                    // row's end tag is reached.
                    while (xml.NodeType != XmlNodeType.EndElement && xml.LocalName != "versionnumber")
                        xml.Skip();
                    if (xml.NodeType != XmlNodeType.EndElement)
                        return xml.ReadElementString();
                }
            }
            return null;
        }

        /// <summary>
        /// Retrieves the list of multiple business entities that meet given search criteria.
        /// </summary>
        /// <param name="fetchQuery">The query to run.</param>
        /// <param name="p">Fetch request parameters</param>
        /// <returns>The list of business entities.</returns>
        public IEnumerable<ServerEntity> ExecuteFetch(string fetchQuery, FetchRequestParams p)
        {
            // Runs once per parameter object because the flag is cleared afterwards. The entity
            // name is cut from the first '<entity name="' occurrence, so it needs double quotes;
            // '<entity name="account">' gives "account". A maximum of "1000" becomes "1001", and a
            // null result stays null.
            if (p.RequestMinActiveRowVersion)
            {
                //get min active row version
                var entityNamePreamble = "<entity name=\"";
                int nameIndex = fetchQuery.IndexOf(entityNamePreamble) + entityNamePreamble.Length;
                int quoteIndex = fetchQuery.IndexOf('"', nameIndex);
                var entityName = fetchQuery.Substring(nameIndex, quoteIndex - nameIndex);
                var latestVersionNumber = GetMaxRowVersion(entityName);
                if (!string.IsNullOrEmpty(latestVersionNumber))
                    latestVersionNumber = (long.Parse(latestVersionNumber) + 1).ToString();
                p.MinActiveRowVersion = latestVersionNumber;
                p.RequestMinActiveRowVersion = false;
            }
            // maxCount is the row budget across all pages; each parsed row decrements it, and
            // paging stops when it reaches zero or the server reports no more records.
            int maxCount = p.MaxCount;

            ServerEntity shared;
            while (maxCount > 0)
            {
                // prepare fetch string
                string fetch = p.PrepareFetch(fetchQuery, maxCount, false);

                // execute fetch
                string xmlResult = m_service.Fetch(fetch);

                using (StringReader reader = new StringReader(xmlResult))
                using (XmlReader xml = CreateXmlReader(reader))
                {

                    xml.MoveToContent();
                    // Paging attributes are read from the root element before the reader moves
                    // into the rows; the cookie is kept on p for the next PrepareFetch.
                    string moreRecords = xml.GetAttribute("morerecords");
                    p.Cookie = xml.GetAttribute("paging-cookie");
                    xml.Read();

                    // read the records
                    shared = null;
                    // The first row of each page is passed to the constructor of every later row
                    // on that page; shared is reset to null for each page.
                    while (xml.NodeType == XmlNodeType.Element)
                    {
                        ServerEntity row = new ServerEntity(shared);
                        maxCount--;
                        // parse the xml
                        ParseFetchResult(xml, p.FindProperty, row, p.ResolveLabels);
                        if (shared == null)
                            shared = row;

                        // This is a lazy iterator: no request is sent until enumeration starts,
                        // and p (cookie, page, HasMoreRecords, MinActiveRowVersion) changes while
                        // enumerating, so callers should read those values only after the
                        // enumeration ends.
                        yield return row;
                    }

                    // determine if there are more records
                    p.HasMoreRecords = !String.IsNullOrEmpty(moreRecords) && moreRecords != "0";
                    if (!p.HasMoreRecords)
                        break;


                    shared = null;
                    // The next iteration builds the fetch with the incremented page number and the
                    // cookie captured above.
                    p.Page++;
                }
            }
        }

        [SuppressMessage("Microsoft.Performance", "CA1806:DoNotIgnoreMethodResults")]
        static string GetLookupTarget(string referenceId)
        {
            // Returns the record key under which ParseFetchResult stores the target entity name of
            // a lookup attribute.
            return Reference.GetLogicalNameColumn(referenceId);
        }

        /// <summary>
        /// Reads one result element and fills the record: each child element name is the attribute
        /// name, its text is converted according to the metadata type, and its type and name
        /// attributes supply the lookup target and label. Elements with no metadata entry or empty
        /// text are consumed but not stored. On return the reader is past the row's end tag,
        /// positioned on the next row or the root end tag that ExecuteFetch checks.
        /// </summary>
        void ParseFetchResult(XmlReader xml, Func<string, MetaProperty> getPropertyType, IDictionary<string, object> record, bool resolveLabels)
        {
            xml.ReadStartElement("result");
            while (xml.NodeType != XmlNodeType.EndElement)
            {
                string attrName = xml.LocalName;
                // read the base attributes
                string attrType = null;
                string link = null;

                // Scans the element's attributes; the name attribute is kept only when labels are
                // requested. MoveToContent then returns the reader from the last attribute to the
                // element itself.
                while (xml.MoveToNextAttribute())
                {
                    if (xml.LocalName == "type")
                    {
                        attrType = xml.Value;
                    }
                    else if (resolveLabels && xml.LocalName == "name")
                        link = xml.Value;
                }
                xml.MoveToContent();
                string attrValue = xml.ReadElementString();
                MetaProperty mp = getPropertyType(attrName);
                // ReadElementString has already consumed the element, so skipping here still
                // advances the loop.
                if (mp != null && !string.IsNullOrEmpty(attrValue))
                {
                    object value = null;

                    switch (mp.Type)
                    {
                        case CrmType.Entity:
                        case CrmType.PartyList:
                            value = new Guid(attrValue);
                            break;
                        case CrmType.State:
                        case CrmType.Memo:
                            value = attrValue;
                            break;
                        case CrmType.Picklist:
                        case CrmType.Status:
                        case CrmType.Integer:
                        case CrmType.Customer:
                            // All numeric parsing uses the invariant culture, so the server's "."
                            // decimal separator works on any device locale.
                            value = int.Parse(attrValue, NumberStyles.Integer, NumberFormatInfo.InvariantInfo);
                            break;
                        case CrmType.Boolean:
                            // Only "1" or "true" yield true; any other non-empty text, such as "0"
                            // or "True", yields false.
                            value = attrValue == "1" || attrValue == "true";
                            break;
                        case CrmType.Double:
                            value = double.Parse(attrValue, NumberStyles.Float, NumberFormatInfo.InvariantInfo);
                            break;
                        case CrmType.Money:
                        case CrmType.Decimal:
                            value = decimal.Parse(attrValue, NumberStyles.Number, NumberFormatInfo.InvariantInfo);
                            break;
                        // The lookup target comes from the first metadata target when the element
                        // has no type attribute; otherwise the numeric type code is resolved
                        // through SystemTypeCodeMap and then Metadata.Entities. An unresolved code
                        // leaves the target as an empty string. The label stored under attrName +
                        // "Label" may be null when the element had no name attribute.
                        case CrmType.Owner:
                        case CrmType.UniqueIdentifier:
                            value = new Guid(attrValue);
                            string target = string.Empty;
                            if (string.IsNullOrEmpty(attrType))
                            {
                                if (mp.Targets != null && mp.Targets.Length > 0)
                                    target = mp.Targets[0];
                            }
                            else
                            {
                                // A non-numeric type attribute makes int.Parse throw
                                // FormatException, which aborts the whole row and the enumeration.
                                int type = int.Parse(attrType, NumberStyles.Integer, NumberFormatInfo.InvariantInfo);
                                if (!SystemTypeCodeMap.TryGetValue(type, out target))
                                {
                                    MetaEntity type2 = Metadata.Entities.Values.FirstOrDefault(e => e.ObjectTypeCode == type);
                                    if (type2 != null)
                                        target = type2.Name;
                                }
                            }
                            record[GetLookupTarget(attrName)] = target;
                            if (resolveLabels)
                                record[attrName + "Label"] = link;
                            break;
                        case CrmType.DateTime:
                            value = ICrmServiceHelper.DeserializeTime(attrValue);
                            break;
                        case CrmType.EntityName:
                            // The value is an object type code that is translated to the entity's
                            // logical name; an unknown code skips only this attribute through
                            // continue.
                            int typeNameCode = int.Parse(attrValue, NumberStyles.Integer, NumberFormatInfo.InvariantInfo);
                            MetaEntity typeName = Metadata.Entities.Values.FirstOrDefault(e => e.ObjectTypeCode == typeNameCode);
                            if (typeName == null)
                            { // this should never happen
                                continue;
                            }
                            value = typeName.Name;
                            break;
                        case CrmType.BigInt:
                            value = long.Parse(attrValue, NumberStyles.Integer, NumberFormatInfo.InvariantInfo);
                            break;
                        default:
                            // Trace.Assert reports the unexpected type, and continue leaves the
                            // attribute out of the record.
                            System.Diagnostics.Trace.Assert(false, "unknown date type!");
                            continue;
                    }
                    record[attrName] = value;
                }
            }
            // Consumes the row's end tag so the caller's loop sees either the next row element or
            // the root end tag.
            xml.ReadEndElement();
        }


        /// <summary>
        /// Invokes raw fetch request on web service.
        /// </summary>
        /// <param name="query"></param>
        /// <param name="handler"></param>
        public void InvokeRawFetch(string query, Action<Stream> handler)
        {
            // Fetch(string request)
            m_service.InvokeRaw2("Fetch", new object[] { query }, handler);
        }
        #endregion // Service methods

        #region requests/responses
        public ICrmWritableEntity CreateWritableEntity(string entityName)
        {
            // DynamicEntity is the writable entity type; BuildCreateRequest and BuildUpdateRequest
            // cast back to it, so entities from other sources fail there with
            // InvalidCastException.
            return new DynamicEntity(entityName);
        }

        public object BuildCreateRequest(ICrmWritableEntity entity)
        {
            DynamicEntity de = (DynamicEntity)entity;
            // ToArray copies the current list into Properties, so properties added after the
            // request is built are not sent.
            de.Properties = de.List.ToArray();
            return new CreateRequest { Target = new TargetCreateDynamic { Entity = de } };
        }

        public object BuildUpdateRequest(ICrmWritableEntity entity)
        {
            DynamicEntity de = (DynamicEntity)entity;
            de.Properties = de.List.ToArray();
            return new UpdateRequest { Target = new TargetUpdateDynamic { Entity = de } };
        }

        public object BuildDeleteRequest(string entityName, Guid id)
        {
            return new DeleteRequest { Target = new TargetDeleteDynamic { EntityName = entityName, EntityId = id } };
        }

        public object ExecuteRequest(object request)
        {
            // Only Request objects built by this class are accepted; ParseResponse on that same
            // request converts the server response into the value returned to the caller.
            Request req = (Request)request;
            Response response = m_service.Execute(req);
            return req.ParseResponse(response);
        }

        #region BuildChangeStatusRequest
        /// <summary>
        /// Builds a closing entity that holds a single lookup to the record being closed; the
        /// property name is targetName + "id", so "salesorder" gives "salesorderid".
        /// </summary>
        private static DynamicEntity CreateEntityRef(string name, string targetName, Guid id)
        {
            var entity = new DynamicEntity(name);
            var entityIdName = targetName + "id";
            entity.Properties = new Property[]
            {
                new LookupProperty
                {
                    Name = entityIdName,
                    Value = new Lookup
                    {
                        type = targetName,
                        Value = id
                    }
                }
            };
            return entity;
        }

        private static Request CreateOrderRequest(Guid id, int status, int state)
        {
            Request request = null;
            var rEntity = CreateEntityRef("orderclose", "salesorder", id);
            // Only Fulfilled and Canceled produce a request; any other state returns null, and
            // BuildChangeStatusRequest then falls back to a generic state change.
            if (state == (int)SalesOrderState.Fulfilled)
            {
                request = new FulfillSalesOrderRequest
                {
                    OrderClose = rEntity,
                    Status = status
                };
            }
            else if (state == (int)SalesOrderState.Canceled)
            {
                request = new CancelSalesOrderRequest
                {
                    OrderClose = rEntity,
                    Status = status
                };
            }
            return request;
        }

        Request CreateQuoteRequest(Guid id, int status, int state, Dictionary<string, object> extendedInfo)
        {
            // A null result makes BuildChangeStatusRequest use SetStateDynamicEntityRequest
            // instead.
            if (state == (int)QuoteState.Active)
                return null; // we don't support this; there is no equivalent of activate state for final state
            Request request = null;
            var rEntity = CreateEntityRef("quoteclose", "quote", id);
            // Only the actualend and description keys are copied onto the close entity; other keys
            // are ignored. Update is called after the additions.
            if (extendedInfo != null)
            {
                object v;
                if (extendedInfo.TryGetValue("actualend", out v))
                {
                    rEntity.Add("actualend", CrmType.DateTime, v);
                }
                if (extendedInfo.TryGetValue("description", out v))
                {
                    rEntity.Add("description", CrmType.Memo, v);
                }
                rEntity.Update();
            }
            if (state == (int)QuoteState.Won)
            {
                request = new WinQuoteRequest
                {
                    QuoteClose = rEntity,
                    Status = status
                };
            }
            else if (state == (int)QuoteState.Closed)
            {
                request = new CloseQuoteRequest
                {
                    QuoteClose = rEntity,
                    Status = status
                };
            }
            return request;
        }

        private static Request CreateOpportunityRequest(Guid id, int status, int state, Dictionary<string, object> extendedInfo)
        {
            Request request = null;
            var rEntity = CreateEntityRef("opportunityclose", "opportunity", id);
            if (state == (int)OpportunityState.Won)
            {
                request = new WinOpportunityRequest
                {
                    OpportunityClose = rEntity,
                    Status = status
                };
            }
            else if (state == (int)OpportunityState.Lost)
            {
                request = new LoseOpportunityRequest
                {
                    OpportunityClose = rEntity,
                    Status = status
                };
            }
            // Extended info is applied only when a Win or Lose request was created; Open returns
            // null without touching the close entity.
            if (request != null && extendedInfo != null)
            {
                CrmService2011.InitializeOpportunityClose(rEntity, extendedInfo);
                rEntity.Update();
            }
            return request;
        }

        public enum OpportunityState
        {
            Open = 0,
            Won = 1,
            Lost = 2,
        }

        /// <summary>
        /// The state argument is not used here; BuildChangeStatusRequest calls this only for the
        /// Resolved state.
        /// </summary>
        static Request CreateIncidentStateRequest(Guid id, int status, int state)
        {
            var er = CreateEntityRef("incidentresolution", "incident", id);
            return new CloseIncidentRequest
            {
                IncidentResolution = er,
                Status = status
            };
        }

        enum SalesOrderState
        {
            Active = 0,
            Submitted = 1,
            Canceled = 2,
            Fulfilled = 3,
            Invoiced = 4,
        }

        enum QuoteState
        {
            Draft = 0,
            Active = 1,
            Won = 2,
            Closed = 3,
        }

        private Request SendEmailEntity(Guid id)
        {
            // IssueSend is true and the tracking token is empty.
            return new SendEmailRequest
            { EmailId = id, IssueSend = true, TrackingToken = String.Empty };
        }

        /// <summary>
        /// Chooses an entity-specific closing request for sales orders, quotes, opportunities,
        /// resolved incidents and emails that are to be sent. Whenever none applies or the helper
        /// returns null, it falls back to SetStateDynamicEntityRequest, which uses stateName rather
        /// than the numeric state. Example: an opportunity with state 0 (Open) gets null from
        /// CreateOpportunityRequest and becomes a SetState request.
        /// </summary>
        public object BuildChangeStatusRequest(string entityName, Guid id, int status, int state, string stateName, Dictionary<string, object> extendedInfo)
        {
            Request request = null;
            if (entityName == "salesorder")
            {
                request = CreateOrderRequest(id, status, state);
            }
            else if (entityName == "quote")
            {
                request = CreateQuoteRequest(id, status, state, extendedInfo);
            }
            else if (entityName == "opportunity")
            {
                request = CreateOpportunityRequest(id, status, state, extendedInfo);
            }
            else if (entityName == "incident" && state == (int)IncidentState.Resolved)
            {
                request = CreateIncidentStateRequest(id, status, state);
            }
            else if (entityName == "email")
            {
                // A send request is built only when the status is Sent and extendedInfo contains
                // the "SendCrm" key; other email status changes use the generic state change.
                if (status == (int)EmailStatus.Sent && extendedInfo != null && extendedInfo.ContainsKey("SendCrm")) // bug 233220
                {
                    request = SendEmailEntity(id);
                }
            }
            if (request == null)
            {
                request = new SetStateDynamicEntityRequest { Entity = new Moniker { Id = id, Name = entityName }, Status = status, State = stateName };
            }
            return request;
        }
        #endregion BuildChangeStatusRequest

        public object BuildChangeOwnerRequest(string entityName, Guid id, Guid ownerId, object ownerIdTarget)
        {
            // Only the exact string "team" selects a team principal; any other value, including
            // null, assigns to a user.
            var t = "team".Equals(ownerIdTarget) ? SecurityPrincipalType.Team : SecurityPrincipalType.User;
            var request = new AssignRequest
            {
                Assignee = new SecurityPrincipal
                {
                    PrincipalId = ownerId,
                    Type = t
                },
                Target = new TargetOwnedDynamic
                {
                    EntityId = id,
                    EntityName = entityName
                }
            };
            return request;
        }

        /// <summary>
        /// Only conversion to salesorder is handled; any other target returns Guid.Empty without
        /// calling the server.
        /// </summary>
        public Guid ConvertQuote(Guid quoteId, string targetEntityName)
        {
            if (targetEntityName == "salesorder")
            {
                var request = new ConvertQuoteToSalesOrderRequest();
                request.ColumnSet = new ColumnSet
                {
                    Attributes = new string[]
                    {
                        "salesorderid"
                    }
                };
                request.QuoteId = quoteId;
                request.ReturnDynamicEntities = true;
                var response = (ConvertQuoteToSalesOrderResponse)m_service.Execute(request);
                // The column set requests only salesorderid, so the first property of the returned
                // dynamic entity is read as its key.
                return ((KeyProperty)((DynamicEntity)response.BusinessEntity).Properties[0]).Value.Value;
            }
            return Guid.Empty;
        }


        /// <summary>
        /// List members use k1 as the member and k2 as the list; campaign items and campaign
        /// activities use k1 as the campaign or activity and k2, with target2, as the item. Any
        /// other entity becomes an associate or disassociate request between two monikers built
        /// from k1/target1 and k2/target2 under relationshipName.
        /// </summary>
        public object BuildUpdateManyToManyRequest(string entityName, string relationshipName,
            bool create, string attribute1, Guid k1, string target1, string attribute2, Guid k2, string target2)
        {
            Request request = null;
            if (entityName == "listmember")
            {
                if (create)
                {
                    request = new AddMemberListRequest { EntityId = k1, ListId = k2 };
                }
                else
                {
                    request = new RemoveMemberListRequest { EntityId = k1, ListId = k2 };
                }
            }
            else if (entityName == "campaignitem")
            {
                if (create)
                {
                    request = new AddItemCampaignRequest { CampaignId = k1, EntityId = k2, EntityName = target2 };
                }
                else
                {
                    // The remove requests for campaign items and campaign activities carry no
                    // entity name, unlike their add counterparts.
                    request = new RemoveItemCampaignRequest { CampaignId = k1, EntityId = k2 };
                }
            }
            else if (entityName == "campaignactivity")
            {
                if (create)
                {
                    request = new AddItemCampaignActivityRequest { CampaignActivityId = k1, ItemId = k2, EntityName = target2 };
                }
                else
                {
                    request = new RemoveItemCampaignActivityRequest { CampaignActivityId = k1, ItemId = k2 };
                }
            }
            else
            {// taken from the SDK help
                var moniker1 = new Moniker { Id = k1, Name = target1 };
                var moniker2 = new Moniker { Id = k2, Name = target2 };
                if (create)
                {
                    request = new AssociateEntitiesRequest
                    {
                        Moniker1 = moniker1,
                        Moniker2 = moniker2,
                        RelationshipName = relationshipName
                    };
                }
                else
                {
                    request = new DisassociateEntitiesRequest
                    {
                        Moniker1 = moniker1,
                        Moniker2 = moniker2,
                        RelationshipName = relationshipName
                    };
                }
            }
            return request;
        }

        public ICrmWritableEntity InitializeFrom(Guid sourceId, string sourceEntityName, string targetEntityName)
        {
            var request = new InitializeFromRequest();
            request.EntityMoniker = new Moniker { Name = sourceEntityName, Id = sourceId };
            request.TargetEntityName = targetEntityName;
            // All mappable fields are requested, and dynamic entities are returned so the result
            // can be cast to the writable entity interface.
            request.TargetFieldType = TargetFieldType.All;
            request.ReturnDynamicEntities = true;
            var response = (InitializeFromResponse)m_service.Execute(request);
            return (ICrmWritableEntity)response.Entity;
        }

        /// <summary>
        /// Executes multiple requests in one round trip (but does not use ExecuteMultiple message)
        /// </summary>
        /// <param name="requests">requests to execute (typically one group of a query)</param>
        /// <returns>Responses corresponding to the requests.</returns>
        public System.Collections.IEnumerable ExecuteMultiple(List<object> requests)
        {
            // CanExecuteMultiple returns false, so callers are expected to check it and send
            // requests one at a time.
            throw new NotSupportedException();
        }

        public bool CanExecuteMultiple
        {
            get { return false; }
        }

        #endregion requests/responses

        public int NumApiCalls
        {
            // Always zero for this service.
            get { return 0; } // not applicable in old CRM
        }
    }
}
