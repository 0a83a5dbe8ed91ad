using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
#if !DESKTOP
using System.Text.RegularExpressions;
#endif
using MobileCrm.Data.FetchXml;

namespace MobileCrm.Data.Synchronization
{
	public class SyncFilter
	{
		Dictionary<string, Fetch> m_syncFilters;

		public SyncFilter(Configuration config)
		{
			string filename = "SyncFilter.xml";
			if (config.DataConfigExists(filename))
				using (StreamReader reader = config.OpenDataConfig(filename))
				{
					List<Fetch> filters = Fetch.DeserializeCollection(reader);
					if (filters != null)
						m_syncFilters = filters.ToDictionary(f => f.Entity.Name, Configuration.StringComparer);
				}

			if (m_syncFilters == null)
				m_syncFilters = new Dictionary<string, Fetch>(Configuration.StringComparer);

			// initialize one-time settings
			SyncNoLock = config.Settings.SyncNoLock;
			SyncLinked = config.Settings.UseLinkedSyncFilter;
		}

#region Incremental download depends on client configuration
		public bool SyncNoLock { get; private set; }
		public bool SyncLinked { get; set; }
#endregion

		internal static string ReadSyncFilter(Configuration config, string customizationDirectory)
		{
			string filterPath = "SyncFilter.xml";
			string content = null;
			try
			{
				using (StreamReader reader = config.OpenDataConfig(customizationDirectory, filterPath))
				{
					content = reader.ReadToEnd();
				}
			}
			catch
			{
				// File does not exist, etc. Let the empty content be returned
			}
			return content;
		}

		public Fetch GetFilter(string logicalName)
		{
			Fetch fetch;
			if (!m_syncFilters.TryGetValue(logicalName, out fetch))
				fetch = new Fetch(logicalName);
			else
				fetch = new Fetch(logicalName) { Entity = fetch.Entity.Clone() };

			// Add Parent Filter
			string parentName = Metadata.GetEntityParent(logicalName, false);
			if (parentName != null)
			{
				string lookupName = Metadata.GetEntityParentLookupName(logicalName, parentName);
                if (IsSingleParentChild(logicalName, lookupName))
                {
                    CreateChildFilter(fetch, lookupName, parentName);
                }
                else
                {
                    Trace.WriteLine("Skipping SyncFilter for Child with multiple parents:" + logicalName);
                }
			}

			return fetch;
		}

		public bool HasStopFilter(MetaEntity meta)
		{
			Fetch fetch;
			if (m_syncFilters.TryGetValue(meta.Name, out fetch))
			{
				List<Filter> filters = fetch.Entity.Filter.Filters;
				List<LinkEntity> links = fetch.Entity.Links;
                if ((links == null || links.Count == 0) &&
					(filters == null || filters.Count == 0))
                {
                    List<Condition> conditions = fetch.Entity.Filter.Conditions;
                    if (conditions != null &&
	                    conditions.Count == 1 &&
                        conditions[0].Attribute == meta.PrimaryKeyName &&
	                    conditions[0].Operator == "null")
                    {
                        return true;
                    }
                }
			}

			return false;
		}

        public static bool IsSingleParentChild(string childEntity, string parentLookupName)
        {
            if (parentLookupName == null)
                return false;
            MetaProperty parentProperty = Metadata.Entities[childEntity][parentLookupName];
            return parentProperty != null && parentProperty.Targets != null && parentProperty.Targets.Length == 1;
        }

        public void CreateChildFilter(Fetch fetch, string linkPropertyName, string parentName, string alias = null)
		{
			MetaEntity parentMeta = Metadata.Entities[parentName];

			// Logical Name
			Entity parent = GetFilter(parentMeta.Name).Entity.Clone();

			// Condition for parent query direction (lookup)
			LinkEntity link = fetch.Entity.AddLink(parent.Name, parentMeta.PrimaryKeyName, linkPropertyName, "inner");
			CombineFetch(fetch, link, parent, alias);
		}

