using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.XPath;
using Microsoft.Data.SqlClient;

#if WINUI
using MobileCrm.Metadata;
#else
using Renvaren.Common;
#endif

namespace MobileCrm.Data.FetchXml
{
	public class Dataverse
	{
		private readonly Configuration m_config;
		private readonly object m_lock = new object();
		private readonly string m_connectString;
		private readonly TypecodeMap m_typecodes;

		private const int MB = 1024 * 1024;
		private const int MaxCacheSize = 20 * MB;

		private List<string> m_logs = new List<string>();
		private List<TdsJob> m_jobs = new List<TdsJob>();

		private int m_globalDefaultPageSize;
		internal RelationshipMap m_relationshipMap;

		private MobileCrm.Data.WebService.Crm2011.CrmService2011 m_service;

		public Dataverse(MobileCrm.Data.WebService.Crm2011.CrmService2011 service, int? globalDefaultPageSize = null)
		{
			m_config = Configuration.Instance;
			m_service = service;
			var url = m_config.Settings.OrganizationUrl;
			if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
				url = "https://" + url;
			m_globalDefaultPageSize = globalDefaultPageSize ?? MobileCrm.Data.WebService.FetchRequestParams.RecordsPerRequest;
			m_connectString = "Server=" + new Uri(url).Host;
			m_typecodes = new TypecodeMap(m_config, service);
			m_relationshipMap = new RelationshipMap(m_config, service);
		}

