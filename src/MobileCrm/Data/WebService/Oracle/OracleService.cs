/*
 * Connects a CRM client to a remote sales backend and sends each operation either to that backend
 * or to a companion XRM service. Connect checks the login with a SOAP findResource call, resolves
 * the user's party id, then opens the XRM service that handles entities OracleMetadata does not
 * describe. For described entities, fetches become SOAP find requests whose XML replies are
 * streamed into ServerEntity objects, while creates, updates and deletes go out as JSON over REST.
 * An IdMapper, reached through the IdMapper property, translates between local Guids and the
 * backend's string keys in both directions and is committed before fetched entities are yielded.
 */
using MobileCrm.Data.FetchXml;
using MobileCrm.Data.WebService.Xrm;
using Renvaren.Common;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using System.Xml;
using Condition = MobileCrm.Data.FetchXml.Condition;
using Filter = MobileCrm.Data.FetchXml.Filter;
using NetworkCredential = System.Net.NetworkCredential;

namespace MobileCrm.Data.WebService.Oracle
{
    /// <summary>
    /// Instances are built by Connect, which sets Url, Credentials and m_xrmService; most members
    /// below depend on those having been set.
    /// </summary>
    public class OracleService : WebServiceBase, ICrmService, ICompoundService
    {
        #region Constants

        /// <summary>
        /// The {Username} placeholder is replaced in WhoAmI with the escaped login name; the
        /// request asks for the PartyId attribute of the matching resource.
        /// </summary>
        private const string SoapBodyTemplateFindResource = @"<soapenv:Body><typ:findResource><typ:findCriteria><typ1:fetchStart>0</typ1:fetchStart><typ1:fetchSize>-1</typ1:fetchSize><typ1:filter><typ1:group><typ1:item><typ1:upperCaseCompare>true</typ1:upperCaseCompare> <typ1:attribute>Username</typ1:attribute><typ1:operator>=</typ1:operator><typ1:value>{Username}</typ1:value></typ1:item></typ1:group></typ1:filter><typ1:findAttribute>PartyId</typ1:findAttribute><typ1:excludeAttribute>false</typ1:excludeAttribute></typ:findCriteria><typ:findControl><typ1:retrieveAllTranslations>false</typ1:retrieveAllTranslations></typ:findControl></typ:findResource></soapenv:Body>";

        #endregion Constants

        #region Fields

        /// <summary>
        /// Party id read by WhoAmI from the findResource reply; paired with _systemUserId in the
        /// IdMapper on the first read of the IdMapper property.
        /// </summary>
        private string _oracleUserPartyId;
        /// <summary>
        /// Local Guid that the IdMapper returned for the party id during WhoAmI; Connect copies it
        /// into settings.SystemUserId, and ReplaceConditionsOnMappedColumns puts it in place of
        /// eq-userid and ne-userid conditions.
        /// </summary>
        private Guid _systemUserId;

        /// <summary>
        /// Companion service opened in Connect; it receives the work for entities without
        /// OracleMetadata, plus writable-entity creation and request building. Disposed and cleared
        /// in Dispose.
        /// </summary>
        private ICrmService m_xrmService;
        /// <summary>
        /// Acquired on first use by the IdMapper property and released in Dispose.
        /// </summary>
        private IdMapper m_idMapper;

        #endregion Fields

        public static bool IsOracleUrl(string url)
        {
            // Null or empty URLs return false before GetBaseUrlStart is called; otherwise a
            // non-negative start index marks the URL as recognised.
            return !string.IsNullOrEmpty(url) && OracleOrganization.GetBaseUrlStart(url) >= 0;
        }

        /// <summary>
        /// Order matters here: Url and Credentials must be set before WhoAmI, because its SOAP
        /// request reads both, and WhoAmI must succeed before _systemUserId can be copied into
        /// settings.
        /// </summary>
        public static ICrmService Connect(LoginInfo settings, SimpleLoginInfo login, Action<string, string> Log)
        {
            OracleService service = new OracleService();
            SimpleLoginInfo resultLogin = null;
            try
            {
                // A URL given without a scheme is sent over https.
                service.Url = FixUrl(login.Url);
                service.Credentials = new NetworkCredential(login.UserName, login.Password, login.Domain ?? string.Empty);
                service.Log = Log;
                // WhoAmI both checks the credentials and fills _oracleUserPartyId and
                // _systemUserId; if it throws, the XRM connection is never tried and control goes
                // to the outer catch.
                service.WhoAmI();

                OracleOrganization oracleOrg = new OracleOrganization(service.Url, Crypto.EncryptedFile.CalculateHMACSHA256);
                // The login for the companion XRM service is derived from the same URL and user
                // name; resultLogin is kept so the errors below can name the organization.
                resultLogin = oracleOrg.GetXrmOrganizationLogin(login.UserName, isOracleLogin: false);
                try
                {
                    service.m_xrmService = XrmService.Connect(settings, resultLogin, Log);
                    settings.CrmWebServiceMinorVersion = 0;
                    settings.SystemUserId = service._systemUserId;
                }
                catch (HttpException exceptionSoap)
                {
                    // A 401 from the XRM side is reported as a missing organization, carrying both
                    // the given and the derived login; any other HttpException or other exception
                    // becomes a general metadata error. An exception thrown inside one catch block
                    // is not caught by its sibling, so each of these reaches the outer catch
                    // unchanged.
                    if (exceptionSoap.StatusCode == (int)System.Net.HttpStatusCode.Unauthorized)
                    {
                        throw new XrmOrganizationNotFoundException(BackEndType.OracleSalesCloud, login, resultLogin, "Organization '" + resultLogin.CrmOrganization + "' not found on FabrikamCrm server", exceptionSoap);
                    }
                    throw new Exception("Unable to query to server metadata. Verify that your SalesCloud server was connected to Fabrikam CRM", exceptionSoap);
                }
                catch (Exception e)
                {
                    throw new Exception("Unable to query to server metadata. Verify that your SalesCloud server was connected to Fabrikam CRM", e);
                }
            }
            catch
            {
                // The half-built service is disposed, which also releases the XRM service if it
                // was opened, and the original exception is rethrown with its stack trace intact.
                if (service != null) service.Dispose();
                throw;
            }
            return service;
        }