		public static void CombineFetch(Fetch fetch, LinkEntity link, Entity subFetch, string alias)
		{
			Entity entity = fetch.Entity;

			// Conditions (that are targeting the parent) are moved to the toplevel query as 'prefixed' aliased conditions
			Filter subFetchFilter = subFetch.Filter;
			if (HasLinkedCondition(subFetchFilter))
			{
				if (string.IsNullOrEmpty(alias))
					alias = "p_" + subFetch.Name + entity.Links.Count;
				SetConditionsAlias(subFetchFilter, alias);

				if (!entity.Filter.IsEmpty)
					subFetchFilter = new Filter() { Filters = new List<Filter>() { entity.Filter, subFetchFilter } };
				entity.Filter = subFetchFilter;

				subFetchFilter = null;
			}
			link.Filter = subFetchFilter;

			link.Links = subFetch.Links;

			link.Alias = alias;
			if (!string.IsNullOrEmpty(alias))
				SetLinksAliasPrefix(link, alias);
		}

		/// <summary>
		/// Adds the alias as the first prefix to all aliased and non-aliased condition table names.
		/// </summary>
		/// <param name="filter"></param>
		/// <param name="alias"></param>
		private static void SetConditionsAlias(Filter filter, string alias)
		{
			if (filter.Conditions != null)
			{
				foreach (Condition c in filter.Conditions)
					c.EntityName = alias + c.EntityName;
			}

			if (filter.Filters != null)
			{
				foreach (Filter f in filter.Filters)
					SetConditionsAlias(f, alias);
			}
		}

		private static void SetLinksAliasPrefix(LinkEntity link, string alias)
		{
			if (link.Links != null)
			{
				foreach (LinkEntity l in link.Links)
				{
					if (!string.IsNullOrEmpty(l.Alias))
                    {
						l.Alias = alias + l.Alias;
					}
					SetLinksAliasPrefix(l, alias);
				}
			}
		}

		private static bool HasLinkedCondition(Filter filter)
		{
			if (filter.Conditions != null)
			{
				foreach (Condition c in filter.Conditions)
				{
					if (!string.IsNullOrEmpty(c.EntityName))
						return true;
				}
			}

			if (filter.Filters != null)
			{
				foreach (Filter f in filter.Filters)
				{
					if(HasLinkedCondition(f))
						return true;
				}
			}

			return false;
		}

		#region Link Parent sync filters
        public bool LinkedFilterAllowed(MetaEntity meta)
		{
            return (meta.Attributes & MetaAttributes.SyncAll) == 0 &&
                (meta.Attributes & MetaAttributes.CreatableOnParent) == 0 &&
                (SyncLinked || (meta.Attributes & MetaAttributes.UseLinkedSyncFilter) != 0);
        }


		public string AnalyzeLinkedFilterSetup()
		{
			string message = string.Empty;
			foreach (MetaEntity meta in Metadata.Entities.Values)
			{
                if ((meta.Attributes & (MetaAttributes.SyncAll | MetaAttributes.CreatableOnParent)) != 0)
                    continue;

				if (!SyncLinked &&
					(meta.Attributes & MetaAttributes.UseLinkedSyncFilter) == 0 &&
					NeedsLinkedFilter(meta.Name, false))
				{
					message += " " + meta.Name;
				}
			}

			if (message.Length == 0)
				return null;
			return "Warn: Not using Incremental Linked SyncFilter:" + message;
		}

		public bool NeedsLinkedFilter(string logicalName, bool includeParentLinks = true)
		{
			Fetch fetch;
			if (m_syncFilters.TryGetValue(logicalName, out fetch) && fetch.Entity.Links != null && fetch.Entity.Links.Count > 0)
			{
				return true;
			}

            if (includeParentLinks)
            {
                string parentName = Metadata.GetEntityParent(logicalName, false);
                if (parentName != null)
                {
                    string lookupName = Metadata.GetEntityParentLookupName(logicalName, parentName);
                    if (IsSingleParentChild(logicalName, lookupName))
                    {
                        return true;
                    }
                }
            }
			
			return false;
		}