		private static readonly HashSet<string> TDSUnsupportedEntities = new HashSet<string>
		{
			"businessprocessflowinstance", // TDS: Only Q or N nodes expected in the primitive tree. However, N node is found and incorrectly converted to dictionary. N0=NULL, Path='/N0', LineNumber=0, HasLineInfo()=False.
			"appusersetting", // 01/04/2024 - lookup principalobjectattributeaccess and returns wrong result	
			"appsetting",
			"appnotification", // In some test it hangs Dataverse

			// Unsupported
			"availabletimes", // TDS: Only Q or N nodes expected in the primitive tree. However, N node is found and incorrectly converted to dictionary. N0=NULL, Path='/N0', LineNumber=0, HasLineInfo()=False.
			"canvasappextendedmetadata", // custom entity lookup, TDS: Only Q or N nodes expected in the primitive tree. However, N node is found and incorrectly converted to dictionary. N0=NULL, Path='/N0', LineNumber=0, HasLineInfo()=False.
			"businessunitmap", // First column must be PK and not null
			"channelaccessprofile", // The depth limit of '64' is exceeded.
			"category", // Entities with unsupported DataSource type
			"clientupdate", // The depth limit of '64' is exceeded.
			"componentversionnrddatasource", // Entities with unsupported DataSource type
			"componentversiondatasource", // Entities with unsupported DataSource type
			"delegatedauthorization", // Table has no PK
			"dependency", // The depth limit of '64' is exceeded.
			"dependencynode", // The depth limit of '64' is exceeded.
			"entitykey", // Entities with unsupported DataSource type
			"hierarchyrule", // First column must be PK and not null
			"imagedescriptor", // Table has no PK
			"internalcatalogassignment", // Table has no PK
			"internaladdress", // The depth limit of '64' is exceeded.
			"license",
			"mailboxtrackingcategory", // The depth limit of '64' is exceeded.
			"mailboxstatistics", // First column must be PK and not null
			"marketingformdisplayattributes", // First column must be PK and not null
			"mobileofflineprofileitemfilter", // The depth limit of '64' is exceeded.

			// Unsupported SQL datasource type
			"msdyn_casesuggestionsdatasource",
			"msdyn_knowledgearticlesuggestiondatasource",
			"msdyn_odatav4ds",
			"msdyn_suggestedactivitydatasource",
			"msdyn_suggestedcontactsdatasource",

			"offlinecommanddefinition", // Table has no PK
			"organizationsetting", // Entities with unsupported DataSource type
			"ownermapping", // The depth limit of '64' is exceeded.
			"owner", // The table 'owner' does not have a PK.
			"pdfsetting", // Table has no PK
			"principalattributeaccessmap", // TDS: PK in result ('attributeaccessmapid') does not match cached PK ('principalattributeaccessmapid') for entity 'principalattributeaccessmap'.
			"powerfxrule", // Tabe has no PK
			"principalobjectaccess", // First column must be PK and not null
			"principalobjectattributeaccess", // The primary key column is not availble in primitive tree.
			"privilegeobjecttypecodes", // Entities with unsupported DataSource type
			"reconciliationentityinfo", // The depth limit of '64' is exceeded.
			"recentlyused", // Entities with unsupported DataSource type
			"routingruleitem", // The table 'routingruleitem' has no columns.
			"routingrule", // Entities with unsupported DataSource type
			"salesprocessinstance", // The primitive tree 'N' node is not expected in the result when reading 'salesprocessinstance' entity.
			"savedqueryvisualization", // TDS: PK in result ('duplicatecreationsettingid') does not match cached PK ('SavedQueryVisualizationId') for entity 'savedqueryvisualization'.
			"sharedworkspace", // tablo has no PK
			"sharepointdocument", // no PK for table
			"sharepointdata", // unsupported PK type
			"stagedentity", // First column must be PK and not null
			"textanalyticsentitymapping", // Table has no PK
			"teamtemplate", // The table 'teamtemplate' has no columns.
			"tdsmetadata", 
			"systemuserprincipals", // The depth limit of '64' is exceeded.
			"systemusermanagermap", // The depth limit of '64' is exceeded.
			"systemuserlicenses", // The depth limit of '64' is exceeded.
			"suggestioncardtemplate", // First column must be PK and not null
			"subscriptiontrackingdeletedobject", // The depth limit of '64' is exceeded.
			"systemuserbusinessunitentitymap", // The depth limit of '64' is exceeded.
			"syncerror", // Table has no PKl
			"systemuserauthorizationchangetracker",
			"timezonedefinition", // The depth limit of '64' is exceeded.
			"tracelog", // Table has no PK
			"transformationmapping", // Table has no PK
			"userentityuisettings", // The depth limit of '64' is exceeded.
			"userentityinstancedata", // The depth limit of '64' is exceeded.
			"virtualentitymetadata", // Entities with unsupported DataSource type
			"webwizard",

			// Probably platform entities with no use for sync
			"aaduser",
			"aciviewmapper",
			"actioncardusersettings",
			"actioncarduserstate",
			"activityfileattachment",
			"activitymonitor",
			"adminsettingsentity",
			"advancedsimilarityrule",
			"aiplugin",
			"aipluginexternalschema",
			"aipluginexternalschemaproperty",
			"aiplugininstance",
			"aipluginoperation",
			"aipluginoperationparameter",
			"aipluginusersetting",
			"appaction",
			"appactionmigration",
			"appactionrule",
			"appelement",
			"applicationfile",
			"appmodulecomponentedge",
			"appmodulecomponentnode",
			"archivecleanupinfo",
			"archivecleanupoperation",
			"attribute",
			"attributeimageconfig",
			"attributemap",
			"attributemaskingrule",
			"audit",
			"availabletimesdatasource",
			"azureserviceconnection",
			"backgroundoperation",
			"bookableresourcebookingexchangesyncidmapping",
			"bulkarchiveconfig",
			"bulkarchivefailuredetail",
			"bulkarchiveoperation",
			"bulkarchiveoperationdetail",
			"bulkdeletefailure",
			"cardstateitem",
			"cardtype",
			"channelaccessprofileentityaccesslevel",
			"channelaccessprofilerule",
			"channelaccessprofileruleitem",
			"channelproperty",
			"channelpropertygroup",
			"chat",
			"columnmapping",
			"comment",
			"commitment",
			"connectioninstance",
			"connectionroleobjecttypecode",
			"connector",
			"convertrule",
			"convertruleitem",
			"copilotexamplequestion",
			"credential",
			"customcontrol",
			"customcontroldefaultconfig",
			"customcontrolresource",
			"customeropportunityrole",
			"customerrelationship",
			"deleteditemreference",
			"displaystring",
			"displaystringmap",
			"documentindex",
			"duplicaterecord",
			"duplicaterulecondition",
			"dvfilesearch",
			"dvfilesearchattribute",
			"dvfilesearchentity",
			"dvtablesearch",
			"dvtablesearchattribute",
			"dvtablesearchentity",
			"dynamicpropertyinstance",
			"elasticfileattachment",
			"emailhash",
			"emailsearch",
			"emailsignature",
			"enablearchivalrequest",
			"entitlemententityallocationtypemapping",
			"entity",
			"entityanalyticsconfig",
			"entitydataprovider",
			"entitydatasource",
			"entityimageconfig",
			"entitymap",
			"entityrecordfilter",
			"entityrelationship",
			"environmentvariabledefinition",
			"environmentvariablevalue",
			"eventexpanderbreadcrumb",
			"exchangesyncidmapping",
			"expanderevent",
			"externalparty",
			"externalpartyitem",
			"fieldpermission",
			"filtertemplate",
			"flowcapacityassignment",
			"flowevent",
			"flowrun",
			"fxexpression",
			"hierarchysecurityconfiguration",
			"importdata",
			"importentitymapping",
			"importjob",
			"incidentknowledgebaserecord",
			"interprocesslock",
			"invaliddependency",
			"isvconfig",
			"keyvaultreference",
			"knowledgesearchmodel",
			"languagelocale",
			"listoperation",
			"mailboxtrackingfolder",
			"mainfewshot",
			"makerfewshot",
			"managedidentity",
			"maskingrule",
			"msdyn_adjustmenthistory",
			"msdyn_aievent",
			"msdyn_componentlayer",
			"msdyn_componentlayerdatasource",
			"msdyn_connectordatasource",
			"msdyn_dataflow",
			"msdyn_datalakeds",
			"msdyn_entitydeltachange",
			"msdyn_fileuploadstatustracker",
			"msdyn_forecast",
			"msdyn_forecastinsight",
			"msdyn_forecastpredictiondata",
			"msdyn_mobileapp",
			"msdyn_originatingqueue",
			"msdyn_readtracker",
			"msdyn_readtrackingenabledinfo",
			"msdyn_recurrence",
			"msdyn_solutioncomponentcountdatasource",
			"msdyn_solutioncomponentcountsummary",
			"msdyn_solutioncomponentdatasource",
			"msdyn_solutioncomponentsummary",
			"msdyn_solutionhistory",
			"msdyn_solutionhistorydatasource",
			"msdyn_timelinepin",
			"msdyn_worklistsuggestion",
			"msdyn_worklistsuggestionsource",
			"msdyn_workqueuerecord",
			"msdyn_wqdatasource",
			"msdynmkt_trackingcontext",
			"msgraphresourcetosubscription",
			"mspp_adplacement",
			"mspp_columnpermission",
			"mspp_columnpermissionprofile",
			"mspp_contentsnippet",
			"mspp_entityform",
			"mspp_entityformmetadata",
			"mspp_entitylist",
			"mspp_entitypermission",
			"mspp_pagetemplate",
			"mspp_pollplacement",
			"mspp_powerpagescoreentityds",
			"mspp_publishingstate",
			"mspp_publishingstatetransitionrule",
			"mspp_redirect",
			"mspp_shortcut",
			"mspp_sitemarker",
			"mspp_sitesetting",
			"mspp_webfile",
			"mspp_webform",
			"mspp_webformmetadata",
			"mspp_webformstep",
			"mspp_weblink",
			"mspp_weblinkset",
			"mspp_webpage",
			"mspp_webpageaccesscontrolrule",
			"mspp_webrole",
			"mspp_website",
			"mspp_websiteaccess",
			"mspp_websitelanguage",
			"mspp_webtemplate",
			"nlsqregistration",
			"notification",
			"organizationstatistic",
			"organizationui",
			"picklistmapping",
			"pluginpackage",
			"plugintracelog",
			"postlike",
			"privilegesremovalsetting",
			"processstageparameter",
			"provisionlanguageforuser",
			"reconciliationentitystepinfo",
			"reconciliationinfo",
			"recordcountsnapshot",
			"recordfilter",
			"recurrencerule",
			"recyclebinconfig",
			"relationship",
			"relationshipattribute",
			"relationshiprole",
			"relationshiprolemap",
			"replicationbacklog",
			"reportentity",
			"reportlink",
			"reportvisibility",
			"resourcegroupdatasource",
			"resourcegroupexpansion",
			"retentioncleanupinfo",
			"retentioncleanupoperation",
			"revokeinheritedaccessrecordstracker",
			"ribboncommand",
			"ribboncontextgroup",
			"ribboncustomization",
			"ribbondiff",
			"ribbonmetadatatoprocess",
			"ribbonrule",
			"ribbontabtocommandmap",
			"roleeditorlayout",
			"roletemplate",
			"roletemplateprivileges",
			"sdkmessagepair",
			"sdkmessagerequest",
			"sdkmessagerequestfield",
			"sdkmessageresponse",
			"sdkmessageresponsefield",
			"searchattributesettings",
			"searchcustomanalyzer",
			"searchrelationshipsettings",
			"searchtelemetry",
			"serviceplan",
			"serviceplanmapping",
			"settingdefinition",
			"sharedlinksetting",
			"sharedobject",
			"sharedworkspaceaccesstoken",
			"sharedworkspacepool",
			"sitemap",
			"socialinsightsconfiguration",
			"solutioncomponentdefinition",
			"solutionhistorydata",
			"stagedentityattribute",
			"stagedmetadataasyncoperation",
			"statusmap",
			"stringmap",
			"timezonelocalizedname",
			"timezonerule",
			"topic",
			"topichistory",
			"topicmodel",
			"topicmodelconfiguration",
			"topicmodelexecutionhistory",
			"transformationparametermapping",
			"unresolvedaddress",
			"userfiscalcalendar",
			"userform",
			"usermapping",
			"userqueryvisualization",
			"wizardaccessprivilege",
			"wizardpage",
			"workflowbinary",
			"workflowdependency",
		};