        #region Login - WhoAmI

        /// <summary>
        /// Resolves the logged-in user's party id with one SOAP call and obtains the matching local
        /// Guid from the IdMapper; throws InvalidOperationException when the reply holds no
        /// PartyId.
        /// </summary>
        private void WhoAmI()
        {
            HttpWebRequestSync request = CreateRequestForSoap(OracleEntityMetadata.ApiInfo.Resource, writer =>
            {
                // SecurityElement.Escape keeps the name from breaking the XML; for example a&b is
                // written as a&amp;b.
                writer.WriteRaw(SoapBodyTemplateFindResource.Replace("{Username}", SecurityElement.Escape(((NetworkCredential)Credentials).UserName)));
            });

            string oraclePartyId = null;

            using (XmlResponse response = ExecuteSoapRequest(request))
            {
                using (XmlReader reader = GetResponseReaderAtContainerElement(response, "Resource"))
                {
                    // The reader must step from result to its Value child and then to a non-empty
                    // PartyId element; if any step does not match, oraclePartyId stays null and
                    // the check below throws.
                    if (reader.NodeType != XmlNodeType.None && reader.LocalName == "result" && reader.Read() &&
                        reader.LocalName == "Value" && reader.Read() && reader.LocalName == "PartyId" &&
                        !reader.IsEmptyElement)
                    {
                        oraclePartyId = reader.ReadElementContentAsString();
                    }
                }

                if (string.IsNullOrEmpty(oraclePartyId))
                {
                    throw new InvalidOperationException("Cannot find user's login in resources entity.");
                }
            }

            _oracleUserPartyId = oraclePartyId;

            // A separate instance is taken and released here, leaving m_idMapper null, so the
            // first read of the IdMapper property still performs its one-time commit of the user
            // mapping.
            IdMapper idMapper = null;
            IdMapper.GetInstance(ref idMapper);
            _systemUserId = idMapper.FindRenvarenId(Guid.NewGuid(), _oracleUserPartyId);
            idMapper.ReleaseInstance();
        }

        #endregion Login - WhoAmI

        #region Private Methods - create requests and execute

        /// <summary>
        /// Builds a REST request that authenticates with an explicit Basic header: user name and
        /// password joined by a colon and Base64-encoded from UTF-8, so ab and cd give YWI6Y2Q=.
        /// Credentials are cleared so that only this header carries the login.
        /// </summary>
        private HttpWebRequestSync CreateRequestForRest(string url)
        {
            HttpWebRequestSync request = CreateRequestForUri(new Uri(url));
            request.ContentType = "application/vnd.oracle.adf.resourceitem+json";
            var networkCreds = (NetworkCredential)Credentials;
            request.Credentials = null;
            string encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(networkCreds.UserName + ":" + networkCreds.Password));
            request.Headers.Add("Authorization", "Basic " + encoded);
            return request;
        }