		/// <summary>
		/// Loop over the sync filter links and add outer links with the change condition to the fetch.
		/// </summary>
		/// <param name="fetch">Fetch</param>
		/// <param name="unchangedEntities">Linked entities that are skipped</param>
		/// <returns></returns>
		public bool CreateLinkedFilter(Fetch fetch, List<string> unchangedEntities = null)
		{
            int alias = 0;
            Fetch sfetch = GetFilter(fetch.Entity.Name);
	        Filter filter = fetch.Entity.Filter;
            if (filter.Conditions == null && filter.Filters != null && filter.Filters.Count == 1)
            	filter = filter.Filters[0];
	        if (AddLinks(filter, fetch.Entity, sfetch.Entity, unchangedEntities, ref alias))
            {
                filter.Operator = "or";
                return true;
            }
            return false;
        }

        private static bool AddLinks(Filter filter, Entity target, Entity source, List<string> unchangedEntities, ref int j)
        {
			const string filterLinkAliasInfix = "_filter_";

            if (source.Links == null)
                return false;

            bool added = false;
            Condition cx = filter.Conditions[0];
            bool rowVersion = cx.Attribute == "versionnumber";
            foreach (LinkEntity link in source.Links)
            {
                string linkedEntityName = link.Name;
                if (
                    (rowVersion && SyncFilter.HasRowVersionField(linkedEntityName))
                    ||
                    (!rowVersion && HasModifiedDateField(linkedEntityName))
                    )
                {
                    if (unchangedEntities == null || !unchangedEntities.Contains(linkedEntityName))
                    {
                        var existingLink = target.FindLink(linkedEntityName, link.From, link.To, "outer");
                        if (existingLink == null)
                            existingLink = target.AddLink(linkedEntityName, link.From, link.To, "outer", false);

                        if (existingLink.Alias == null)
                            existingLink.Alias = linkedEntityName + filterLinkAliasInfix + (j++);

                        Condition c = cx.Clone();
                        c.EntityName = existingLink.Alias;
                        if (!filter.HasEquivalentCondition(c))
                        {
                            filter.AddCondition(c);
                            added = true;
                        }

                        AddLinks(filter, existingLink, link, unchangedEntities, ref j);
                    }
                }
            }

            return added;
        }

        public static bool HasRowVersionField(string entityName)
        {
            return !EntitiesWithoutRowVersion.Contains(entityName);
        }

        private static bool HasModifiedDateField(string entityName)
        {
            MetaEntity fetchLink = Metadata.TryGetEntity(entityName);
            return fetchLink != null && fetchLink["modifiedon"] != null;
        }

		/// <summary>
		/// Adds the parts of the sync filter that can be applied to the incremental download filter.
		/// </summary>
		/// <param name="fetch">Incremental Fetch Query</param>
		public void CreateIncrementalFetch(Fetch fetch)
		{
			Fetch syncFilter = GetFilter(fetch.Entity.Name); // Returns empty filter if no filter in xml
			AddIncrementalFilter(syncFilter.Entity.Meta, syncFilter.Entity.Filter, fetch.Entity.Filter);
		}