		private static bool TdsSupported(string entityName)
		{
			if (TDSUnsupportedEntities.Contains(entityName))
				return false;

			// Privatne tabulky
			if (entityName == "renvaren_chatpost" || entityName == "renvaren_mobiletracking")
				return false;
			if (entityName.StartsWith("new_system_donotuse"))
				return false;

			return true;
		}

		private void Log(string str)
		{
			lock (m_lock)
			{
				if (!m_logs.Contains(str))
					m_logs.Add(str);
			}
		}

		public string GetLog()
		{
			var sb = new System.Text.StringBuilder(1000);
			lock (m_lock)
			{
				foreach (var log in m_logs)
					sb.AppendLine(log);
				m_logs.Clear();
				GetJobsReport(sb);
			}
			return sb.Length > 0 ? sb.ToString() : null;
		}

		public static bool TdsSupported(MetaEntity meta)
		{
			if (meta.Attributes2.HasFlag(Renvaren.Common.EntityAttributes2.ExternalServer))
				return false;
			if (meta.IsVirtual || (meta == null || (meta.Attributes & Renvaren.Common.EntityAttributes.Intersecting) != 0) || string.IsNullOrEmpty(meta.PrimaryKeyName))
				return false;
			if (!TdsSupported(meta.Name))
				return false;
			return true;
		}