        private static string FixUrl(string url)
        {
            if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                url = "https://" + url;
            }
            return url;
        }

        #endregion

        #region ICrmService & ICompoundService properties

        /// <summary>
        /// Exposes the companion XRM service; null until Connect has opened it.
        /// </summary>
        public ICrmService RenvarenMobileService { get { return m_xrmService; } }

        public int ServerVersion { get { return 1000; } }

        public object InternalWebService { get { return this; } }

        public bool CanExecuteMultiple { get { return false; } }

        #endregion

        #region Fetch

        /// <summary>
        /// Being an iterator, none of this runs, not even the Entity check, until the caller starts
        /// enumerating. Mapped entities are fetched page by page over SOAP; other entities are
        /// passed through to the XRM service.
        /// </summary>
        public IEnumerable<ServerEntity> ExecuteFetch(string fetchQuery, FetchRequestParams ctx)
        {
            // Deserialized here only to choose the route; each page below deserializes the
            // prepared query again.
            Fetch fetch = Fetch.Deserialize(fetchQuery);
            if (fetch.Entity == null)
            {
                throw new ArgumentException("The deserialized fetchQuery doesn't contain Entity element.");
            }
            OracleEntityMetadata oracleEntityMetadata = OracleMetadata.GetEntityByRenvarenName(fetch.Entity.Name);
            if (oracleEntityMetadata != null)
            {
                // Entities that are mapped but not SOAP-fetchable yield an empty sequence rather
                // than falling back to the XRM service.
                if (!oracleEntityMetadata.CanExecuteSoapFetch)
                {
                    yield break;
                }

                // remainingMaxCount is the budget shared by all pages and root paths;
                // returnedCount counts one page only. With MaxCount 250, a full page of 100 leaves
                // 150 for the next PrepareFetch call.
                int originalMaxCount = ctx.MaxCount;
                int remainingMaxCount = originalMaxCount;
                int returnedCount = 0;
                while (remainingMaxCount > 0)
                {
                    // PrepareFetch receives the remaining budget, so each page asks for at most
                    // what is still allowed.
                    string preparedFetchQuery = ctx.PrepareFetch(fetchQuery, remainingMaxCount, false);
                    fetch = Fetch.Deserialize(preparedFetchQuery);

                    // ReadEntity needs the primary key columns to compose the external key; they
                    // are added only when the query has both a filter and an explicit attribute
                    // list.
                    if (fetch.Entity.Filter != null && fetch.Entity.Attributes != null)
                    {
                        foreach (string pk in oracleEntityMetadata.RenvarenPrimaryKeyNames.Where(x => fetch.Entity.Attributes.Exists(y => y.Name == x) == false))
                        {
                            // when fetching entity metadata we need the primary key always for building a BO (at least for the entity LOVTable)
                            fetch.Entity.AddAttribute(pk, true);
                        }
                    }

                    if (fetch.Entity.Orders == null || fetch.Entity.Orders.Count == 0)
                    {
                        // result set must have the same order every time, so we need to order the result
                        foreach (string pk in oracleEntityMetadata.RenvarenPrimaryKeyNames)
                        {
                            fetch.Entity.OrderBy(pk);
                        }
                    }

                    // Read through the property once per page, so the first page also triggers the
                    // one-time user mapping commit before conditions are translated.
                    IdMapper mapper = IdMapper;
                    // Conditions on keys and lookups still hold local Guids at this point and must
                    // become external keys before the SOAP body is written.
                    ReplaceConditionsOnMappedColumns(oracleEntityMetadata, fetch.Entity.Filter, mapper);

                    // A root path is used only when every ApiInfo along it has an Entity; the
                    // results of all usable paths count against the same budget.
                    foreach (OracleEntityMetadata.ApiInfo[] apiRootPath in oracleEntityMetadata.Api.GetSoapRootPaths().Where(apiInfo => apiInfo.All(y => y.Entity != null)))
                    {
                        HttpWebRequestSync request = CreateRequestForSoap(apiRootPath[0], writer =>
                        {
                            FetchToOracle.WriteSoapBody(writer, fetch, apiRootPath);
                        });

                        using (XmlResponse result = ExecuteSoapRequest(request))
                        {
                            var rootEntityMetadata = apiRootPath[0].Entity;
                            // Child entity types that may be nested inside each root element;
                            // ReadEntity uses them to tell child elements from attributes.
                            OracleEntityMetadata[] possibleChildren = rootEntityMetadata.Api.GetSoapChildEntities().Select(x => x.Entity).Where(x => x != null).ToArray();
                            int entityBufferSize = ctx.PageSize;
                            // Capacity is capped at 1000 while the flush threshold stays at
                            // ctx.PageSize; PageSize 5000 starts a list of capacity 1000 that
                            // grows as needed and still flushes every 5000 entities.
                            var entityBuffer = new List<ServerEntity>(entityBufferSize > 1000 ? 1000 : entityBufferSize);

                            using (XmlReader reader = GetResponseReaderAtContainerElement(result, rootEntityMetadata.Api.SoapEntityName))
                            {
                                // An empty container element, or an end element right away, means
                                // the page holds no entities.
                                if (!reader.IsEmptyElement && reader.NodeType != XmlNodeType.EndElement)
                                {
                                    while (reader.NodeType != XmlNodeType.EndElement)
                                    {
                                        // Each call consumes one entity element and yields its
                                        // nested children before the entity itself; every yielded
                                        // entity, child or parent, counts toward the budget.
                                        foreach (ServerEntity renvarenEntity in ReadEntity(rootEntityMetadata, result.Reader, possibleChildren, mapper, null))
                                        {
                                            entityBuffer.Add(renvarenEntity);

                                            --remainingMaxCount;
                                            ++returnedCount;

                                            // Mappings created while reading are committed before
                                            // buffered entities leave, so callers get only Guids
                                            // the IdMapper has already saved. With MaxCount 3 and
                                            // PageSize 2, the buffer flushes after the 2nd entity
                                            // and again after the 3rd, then reading stops.
                                            if (remainingMaxCount == 0 || entityBuffer.Count == entityBufferSize)
                                            {
                                                mapper.Commit();
                                                foreach (var entity in entityBuffer)
                                                {
                                                    yield return entity;
                                                }
                                                entityBuffer.Clear();

                                                if (remainingMaxCount == 0) break;
                                            }
                                        }
                                        // Stops reading further entity elements once the budget is
                                        // used up; the rest of the reply is left unread.
                                        if (remainingMaxCount == 0) break;
                                    }
                                }
                            }

                            // Flushes what is left of a page that ended before the buffer filled.
                            if (entityBuffer.Any())
                            {
                                mapper.Commit();
                                foreach (var resultItem in entityBuffer)
                                {
                                    yield return resultItem;
                                }

                                entityBuffer.Clear();
                            }
                        }
                    }

                    // With fetch.Count 100, exactly 100 returned entities mean more records may
                    // exist and the loop goes on; 37 end it. returnedCount is reset so that each
                    // page is judged on its own.
                    ctx.HasMoreRecords = returnedCount >= int.Parse(fetch.Count, CultureInfo.InvariantCulture);
                    returnedCount = 0;
                    if (!ctx.HasMoreRecords)
                    {
                        break;
                    }

                    // The next PrepareFetch call runs with the incremented ctx.Page.
                    ctx.Page++;
                }
            }
            else
            {
                // Unmapped entities go to the XRM service with the same query and context.
                foreach (var renvarenEntity in m_xrmService.ExecuteFetch(fetchQuery, ctx))
                {
                    yield return renvarenEntity;
                }
            }
        }

        /// <summary>
        /// Builds a POST whose body is already complete: a SOAP envelope for the root entity's
        /// namespace, a Header carrying the security element, then whatever writeBodyMethod writes.
        /// The URL comes from the root entity's ApiInfo and the service Url.
        /// </summary>
        private HttpWebRequestSync CreateRequestForSoap(OracleEntityMetadata.ApiInfo rootEntityApiInfo, Action<XmlWriter> writeBodyMethod)
        {
            string url = rootEntityApiInfo.MakeEntitySoapServiceUrl(Url);
            HttpWebRequestSync request = HttpRequestFactory.Create(url);

            request.Method = "POST";
            request.ContentType = "text/xml;charset=UTF-8";

            // The using blocks dispose the writer before the stream, so the envelope is flushed
            // into the request before it is returned.
            using (Stream requestStream = request.GetRequestStream())
            using (XmlWriter writer = XmlWriter.Create(requestStream, m_xmlWriterSettings))
            {
                FetchToOracle.WriteSoapEnvelope(writer, rootEntityApiInfo.SoapServiceNamespace, () =>
                {
                    writer.WriteStartElement("Header", "http://schemas.xmlsoap.org/soap/envelope/");

                    var networkCreds = (NetworkCredential)Credentials;
                    // Every SOAP call carries the user name and password in a security header
                    // inside Header, instead of the Basic header that REST calls use.
                    OracleWSSecurity.WriteSecurityHeader(writer, networkCreds.UserName, networkCreds.Password);

                    writer.WriteEndElement();

                    // The body is written after Header is closed, so body writers such as the
                    // findResource template must supply their own Body element.
                    writeBodyMethod(writer);
                });
            }

            return request;
        }

        /// <summary>
        /// Walks the filter tree depth first and rewrites conditions in place, so the Fetch object
        /// the caller passed is changed. Only conditions on primary key or lookup attributes are
        /// touched.
        /// </summary>
        private void ReplaceConditionsOnMappedColumns(OracleEntityMetadata meta, Filter f, IdMapper idMapper)
        {
            if (f.Conditions != null)
            {
                foreach (Condition condition in f.Conditions)
                {
                    MetaProperty metaProperty = meta.RenvarenMetaEntity[condition.Attribute];
                    // Conditions on attributes the local metadata does not know are left as they
                    // are.
                    if (metaProperty == null) continue;

                    if (metaProperty.Type == CrmType.PrimaryKey || metaProperty.Type == CrmType.Lookup)
                    {
                        if (metaProperty.Type == CrmType.PrimaryKey && meta.RenvarenPrimaryKeyNames.Any())
                        {
                            // Change primary key name to the name used internally in oracle.
                            // Skip foreign key names in case of main entities.
                            condition.Attribute = meta.RenvarenPrimaryKeyNames[0];
                        }
                        else if (condition.Operator == "eq-userid" || condition.Operator == "ne-userid")
                        {
                            // For example, eq-userid becomes eq with _systemUserId as its value,
                            // and the mapping step below turns that Guid into the user's party id,
                            // the pair stored by the IdMapper property.
                            condition.Value = _systemUserId;
                            condition.Operator = condition.Operator == "eq-userid" ? "eq" : "ne";
                        }

                        // When a condition has a Values list, only that list is translated and
                        // Value is left alone. Ids with no mapping become "0" instead of null.
                        if (condition.Values != null)
                        {
                            for (int i = 0; i < condition.Values.Count; i++)
                            {
                                condition.Values[i] = FindExternalId(idMapper, condition.Values[i], "0");
                            }
                        }
                        else if (condition.Value != null)
                        {
                            condition.Value = FindExternalId(idMapper, condition.Value, "0");
                        }
                    }
                }
            }

            if (f.Filters != null)
            {
                foreach (Filter filter in f.Filters)
                {
                    // Iterate recursively into sub-filters
                    ReplaceConditionsOnMappedColumns(meta, filter, idMapper);
                }
            }
        }

        /// <summary>
        /// Returns defaultValue when the IdMapper has no external key for the Guid; with the
        /// default argument that is null.
        /// </summary>
        private static string FindExternalId(IdMapper idMapper, object renvarenId, string defaultValue = null)
        {
            Guid renvarenGuid = ConvertToGuid(renvarenId);
            string result = idMapper.FindExternalId(renvarenGuid);
            return result ?? defaultValue;
        }

        /// <summary>
        /// Strings go through Guid.Parse, which throws FormatException on bad text; any other
        /// object is unboxed, which throws InvalidCastException unless it is a Guid and
        /// NullReferenceException for null.
        /// </summary>
        private static Guid ConvertToGuid(object value)
        {
            string stringValue = value as string;

            return stringValue != null ? Guid.Parse(stringValue) : (Guid)value;
        }

        #endregion Fetch

        /// <summary>
        /// Every read goes through IdMapper.GetInstance with the cached field; Dispose releases the
        /// instance and clears the field.
        /// </summary>
        public IdMapper IdMapper
        {
            get
            {
                // True only on the first read after construction or after Dispose; later reads
                // skip the extra commit.
                bool forceCommit = m_idMapper == null;
                IdMapper.GetInstance(ref m_idMapper);
                if (forceCommit)
                {
                    // after new connection, make the IdMapper save the mapping between SystemUserId and oracle's User PartyId
                    // which is necessary and should have been already created during login
                    m_idMapper.FindRenvarenId(_systemUserId, _oracleUserPartyId);
                    m_idMapper.Commit();
                }
                return m_idMapper;
            }
        }

        #region Private Methods - deserialize XML response and read entity from stream

        /// <summary>
        /// Consumes the envelope start, the whole header, the body start and the find-response
        /// start, leaving the reader on the first child of the response element. The reader
        /// returned is the response's own reader, so advancing it advances the response.
        /// </summary>
        private XmlReader GetResponseReaderAtContainerElement(XmlResponse response, string soapEntityName)
        {
            response.Reader.ReadStartElement("env:Envelope");
            response.Reader.Skip(); // skip env Header
            response.Reader.ReadStartElement("env:Body");
            // ReadStartElement compares qualified names, so the env and ns0 prefixes must appear
            // exactly as written; for SoapEntityName Resource the element expected is
            // ns0:findResourceResponse.
            response.Reader.ReadStartElement("ns0:find" + soapEntityName + "Response");
            return response.Reader;
        }

        private XmlResponse ExecuteSoapRequest(HttpWebRequestSync request)
        {
            return new XmlResponse(request, false, this, null, true);
        }

        /// <summary>
        /// Reads one entity element from the current reader position through its end element and
        /// yields any nested child entities as they complete, then the entity itself if it received
        /// any value.
        /// </summary>
        private static IEnumerable<ServerEntity> ReadEntity(OracleEntityMetadata oracleEntityMetadata, XmlReader reader, OracleEntityMetadata[] possibleChildren, IdMapper idMapper, string renvarenParentEntity = null)
        {
            reader.ReadStartElement(); // entity name
            if (reader.LocalName == "Value") // on RightNow, response contains a Value element, it needs to be skipped
            {
                reader.ReadStartElement();
            }

            var renvarenEntity = new ServerEntity
            {
                LogicalName = oracleEntityMetadata.RenvarenName
            };

            while (reader.NodeType != XmlNodeType.EndElement)
            {
                string oracleName = reader.LocalName;

                // Child elements are matched by OracleName against possibleChildren before they
                // are treated as attributes.
                OracleEntityMetadata oracleChildEntity = possibleChildren.FirstOrDefault(x => x.OracleName == oracleName);
                if (oracleChildEntity != null)
                {
                    // find the possible children entities
                    OracleEntityMetadata[] childEntities = oracleChildEntity.Api.GetSoapChildEntities().Select(x => x.Entity).Where(x => x != null).ToArray();

                    // The recursion passes the parent's local name and the child's own possible
                    // children, so nested entities at any depth are read the same way.
                    foreach (ServerEntity childRenvarenEntity in ReadEntity(oracleChildEntity, reader, childEntities, idMapper, oracleEntityMetadata.RenvarenName))
                        yield return childRenvarenEntity;
                }
                else
                {
                    try
                    {
                        // Elements with no property mapping are skipped whole, including their
                        // subtree.
                        OraclePropertyMetadata oracleMetaProperty = oracleEntityMetadata.GetAttributeByOracleName(oracleName);
                        if (oracleMetaProperty == null)
                        {
                            // skip if the attribute is OracleLOV
                            reader.Skip();
                            continue;
                        }

                        // Empty element content leaves the property unset instead of storing null
                        // or an empty string.
                        string value = reader.ReadElementContentAsString();
                        if (!string.IsNullOrEmpty(value))
                        {
                            string propName = oracleMetaProperty.RenvarenName;
                            object renvarenValue = oracleMetaProperty.GetRenvarenValue(value);

                            renvarenEntity[propName] = renvarenValue;

                            MetaEntity renvarenMetaEntity = oracleMetaProperty.Entity.RenvarenMetaEntity;
                            // A lookup keeps the raw external value under propName and a resolved
                            // Guid in a sibling property whose name starts with propName plus
                            // _rsclkp_, matched case-insensitively; for example, partyid finds
                            // partyid_rsclkp_partyid.
                            MetaProperty renvarenLookupExternalValueHolderProperty = renvarenMetaEntity.Properties.FirstOrDefault(p => p.Name.StartsWith(propName + "_rsclkp_", StringComparison.OrdinalIgnoreCase));
                            OraclePropertyMetadata oraclePrimaryKeyMetaProperty = oracleEntityMetadata.PropertyMap.FirstOrDefault(p => p.RenvarenType == CrmType.Lookup && p.OracleName == oracleMetaProperty.OracleName);
                            MetaProperty renvarenLookupPrimaryKeyMetaProperty = oraclePrimaryKeyMetaProperty != null
                                ? renvarenMetaEntity[oraclePrimaryKeyMetaProperty.RenvarenName]
                                : null;

                            // The two properties are compared by reference; a mismatch, including
                            // one being found and the other missing, is only traced and reading
                            // goes on.
                            if (renvarenLookupExternalValueHolderProperty != renvarenLookupPrimaryKeyMetaProperty)
                            {
                                Trace.WriteLine("Cannot initialize lookup property " + renvarenMetaEntity + " because fabrikam lookup or external value holder was not found in metadata.");
                            }
                            // A null or empty converted value clears the holder; any other value
                            // stores the mapped Guid in the holder and, under the holder's name
                            // plus Target, the first of its Targets or null.
                            if (renvarenLookupExternalValueHolderProperty != null)
                            {
                                //we should also map the lookup to the right value in a separate column
                                if (renvarenValue == null || String.Empty.Equals(renvarenValue))
                                {
                                    renvarenEntity[renvarenLookupExternalValueHolderProperty.Name] = null;
                                }
                                else
                                {
                                    string referencedEntity = renvarenLookupExternalValueHolderProperty.Targets != null
                                        ? renvarenLookupExternalValueHolderProperty.Targets.FirstOrDefault()
                                        : null;

                                    // Only for a nested primaryaddress element is that target
                                    // replaced by the enclosing entity's name.
                                    if (!string.IsNullOrEmpty(renvarenParentEntity) && oracleEntityMetadata.RenvarenName == "primaryaddress" && renvarenLookupExternalValueHolderProperty.Name == "partyid_rsclkp_partyid")
                                    {
                                        // address does not know its entity name when being un-serialized as part of an account or contact
                                        referencedEntity = renvarenParentEntity;
                                    }

                                    // Called with create: true; whatever the IdMapper records here
                                    // is saved by the Commit calls in ExecuteFetch before the
                                    // entity is yielded.
                                    Guid referencedRenvarenKey = idMapper.FindRenvarenId(create: true, externalId: renvarenValue.ToString());

                                    renvarenEntity[renvarenLookupExternalValueHolderProperty.Name] = referencedRenvarenKey;
                                    renvarenEntity[renvarenLookupExternalValueHolderProperty.Name + "Target"] = referencedEntity;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure on one property is traced and swallowed, so the rest of the
                        // entity is still read.
                        Trace.WriteLine("Failed to deserialize property " + oracleEntityMetadata.RenvarenName + "." + oracleName + " due to exception: " + ex.Message);
                    }
                }
            }

            reader.ReadEndElement(); // entity name

            if (renvarenEntity.Count != 0) // entity element was found in the response
            {
                // Composite keys are joined with ';' in RenvarenPrimaryKeyNames order. For example,
                // 100 and 200 become "100;200". A missing part leaves an empty segment.
                if (!renvarenEntity.ContainsKey(oracleEntityMetadata.RenvarenMetaEntity.PrimaryKeyName))
                {
                    StringBuilder keyBuilder = new StringBuilder();
                    foreach (string renvarenPKName in oracleEntityMetadata.RenvarenPrimaryKeyNames)
                    {
                        object renvarenPKValue = renvarenEntity[renvarenPKName];
                        if (keyBuilder.Length > 0)
                        {
                            keyBuilder.Append(";");
                        }
                        keyBuilder.Append(renvarenPKValue);
                    }

                    string oracleSoapKey = keyBuilder.ToString();
                    string oracleRestKey = GetRestKeyFromEntity(oracleEntityMetadata, renvarenEntity, false);
                    // The composed SOAP key, the entity's local name as table and the REST key,
                    // which may be null, go to the IdMapper, and the Guid it returns becomes the
                    // local primary key.
                    Guid oracleEntityGuid = idMapper.FindRenvarenId(create: true, externalId: oracleSoapKey, externalTable: oracleEntityMetadata.RenvarenName, altId: oracleRestKey);

                    renvarenEntity[oracleEntityMetadata.RenvarenMetaEntity.PrimaryKeyName] = oracleEntityGuid;
                }

                yield return renvarenEntity;
            }
        }

        #endregion Private Methods

        #region Everything that will be passed to RCRM service

        /// <summary>
        /// Mapped entities return null, so no row version is offered for them; for others the XRM
        /// service is asked.
        /// </summary>
        public string GetMaxRowVersion(string entityName)
        {
            if (OracleMetadata.GetEntityByRenvarenName(entityName) != null)
            {
                return null;
            }

            return m_xrmService.GetMaxRowVersion(entityName);
        }

        /// <summary>
        /// Every call throws NotSupportedException, whatever the entity.
        /// </summary>
        public void InvokeRawFetch(string query, Action<Stream> handler)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Writable entities come from the XRM service for every entity name, mapped ones included.
        /// </summary>
        public ICrmWritableEntity CreateWritableEntity(string entityName)
        {
            return m_xrmService.CreateWritableEntity(entityName);
        }

        /// <summary>
        /// Returns null for every input; nothing is initialized here.
        /// </summary>
        public ICrmWritableEntity InitializeFrom(Guid sourceId, string sourceEntityName, string targetEntityName)
        {
            return null;
        }

        public Guid ConvertQuote(Guid quoteId, string targetEntityName)
        {
            return Guid.Empty;
        }

        /// <summary>
        /// ServerTimeDiff is taken in seconds and subtracted; with a value of 30, a device time T
        /// becomes T minus 30 seconds.
        /// </summary>
        public DateTime DeviceToServerTime(DateTime deviceTime)
        {
            return deviceTime.AddSeconds(-ServerTimeDiff);
        }

        /// <summary>
        /// Requests are built by the XRM service even for mapped entities; ExecuteRequest later
        /// decides where each one goes by its LogicalName.
        /// </summary>
        public object BuildCreateRequest(ICrmWritableEntity entity)
        {
            return m_xrmService.BuildCreateRequest(entity);
        }

        public object BuildUpdateRequest(ICrmWritableEntity entity)
        {
            return m_xrmService.BuildUpdateRequest(entity);
        }

        public object BuildChangeStatusRequest(string entityName, Guid id, int status, int state, string stateName, Dictionary<string, object> extendedInfo)
        {
            return null;
        }

        public object BuildChangeOwnerRequest(string entityName, Guid id, Guid ownerId, object ownerIdTarget)
        {
            return null;
        }

        public object BuildDeleteRequest(string entityName, Guid id)
        {
            return m_xrmService.BuildDeleteRequest(entityName, id);
        }

        /// <summary>
        /// Mapped entities get null instead of a request.
        /// </summary>
        public object BuildUpdateManyToManyRequest(string entityName, string relationshipName, bool create, string attribute1, Guid k1, string target1, string attribute2, Guid k2, string target2)
        {
            if (OracleMetadata.GetEntityByRenvarenName(entityName) != null)
            {
                return null;
            }

            return m_xrmService.BuildUpdateManyToManyRequest(entityName, relationshipName, create, attribute1, k1, target1, attribute2, k2, target2);
        }

        /// <summary>
        /// Sends mapped entities over REST according to their Action and hands every other entity
        /// to the XRM service.
        /// </summary>
        public object ExecuteRequest(object request)
        {
            // The cast throws InvalidCastException for any request that is not an XrmEntity.
            XrmEntity entity = (XrmEntity)request;
            OracleEntityMetadata oracleEntityMetadata = OracleMetadata.GetEntityByRenvarenName(entity.LogicalName);
            if (oracleEntityMetadata == null)
            {
                return m_xrmService.ExecuteRequest(request);
            }

            // Only Create returns a value, the local id; Update and Delete return null, and any
            // other Action returns null without sending anything.
            switch (entity.Action)
            {
                case "Create":
                    return SendCreateRequest(oracleEntityMetadata, entity);

                case "Update":
                    SendUpdateRequest(oracleEntityMetadata, entity);
                    break;

                case "Delete":
                    SendDeleteRequest(oracleEntityMetadata, entity);
                    break;
            }

            return null;
        }

        /// <summary>
        /// POSTs the entity as JSON, then reads the backend keys from the JSON reply and stores
        /// them against the entity's existing local Guid.
        /// </summary>
        private object SendCreateRequest(OracleEntityMetadata oracleEntityMetadata, XrmEntity entity)
        {
            IdMapper idMapper = IdMapper;
            object renvarenId = entity[oracleEntityMetadata.RenvarenMetaEntity.PrimaryKeyName];

            // RestServiceUrl is appended to the base Url with no separator added.
            string url = Url + oracleEntityMetadata.Api.RestServiceUrl;

            HttpWebRequestSync request = CreateRequestForRest(url);
            request.Method = "POST";

            string json = ConvertEntityToJson(oracleEntityMetadata, entity, idMapper);
            SetRequestData(request, Encoding.UTF8.GetBytes(json));
            GetResponseStream(request, stream =>
                {
                    var jsonResponse = JsonFactory.ParseAsDictionary(new StreamReader(stream).ReadToEnd());
                    if (jsonResponse == null)
                    {
                        throw new InvalidOperationException("Oracle create request: No response");
                    }

                    // Unlike ReadEntity, key parts missing from the reply are skipped rather than
                    // left as empty segments: parts 100 and 200 give 100;200, and with only 200
                    // present the key is 200.
                    StringBuilder newSoapKeyBuilder = new StringBuilder();
                    foreach (string pkName in oracleEntityMetadata.GetOraclePrimaryKeyNames())
                    {
                        object pkValue;
                        if (jsonResponse.TryGetValue(pkName, out pkValue))
                        {
                            if (newSoapKeyBuilder.Length > 0)
                            {
                                newSoapKeyBuilder.Append(";");
                            }

                            newSoapKeyBuilder.Append(pkValue);
                        }
                    }

                    if (newSoapKeyBuilder.Length == 0)
                    {
                        throw new InvalidOperationException("Oracle create request: No key in response");
                    }

                    string oraSoapKey = newSoapKeyBuilder.ToString();
                    // oracleNames is true because the reply JSON is keyed by backend attribute
                    // names.
                    string oraRestKey = GetRestKeyFromEntity(oracleEntityMetadata, jsonResponse, true);

                    // The entity's primary key must hold a Guid for this unboxing; the pair is
                    // committed at once so that later updates and deletes can find the REST key.
                    idMapper.CreateMapPair((Guid)renvarenId, oraSoapKey, entity.LogicalName, oraRestKey);
                    idMapper.Commit();
                });

            // Returns the id the caller supplied; no new local id is made.
            return renvarenId;
        }

        /// <summary>
        /// Sends a PATCH to the entity's REST URL, addressed by the key the IdMapper stored at
        /// create or fetch time.
        /// </summary>
        private void SendUpdateRequest(OracleEntityMetadata oracleEntityMetadata, XrmEntity entity)
        {
            IdMapper idMapper = IdMapper;
            string oracleRestKey = GetRestKeyFromIdMapper(oracleEntityMetadata, entity, idMapper);

            // A RestServiceUrl R and key K give Url + R + "/" + K.
            string url = Url + oracleEntityMetadata.Api.RestServiceUrl + "/" + oracleRestKey;

            HttpWebRequestSync request = CreateRequestForRest(url);
            request.Method = "PATCH";

            string json = ConvertEntityToJson(oracleEntityMetadata, entity, idMapper);
            SetRequestData(request, Encoding.UTF8.GetBytes(json));
            GetResponseStream(request, stream =>
            {
                var jsonResponse = JsonFactory.ParseAsDictionary(new StreamReader(stream).ReadToEnd());
            });
        }

        /// <summary>
        /// No body is sent and the reply content is ignored; HTTP errors still surface as
        /// RenvarenSoapException through GetResponseStream.
        /// </summary>
        private void SendDeleteRequest(OracleEntityMetadata oracleEntityMetadata, XrmEntity entity)
        {
            IdMapper idMapper = IdMapper;
            string oracleRestKey = GetRestKeyFromIdMapper(oracleEntityMetadata, entity, idMapper);

            string url = Url + oracleEntityMetadata.Api.RestServiceUrl + "/" + oracleRestKey;

            HttpWebRequestSync request = CreateRequestForRest(url);
            request.Method = "DELETE";
            GetResponseStream(request, stream => { });
        }

        /// <summary>
        /// Turns an HttpException into a RenvarenSoapException and prefers the server's response text
        /// as the message. The handler runs only when a body may exist: a ContentLength of -1 means
        /// the length is unknown, while 0 skips the handler.
        /// </summary>
        protected static void GetResponseStream(object request, Action<Stream> handler)
        {
            WebResponse response = null;
            try
            {
                try
                {
                    response = GetWebResponse(request);
                }
                catch (HttpException e)
                {
                    string message = e.ResponseText;
                    if (string.IsNullOrEmpty(message))
                    {
                        message = e.Message;
                    }

                    throw new RenvarenSoapException(message, e);
                }

                if (response == null) throw new InvalidOperationException("The request response is null.");

                if (response.ContentLength > 0 || response.ContentLength == -1)
                {
                    using (Stream stream = response.GetResponseStream())
                    {
                        handler(stream);
                    }
                }
            }
            finally
            {
                // Runs even when the handler throws, so the response is always disposed once
                // obtained.
                if (response != null) response.Dispose();
            }
        }

        /// <summary>
        /// The entity's primary key must hold a Guid; the IdMapper returns the SOAP key and fills
        /// both keys as out values.
        /// </summary>
        private string GetRestKeyFromIdMapper(OracleEntityMetadata oracleEntityMetadata, XrmEntity entity, IdMapper idMapper)
        {
            Guid entityId = (Guid)entity[oracleEntityMetadata.RenvarenMetaEntity.PrimaryKeyName];

            string oracleSoapKey;
            string oracleRestKey;
            string result = idMapper.FindExternalId(entityId, out oracleSoapKey, out oracleRestKey);
            // A non-empty REST key wins; otherwise the SOAP key is returned.
            if (!string.IsNullOrEmpty(oracleRestKey))
            {
                result = oracleRestKey;
            }

            // it is very wrong to use the soap key as rest-key, but in the metadata, the soap and rest key is the same -> I consider the soap key name as rest key name as well
            return result;
        }

        /// <summary>
        /// Returns a separate REST key only when the metadata names one that is not among the
        /// primary key names, and null otherwise. oracleNames picks the lookup name: true for JSON
        /// replies keyed by backend names, false for ServerEntity objects keyed by local names.
        /// </summary>
        private static string GetRestKeyFromEntity(OracleEntityMetadata oracleEntityMetadata, IDictionary<string, object> entity, bool oracleNames)
        {
            string restKeyName = oracleEntityMetadata.Api.RestKeyName;

            if (!string.IsNullOrEmpty(restKeyName) && !oracleEntityMetadata.RenvarenPrimaryKeyNames.Contains(restKeyName))
            {
                if (oracleNames)
                {
                    restKeyName = oracleEntityMetadata.GetAttributeByRenvarenName(restKeyName).OracleName;
                }

                object restKeyValue;
                entity.TryGetValue(restKeyName, out restKeyValue);
                if (restKeyValue != null)
                {
                    // InvariantCulture keeps numbers free of local separators, so 1.5 is written
                    // as 1.5 and not 1,5.
                    return Convert.ToString(restKeyValue, CultureInfo.InvariantCulture);
                }
            }

            return null;
        }

        /// <summary>
        /// Builds the JSON body keyed by Oracle property names. Attributes with no Oracle mapping
        /// are left out, and so are attributes that the server maintains. Any failure is rethrown
        /// as a RenvarenSoapException.
        /// </summary>
        private string ConvertEntityToJson(OracleEntityMetadata oracleEntityMetadata, XrmEntity entity, IdMapper idMapper)
        {
            try
            {
                MetaEntity renvarenMetaEntity = oracleEntityMetadata.RenvarenMetaEntity;

                Dictionary<string, object> values = new Dictionary<string, object>();
                // Attributes unknown to the local metadata are skipped.
                foreach (KeyValuePair<string, object> attribute in entity)
                {
                    MetaProperty property = renvarenMetaEntity[attribute.Key];
                    if (property == null) continue;

                    object value = attribute.Value;

                    CrmType valueType = property.Type;

                    string key = null;

                    if (valueType != CrmType.PrimaryKey) // there is no mapping for EntityId property
                    {
                        // convert the value (the key may change as well if property is a string or enum)
                        OraclePropertyMetadata oracleMetaProperty = oracleEntityMetadata.GetAttributeByRenvarenName(attribute.Key);
                        if (oracleMetaProperty != null)
                        {
                            key = oracleMetaProperty.OracleName; // property name

                            // The check uses the backend name, so the exclusions in
                            // CanUpdateProperty are listed by backend names.
                            if (!CanUpdateProperty(renvarenMetaEntity.Name, key))
                            {
                                continue;
                            }

                            // Only IReference values are translated to the external SOAP key; a
                            // lookup value of any other kind, null included, is passed on
                            // unchanged.
                            if (valueType == CrmType.Lookup)
                            {
                                IReference reference = value as IReference;
                                if (reference != null)
                                {
                                    // must convert crm Id to a key
                                    string oracleSoapKey = FindExternalId(idMapper, reference.Id);
                                    // One unmapped reference stops the whole conversion, and the
                                    // catch below wraps the error.
                                    if (string.IsNullOrEmpty(oracleSoapKey))
                                    {
                                        throw new InvalidOperationException("Could not find lookup external Id for Entity[" + reference.EntityName + "] ID[" + reference.Id.ToString() + "]");
                                    }

                                    value = oracleSoapKey;
                                }
                            }
                            else
                            {
                                value = oracleMetaProperty.GetOracleValue(value);
                            }
                        }

                        if (!string.IsNullOrEmpty(key))
                        {
                            // When two attributes map to the same backend name, the later one
                            // overwrites the earlier.
                            values[key] = value;
                        }
                    }
                }

                StringBuilder builder = new StringBuilder();
                JsonFactory.StringifyDictionary(builder, values, isRootDictionary: true);
                return builder.ToString();
            }
            catch (Exception e)
            {
                throw new RenvarenSoapException(e.Message, e);
            }
        }

        /// <summary>
        /// Only the contacts and ContactName pair is rejected; every other pair returns true.
        /// </summary>
        private static bool CanUpdateProperty(string renvarenEntityName, string oraclePropertyName)
        {
            if (renvarenEntityName == "contacts" && oraclePropertyName == "ContactName")
            {
                // ContactName is maintained by server, because oracle's contact name property
                // is actually combining first and last name
                return false;
            }

            return true;
        }

        #endregion

        #region ICompoundService implementation

        /// <summary>
        /// Forwards the batch to the XRM service when its first item is an XrmEntity; an empty list
        /// or any other first item returns null.
        /// </summary>
        public IEnumerable ExecuteMultiple(List<object> requests)
        {
            if (requests.FirstOrDefault() is XrmEntity)
            {
                return m_xrmService.ExecuteMultiple(requests);
            }

            return null;
        }

        #endregion

        #region IDisposable

        /// <summary>
        /// Nulling each field after releasing it makes a second Dispose skip them, and base.Dispose
        /// runs whether or not disposing is true.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (m_xrmService != null)
                {
                    m_xrmService.Dispose();
                    m_xrmService = null;
                }

                if (m_idMapper != null)
                {
                    m_idMapper.ReleaseInstance();
                    m_idMapper = null;
                }
            }

            base.Dispose(disposing);
        }

        #endregion
    }
}