		/// <summary> Adds a filter where only fields that can be sent to the client are added
		/// </summary>
		private static bool CanApplyFilter(MetaEntity meta, Filter filter, Filter dst)
		{
			bool and = filter.Operator != "or";
			dst.Operator = filter.Operator;

			if (filter.Conditions != null)
			{
				foreach (Condition cond in filter.Conditions)
				{
					string attributeName = cond.Attribute;
					if (string.IsNullOrEmpty(cond.EntityName) &&
						(attributeName == "ownerid" || attributeName == "modifiedon" || attributeName == "createdby" || attributeName == "createdon"))
					{
						if (dst.Conditions == null)
							dst.Conditions = new List<Condition>();
						dst.Conditions.Add(cond);
					}
					else if (!and)
						return false;
				}
			}
			if (filter.Filters != null)
			{
				foreach (Filter subFilter in filter.Filters)
				{
					if (!AddIncrementalFilter(meta, subFilter, dst) && !and)
						return false;
				}
			}
			return true;
		}

		private static bool AddIncrementalFilter(MetaEntity meta, Filter sub, Filter dst)
		{
			Filter subIn = new Filter();
			if (SyncFilter.CanApplyFilter(meta, sub, subIn))
			{
				if (dst.Filters == null)
					dst.Filters = new List<Filter>();
				dst.Filters.Add(subIn);
				return true;
			}
			return false;
		}
		#endregion

		/// <summary>
		/// Whether there are filter conditions have either filter condition or subfilter
		/// </summary>
		/// <returns>true when entity has filter conditions</returns>
		public bool Exists(string logicalName)
		{
			Fetch fetch;
			if (!m_syncFilters.TryGetValue(logicalName, out fetch))
				return false;

			Entity entity = fetch.Entity;
			if (entity.HasEmptyFilter)
			{
				if (entity.Links == null || entity.Links.Count == 0)
					return false;
			}
			return true;
		}

		public bool HasNontrivialFilter(string entityName)
		{
			if (Exists(entityName))
				return true;

			string parentEntityName = Metadata.GetEntityParent(entityName, false);
			if (parentEntityName != null)
			{
				string lookupName = Metadata.GetEntityParentLookupName(entityName, parentEntityName);
                if (IsSingleParentChild(entityName, lookupName) && Exists(parentEntityName))
					return true;
			}
			return false;
		}

		#region Skip Rows For Entities Without RowVersion
		private static HashSet<string> EntitiesWithoutRowVersion = new HashSet<string>(new string[] {
			"annualfiscalcalendar",
			"asyncoperation",
			"audit",
			"bulkdeleteoperation",
			"bulkdeletefailure",
			"columnmapping",
			"dataperformance",
			"duplicaterecord",
			"duplicaterule",
			"duplicaterulecondition",
			"entitydataprovider",
			"fixedmonthlyfiscalcalendar",
			"import",
			"importdata",
			"importentitymapping",
			"importjob",
			"importlog",
			"importmap",
			"invaliddependency",
			"lookupmapping",
			"monthlyfiscalcalendar",
			"msdyn_odatav4ds",
			"navigationsetting",
			"ownermapping",
			"picklistmapping",
			"plugintracelog",
			"plugintypestatistic",
			"post",
			"postcomment",
			"postlike",
			"postregarding",
			"principal",
			"processsession",
			"quarterlyfiscalcalendar",
			"roletemplate",
			"roletemplateprivileges",
			"runtimedependency",
			"sdkmessageprocessingstepsecureconfig",
			"semiannualfiscalcalendar",
			"serviceendpoint",
			"sharepointdocument",
			"subscriptionstatisticsoffline",
			"subscriptionstatisticsoutlook",
			"teamtemplate",
			"timestampdatemapping",
			"tracelog",
			"transformationmapping",
			"transformationparametermapping",
			"workflowlog",
			"resourcegroupexpansion"
		});
		#endregion
	}