		public bool TdsSupported(Fetch fetch)
		{
			var meta = fetch.Entity.Meta;
			if (!TdsSupported(meta))
				return false;
			if (!string.IsNullOrEmpty(fetch.Options))
			{
				Log(meta.Name + ": TDS does not support fetch options");
				return false;
			}

			var entity = fetch.Entity;
			var pk = meta.PrimaryKeyName;
			var orders = entity.Orders;
			if (orders != null && orders.Count > 0)
			{
				if (orders.Count > 1 || (!StringEx.Compare(orders[0].Attribute, "versionnumber") && !StringEx.Compare(orders[0].Attribute, pk)))
				{
					Log(meta.Name + ": Unsupported sort order");
					return false;
				}
			}
			return true;
		}

		// https://learn.microsoft.com/en-us/power-apps/developer/data-platform/reference/entities/product
		public static string GetLabelLookupName(string propName)
		{
			if (propName[0] == 'o')
				if (propName == "owningteam" || propName == "owninguser" || propName == "objectid")
					return null;
			if (propName == "slaid")
				return null;
			if (propName == "masterid")
				return null;
			if (propName == "pricelistid")
				return "pricelistname";
			return propName + "name";
		}

		private class TdsJob
		{
			public string entityName;
			public int cntRecords;
			public long elapsedMs;
			public int minActiveVersionMs;
			public int pageUsed;
		}