	#region Incremental Download SyncFilter.xml utils
	internal static class SyncFilterUtils
	{
		/// <summary>
		/// Parses the contents of the syncfilter into Entity names as keys
		/// and the xml fetch as values
		/// </summary>
		/// <param name="filter"></param>
		/// <returns></returns>
		private static Dictionary<string, string> ParseSyncFilter(string filter)
		{
			var output = new Dictionary<string, string>();
			if (filter == null)
				return output;
			const string commentRegex = @"(<!--.*?--\>)";
			filter = System.Text.RegularExpressions.Regex.Replace(filter, commentRegex, string.Empty, System.Text.RegularExpressions.RegexOptions.Singleline);
			filter = filter.Replace(@" />", @"/>");

			const string SyncFilter = @"<fetchcollection";
			int startLocation = filter.IndexOf(SyncFilter, 0);
			if (startLocation < 0)
				return output;
			startLocation += SyncFilter.Length;

			const string Fetch = @"<fetch";
			const string FetchEnd = @"</fetch";
			const string Entity = @"<entity";
			const string Name = @"name";
			const string ParseError = "Can't parse SyncFilter";

			while (startLocation < filter.Length)
			{
				// Find the next fetch
				startLocation = filter.IndexOf(Fetch, startLocation);
				if (startLocation < 0)
					break;

				// Fetch start token
				startLocation = filter.IndexOf('>', startLocation + Fetch.Length);
				if (startLocation < 0)
					throw new Exception(ParseError);
				startLocation++;

				// Skip whitespace
				while (startLocation < filter.Length && Char.IsWhiteSpace(filter[startLocation]))
					startLocation++;

				// Find the end of the fetch
				int endLocation = filter.IndexOf(FetchEnd, startLocation);
				if (endLocation < 0)
					throw new Exception(ParseError);

				// Fetch end token
				int fetchEndLocation = endLocation; 
				while (fetchEndLocation > startLocation && Char.IsWhiteSpace(filter[fetchEndLocation - 1]))
					fetchEndLocation--;

				// Get The query
				var fetchSubstring = filter.Substring(startLocation, fetchEndLocation - startLocation);
				startLocation = endLocation + FetchEnd.Length;
				
				// Find the entity being specified
				int entityStart = fetchSubstring.IndexOf(Entity, 0);
				if (entityStart < 0)
					throw new Exception(ParseError);
				int nameStart = fetchSubstring.IndexOf(Name, entityStart + Entity.Length);
				if (nameStart < 0)
					throw new Exception(ParseError);

				// Find the name being specified
				string nameString = null;
				nameStart = nameStart + Name.Length;
				while (nameStart < fetchSubstring.Length)
				{
					char c = fetchSubstring[nameStart];
					if (c == '\'' || c == '"')
					{
						nameStart++;
						for (int i = nameStart; i < fetchSubstring.Length; i++)
						{
							if (fetchSubstring[i] == c)
							{
								nameString = fetchSubstring.Substring(nameStart, i - nameStart);
								break;
							}
						}
						break;
					}
					nameStart++;
				}
				if (nameString == null)
					throw new Exception(ParseError);

				// Add the result for this query
				output[nameString] = fetchSubstring;
			}

			return output;
		}

		/// <summary>
		/// Tables that need a full sync - either because the filter is for a table that has no download
		/// or becasue the filter becomes more inclusive.
		/// </summary>
		internal static List<string> GetTablesWithWeakerSyncFilter(string oldFilter, string newFilter)
		{
			var output = new List<string>();

			var oldParsedFilter = ParseSyncFilter(oldFilter);
			var newParsedFilter = ParseSyncFilter(newFilter);

			foreach (var oldEntry in oldParsedFilter.Keys)
			{
				var oldFetch = oldParsedFilter[oldEntry];
				if (oldFetch != null)
				{
					string newFetch;
					if (!(newParsedFilter.TryGetValue(oldEntry, out newFetch)) || oldFetch != newFetch)
					{
						output.Add(oldEntry);
					}
				}
			}
			return output;
		}
	}
	#endregion

	#region Download Exception
	// Message to distinguish download exceptions
	internal class SyncDownloadException : Exception
	{
		public SyncDownloadException(string message, Exception innerException) : base(message, innerException) { }
		public string FetchInfo { get; set; }
	}
	#endregion
}