		private static void ConvertVersionNumber(Filter filter)
		{
			if (filter.Conditions != null)
			{
				foreach (var c in filter.Conditions)
				{
					if (c.Attribute == "versionnumber")
					{
						var s = c.Value as string;
						if (s != null)
							c.Value = long.Parse(s);
					}
				}
			}

			if (filter.Filters != null)
			{
				foreach (var f in filter.Filters)
					ConvertVersionNumber(f);
			}
		}

		private static void ConvertVersionNumber(Entity entity)
		{
			if (entity.Filter is Filter filter)
				ConvertVersionNumber(filter);

			if (entity.Links != null)
			{
				foreach (var l in entity.Links)
					ConvertVersionNumber(l);
			}
		}

		private void GetJobsReport(System.Text.StringBuilder sb)
		{
			bool first = true;
			int totalMaxVer = 0;
			int cntMaxVer = 0;
			foreach (var job in m_jobs)
			{
				if (job.elapsedMs != 0)
				{
					if (first)
					{
						sb.AppendLine();
						first = false;
					}

					sb.Append(job.entityName).Append(": ").Append(job.cntRecords).Append(" recs, ").Append(job.elapsedMs).Append("ms");
					if (job.minActiveVersionMs > 0)
					{
						sb.Append(" + MaxVer:").Append(job.minActiveVersionMs).Append("ms");
						totalMaxVer += job.minActiveVersionMs;
						cntMaxVer++;
					}
					if (job.pageUsed < job.cntRecords)
						sb.Append(", pageUsed=").Append(job.pageUsed);
					if (job.cntRecords >= 1000)
					{
						var perRecord = Math.Round(((double)job.elapsedMs + (double)job.minActiveVersionMs) / job.cntRecords, 3);
						sb.Append(", ").Append(perRecord).Append(" ms/rec");
					}

					sb.AppendLine();
				}
			}

			m_jobs.Clear();
			if (cntMaxVer > 1)
				sb.AppendLine().Append("AVG(MaxVer) = ").Append(totalMaxVer / cntMaxVer).AppendLine("ms");
		}

		private TdsJob GetJob(string entityName)
		{
			lock (m_lock)
			{
				var job = m_jobs.Find(j => j.entityName == entityName);
				if (job == null)
				{
					job = new TdsJob { entityName = entityName };
					m_jobs.Add(job);
				}
				return job;
			}
		}

		public IEnumerable<MobileCrm.Data.WebService.ServerEntity> ExecuteSimpleFetch(Fetch fetch, MobileCrm.Data.WebService.FetchRequestParams ctx, int page = 30000)
		{
			var fetchClone = fetch.Clone();
			if (ctx.IsDistinct)
				fetchClone.Distinct = "1";

			var mainEntity = fetchClone.Entity;
			ConvertVersionNumber(mainEntity);

			var meta = mainEntity.Meta;
			string pk = meta.PrimaryKeyName;
			int maxCount = ctx.MaxCount;

			// SQL server does not support NN relations directlly so they are missing in metadata
			// We hope they are retrieved some other way
			if (string.IsNullOrEmpty(pk))
				throw new TdsUnsupportedException("NN entities not supported.");

			var job = GetJob(meta.Name);

			if (job.pageUsed != 0) page = job.pageUsed;
			else if (ctx.PageSize < m_globalDefaultPageSize) page = job.pageUsed = ctx.PageSize;
			else page = job.pageUsed = (page + ctx.PageSize - 1) / ctx.PageSize * ctx.PageSize;

			bool useVersionNumber = false;
			var orders = mainEntity.Orders;
			if (orders == null || orders.Count == 0)
			{
				mainEntity.Orders = new List<Order> { new Order { Attribute = pk, Descending = "0" } };
			}
			else if (orders.Count == 1 && StringEx.Compare(orders[0].Attribute, "versionnumber"))
			{
				useVersionNumber = true;
			}
			else if (orders.Count != 1 || !StringEx.Compare(orders[0].Attribute, pk))
			{
				throw new TdsUnsupportedException("Only OrderBy PK or versionnumber allowed.");
			}

			if (mainEntity.Attributes == null || !mainEntity.Attributes.Any(a => a.Name == pk))
				mainEntity.AddAttribute(pk, true);

			var refs = meta.Properties.Where(p => p.IsReference);
			var picklists = meta.Properties.Where(p => p.Type == CrmType.Picklist);

			int nRecs = 0, nRecs2 = 0;
			Guid? lastGuid = null;
			long? lastVersion = null;

			var config = m_config.Settings;

			if (ctx.RequestMinActiveRowVersion && meta.HasVersionNumber)
			{
				var timer = System.Diagnostics.Stopwatch.StartNew();
				ctx.MinActiveRowVersion = m_service.GetMaxRowVersion(meta.Name);
				job.minActiveVersionMs = (int)timer.ElapsedMilliseconds;
				ctx.RequestMinActiveRowVersion = false;
				if (ctx.MinActiveRowVersion == null) // No active records => TDS metadata cache not initialized
					yield break;
			}

			List<MobileCrm.Data.WebService.ServerEntity> buffer = new List<MobileCrm.Data.WebService.ServerEntity>(page);
			while (nRecs < maxCount)
			{
				var fetch1 = fetchClone.Clone();
				if (lastGuid != null)
				{
					// Modify FetchXml to contain "next page" filter
					Filter filter = new Filter();
					if (useVersionNumber)
					{
						if (lastVersion != null)
							filter.Where("versionnumber", "gt", lastVersion.Value);
					}
					else
						filter.Where(pk, "gt", lastGuid.Value);
					if (!fetch1.Entity.Filter.IsEmpty)
						filter.Add(fetch1.Entity.Filter);
					fetch1.Entity.Filter = filter;
				}

				// Retrieve "next page" records
				var timer = System.Diagnostics.Stopwatch.StartNew();
				var parameters = new List<object>();
				string sql = FetchXmlToSqlServer.TranslateSimpleFetch(fetch1, parameters, page, true, this);
				var msSql = timer.ElapsedMilliseconds; timer = System.Diagnostics.Stopwatch.StartNew();

				WebService.ServerEntity prwEntity = null;
				long msExec = 0;
				using (var conn = new SqlConnection(m_connectString))
				{
					conn.AccessToken = config.IdentityProvider.GetCrmAccessToken(MobileCrm.Data.WebService.WebServiceBase.FixUrl(config.Url, true), config);
					conn.Open();
					var cmd = new SqlCommand(sql, conn);
					cmd.CommandTimeout = m_service.Timeout / 1000;
					int i = 0;
					foreach (var p in parameters)
						cmd.Parameters.AddWithValue("@" + i++, p);

					string[] cols = null;
					int nCols = 0;

					buffer.Clear();
					nRecs2++;
					int nTotalSize = 0;

					SqlDataReader reader;
					try
					{
						reader = cmd.ExecuteReader(System.Data.CommandBehavior.SingleResult);
					}
					catch (Exception ex)
					{
						Log(meta.Name + ": Failed SQL query: " + sql);
						if (ex is SqlException)
						{
							var msg = ex.Message;
							if (msg != null && msg.Contains("Invalid column") && msg.Contains("objectidtypecode"))
							{
								m_relationshipMap.ClearCache(m_config);
								throw new Exception("Please restart sync to refresh server metadata.", ex);
							}
						}
						throw;
					}

					using (var rd = reader)
					{
						if (!rd.HasRows)
							yield break;

						if (cols == null)
						{
							nCols = rd.FieldCount;
							cols = new string[nCols];
							for (int i2 = 0; i2 < nCols; i2++)
								cols[i2] = rd.GetName(i2);
						}

						object[] vals = new object[nCols];
						bool mightContainMimeData = meta.Name == "annotation" || meta.Name == "activitymimeattachment";
						while (nRecs < maxCount && rd.Read())
						{
							rd.GetValues(vals);
							var serverEntity = new WebService.ServerEntity(prwEntity);
							for (int k = 0; k < nCols; k++)
							{
								if (vals[k] != DBNull.Value)
								{
									if (mightContainMimeData && cols[k] == "objecttypecode")
										serverEntity.Add(cols[k], m_typecodes.TypeCodeToEntityName((int)vals[k]));
									else
										serverEntity.Add(cols[k], vals[k]);
								}
							}

							// Compute "target" values for references and labels
							foreach (var p in refs)
							{
								if (serverEntity.TryGetValue(p.Name, out object id) && id != null)
								{
									// Ulozit typ entity do property_Target
									var target = m_relationshipMap.GetLookupTargetOrTypeColumn(p, out var isTarget);
									if (isTarget)
										serverEntity.Add(p.Name + "Target", target);
									else if (target != null && serverEntity.TryGetValue(target, out var tval) && tval is int t)
										serverEntity.Add(p.Name + "Target", m_typecodes.TypeCodeToEntityName(t));

									// Ulozit text property_Label
									var labelProp = GetLabelLookupName(p.Name);
									if (labelProp != null && serverEntity.TryGetValue(labelProp, out object labelVal) && labelVal is string label)
										serverEntity.Add(p.Name + "Label", labelVal);
								}
							}

							// This is a known SQL Server bug, it incorrectly handles pipe within ASCIIbin collation
							foreach (var p in picklists)
							{
								if (serverEntity.TryGetValue(p.Name, out object val))
								{
									if (val is string s)
										serverEntity[p.Name] = s.Replace(',', ';');
								}
							}

							nRecs++;
							buffer.Add(serverEntity);
							prwEntity = serverEntity;

							if (nRecs2 == 1)
							{
								nTotalSize += serverEntity.EstimateSize();
								if ((nRecs % ctx.PageSize) == 0 && (nTotalSize / (nRecs / ctx.PageSize) * ((nRecs / ctx.PageSize) + 1)) > MaxCacheSize)
								{
									job.pageUsed = page = nRecs;
									break;
								}
							}
						}
					}
					msExec = timer.ElapsedMilliseconds;
					job.cntRecords = nRecs;
					job.elapsedMs += msExec;
				}

				int index = 0;
				while (index < buffer.Count)
				{
					var item = buffer[index++];
					if ((index % ctx.PageSize) == 0 || index == buffer.Count)
					{
						if (item.TryGetValue("versionnumber", out object vn))
						{
							if (vn is long v)
							{
								lastVersion = v;
								if (useVersionNumber)
									ctx.LastRowVersion = v.ToString();
							}
						}
					}
					yield return item;
				}

				// Construct lastGuid filter for next page
				if (prwEntity != null && (nRecs % page) == 0)
					lastGuid = (Guid)prwEntity[pk];
				else
					lastGuid = null;

				if (lastGuid == null)
					break;
				prwEntity = null;
			}
		}

		public object ExecuteScalar(string query, params object[] args)
		{
			object val = null;

			var config = m_config.Settings;
			var timer = System.Diagnostics.Stopwatch.StartNew();
			using (var conn = new SqlConnection(m_connectString))
			{
				conn.AccessToken = config.IdentityProvider.GetCrmAccessToken(MobileCrm.Data.WebService.WebServiceBase.FixUrl(config.Url, true), config);
				conn.Open();
				var cmd = new SqlCommand(query, conn);
				cmd.CommandTimeout = 2 * m_service.Timeout / 1000;
				int i = 0;
				foreach (var p in args)
					cmd.Parameters.AddWithValue("@" + i++, p);

				timer.Stop();
				var msSql = timer.ElapsedMilliseconds;
				val = cmd.ExecuteScalar();
			}
			return val;
		}
	}

	public class TdsUnsupportedException : Exception
	{
		public TdsUnsupportedException()
		{
		}

		public TdsUnsupportedException(string message) : base(message)
		{
		}
	}
}
