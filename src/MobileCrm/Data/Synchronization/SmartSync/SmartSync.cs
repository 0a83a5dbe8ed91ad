/*
 * Reads the SmartSync XML setup from custom configuration storage, prunes it against entity
 * metadata, and turns each SmartSync entry into a job listing the entities it downloads.
 * SmartSyncSetup is read and written with XmlSerializer. Normalize then removes unknown entities,
 * drops SmartSyncs with nothing to sync and drops triggers that launch unknown SmartSyncs.
 * ClientDataModel loads and normalizes that setup once and widens each entry through lookup, N:N,
 * parent and regarding relations, keeping global, per-entry and automatic exclusions out of that
 * widening. Automatic exclusions are entities judged stable by scanning the local database for
 * recent modification dates, and GetSmartSyncReport re-reads the file to render the same results
 * as text.
 */
using MobileCrm.Data.FetchXml;
using Renvaren.Common;
using Renvaren.Data;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace MobileCrm.Data.Synchronization.SmartSync
{
	public class SmartSyncJob
	{
		public string Name;
		public SyncAction SyncAction;
		public SyncMethod SyncMethod;
		public SyncFlags SyncFlags;
		public List<MetaEntity> EntityList;
		public List<MetaEntity> EntityListMany;

		/// <summary>
		/// Produces a one-line XML-like tag with the name, action and flags; the method and the
		/// entity lists are not written.
		/// </summary>
		public string SyncLogText()
		{
			StringBuilder sb = new StringBuilder();
			sb.Append("<SmartSync name='").Append(Name)
				.Append("' SyncAction='").Append(SyncAction)
				.Append("' SyncFlags='").Append(SyncFlags)
				.Append("'");
			sb.Append("/>");
			return sb.ToString();
		}
	}

	public class SmartSync
	{
		/// <summary>
		/// XmlSerializer builds instances through this constructor, so a file without a
		/// GlobalExclusions attribute leaves it true, while AutoExclusions stays false.
		/// </summary>
		public SmartSync()
		{
			GlobalExclusions = true;
		}

		[XmlAttribute]
		public SyncAction SyncAction { get; set; }

		[XmlAttribute]
		public SyncMethod SyncMethod { get; set; }

		/// <summary>
		/// Having no Xml attribute, this property is read and written by the serializer as a child
		/// element, not as an attribute.
		/// </summary>
		public SyncFlags SyncFlags { get; set; }

		/// <summary>
		/// default is false
		/// </summary>
		[XmlAttribute]
		public bool AutoExclusions { get; set; }

		/// <summary>
		/// default is true
		/// </summary>
		[XmlAttribute]
		public bool GlobalExclusions { get; set; }

		/// <summary>
		/// entities directly included
		/// </summary>
		[XmlArray("Entities")]
		[XmlArrayItem("Entity")]
		public List<Entity> Entities { get; set; }

		/// <summary>
		/// if true, synchronize all entities
		/// </summary>
		[XmlElement("all-entities")]
		public bool AllEntities { get; set; }

		/// <summary>
		/// Follows the XmlSerializer XxxSpecified convention: the serializer sets it when the
		/// all-entities element is read, and writes AllEntities only while it is true.
		/// </summary>
		[XmlIgnore]
		public bool AllEntitiesSpecified { get; set; }

		/// <summary>
		/// entities excluded regardless AutoExclusions or GlobalExclusions settings. Entities are related to existing entities.
		/// </summary>
		[XmlArray("Exclusions")]
		[XmlArrayItem("Entity")]
		public List<string> ExcludedEntities { get; set; }

		[XmlAttribute]
		public string Name { get; set; }

		public string Description { get; set; }


		/// <summary>
		/// One directly listed entity; WithRelated and Deep control how GetSmartSyncEntities widens
		/// it through ClientDataModel.GetRelated.
		/// </summary>
		public class Entity
		{
			[XmlAttribute("Name")]
			public string Name;

			/// <summary>
			/// whether we should include entities that are referenced from these entities
			/// </summary>
			[XmlAttribute("WithRelated")]
			public bool WithRelated;

			/// <summary>
			/// follow reverse references for entities with WithRelated flag
			/// that is, do not stop at first level
			/// </summary>
			[XmlAttribute("Deep")]
			public bool Deep;

			/// <summary>
			/// Compares all three fields by value; it overloads rather than overrides
			/// object.Equals, so collections using default equality still compare references.
			/// </summary>
			public bool Equals(Entity other)
			{
				return other != null && other.Name == Name && other.WithRelated == WithRelated && other.Deep == Deep;
			}
		}
	}

	public class SmartSyncTrigger
	{
		public enum TriggerAction
		{
			OnChange,
			OnAppStart,
			PeriodicSync
		}

		public SmartSyncTrigger() {}

		/// <summary>
		/// changedEntities is assigned only when given, so the list otherwise stays null, which
		/// AsText and Normalize handle like an empty list.
		/// </summary>
		public SmartSyncTrigger(string smartSyncName, TriggerAction action, int delay, List<string> changedEntities = null)
		{
			_smartsyncName = smartSyncName;
			Action = action;
			Delay = delay;
			if (changedEntities != null)
				ChangedEntities = changedEntities;
		}

		[XmlAttribute]
		public TriggerAction Action { get; set; }

		[XmlArray("IfChanged")]
		[XmlArrayItem("Entity")]
		public List<string> ChangedEntities { get; set; }

		/// <summary>
		/// delay in milliseconds
		/// </summary>
		[XmlAttribute]
		public int Delay { get; set; }

		/// <summary>
		/// Name of the SmartSync to run; Normalize drops the trigger when no SmartSync carries
		/// exactly this name.
		/// </summary>
		[XmlAttribute]
		public string Launch
		{
			get { return _smartsyncName; }
			set { _smartsyncName = value; }
		}

		string _smartsyncName;

		/// <summary>
		/// Renders the trigger for reports and Normalize messages; the IfChanged block is written
		/// only when the list has entries, otherwise the tag is closed on the same line.
		/// </summary>
		public string AsText()
		{
			var s = new StringBuilder();
			s.Append("<Trigger Action='").Append(Action)
			 .Append("' Delay='").Append(Delay.ToString(CultureInfo.InvariantCulture))
			 .Append("' Launch='").Append(Launch);
			if (ChangedEntities != null && ChangedEntities.Count > 0)
			{
				s.AppendLine("'>");
				s.AppendLine("    <IfChanged>");
				foreach (var name in ChangedEntities)
					s.Append("        <Entity>").Append(name).AppendLine("</Entity>");
				s.AppendLine("    </IfChanged>");
				s.Append("</Trigger>");
			}
			else
			{
				s.Append(" />");
			}
			return s.ToString();
		}
	}

	public class SmartSyncSetup
	{
		/// <summary>
		/// No wrapping array element is used, so each SmartSync, and likewise each Trigger, appears
		/// directly under the root element.
		/// </summary>
		[XmlElement("SmartSync", typeof(SmartSync))]
		public List<SmartSync> SmartSyncs { get; set; }

		/// <summary>
		/// entities to exclude regardless the settings of the SmartSyncs
		/// </summary>
		[XmlArray("GlobalExclusions")]
		[XmlArrayItem("Entity")]
		public List<string> ExcludedEntities { get; set; }

		[XmlElement("Trigger", typeof(SmartSyncTrigger))]
		public List<SmartSyncTrigger> Triggers { get; set; }

		public string Serialize(bool indent = true)
		{
			// A namespace set holding only the empty name stops the serializer from adding its
			// default xsi and xsd declarations, and the XML declaration is omitted as well.
			XmlSerializerNamespaces ns = new XmlSerializerNamespaces(new[] { XmlQualifiedName.Empty });
			XmlSerializer serializer = new XmlSerializer(typeof(SmartSyncSetup));
			XmlWriterSettings settings = new XmlWriterSettings();
			settings.Indent = indent;
			settings.OmitXmlDeclaration = true;
			using (StringWriter sw = new StringWriter())
			using (XmlWriter w = XmlWriter.Create(sw, settings))
			{
				serializer.Serialize(w, this, ns);
				return sw.ToString();
			}
		}

		public static SmartSyncSetup Deserialize(string xmlText)
		{
			// XmlSerializer cannot read an empty element as a bool, so the two self-closing
			// spellings of all-entities are rewritten to an explicit true before parsing; other
			// spellings, such as ones carrying attributes, are left as they are.
			if (xmlText.Contains("<all-entities"))
			{
				xmlText = xmlText.Replace("<all-entities/>", "<all-entities>true</all-entities>");
				xmlText = xmlText.Replace("<all-entities />", "<all-entities>true</all-entities>");
			}
			XmlSerializer serializer = new XmlSerializer(typeof(SmartSyncSetup));
			using (StringReader sr = new StringReader(xmlText))
			using (XmlReader reader = XmlReader.Create(sr))
				return (SmartSyncSetup)serializer.Deserialize(reader);
		}

		/// <summary>
		/// Returns null when no SmartSync.xml exists under the custom data path; read or parse
		/// failures are rethrown with the file name and the original exception as inner exception.
		/// </summary>
		public static SmartSyncSetup GetSmartSyncSetup(Configuration config)
		{
			string name = "SmartSync.xml";
			string path = config.GetStoragePath(config.GetCustomDataConfigPath(name));
			if (!config.FileExists(path))
				return null;
			try
			{
				return Deserialize(File.ReadAllText(path));
			}
			catch (Exception x)
			{
				throw new Exception("Can't read config file " + name, x);
			}
		}

		/// <summary>
		/// Walks backwards so RemoveAt does not shift entries not yet visited; a null list is left
		/// alone, and names are matched with the metadata dictionary's own comparer.
		/// </summary>
		private static void RemoveUnknownEntities(List<string> entities, Dictionary<string, MetaEntity> metadata)
		{
			if (entities != null)
			{
				for (var i = entities.Count - 1; i >= 0; i--)
				{
					if (!metadata.ContainsKey(entities[i]))
						entities.RemoveAt(i);
				}
			}
		}

		/// <summary>
		/// Prunes the setup in place against metadata and returns false when no SmartSync survives;
		/// the optional builder collects a reason for each dropped SmartSync or trigger. Order
		/// matters: SmartSyncs are pruned before triggers, so a trigger whose SmartSync was just
		/// dropped is removed too.
		/// </summary>
		public bool Normalize(Dictionary<string, MetaEntity> metadata, StringBuilder sb = null)
		{
			if (SmartSyncs == null || SmartSyncs.Count == 0)
			{
				sb?.Append("No smartsyncs defined");
				return false;
			}

			RemoveUnknownEntities(ExcludedEntities, metadata);

			for (var i = SmartSyncs.Count - 1; i >= 0; i--)
			{
				var ss = SmartSyncs[i];

				if (ss.Entities != null)
				{
					for (var j = ss.Entities.Count - 1; j >= 0; j--)
					{
						var entity = ss.Entities[j];
						if (!metadata.ContainsKey(entity.Name))
							ss.Entities.RemoveAt(j);
					}
				}

				// UpSync entries and all-entities entries are kept even with an empty list; any
				// other entry whose list is empty after pruning is dropped. Example: Entities
				// {account, foo} with foo unknown keeps account only, while an entry listing just
				// foo is removed.
				if (ss.SyncAction != SyncAction.UpSync && !ss.AllEntities)
				{
					if (ss.Entities == null || ss.Entities.Count == 0)
					{
						if (sb != null)
							sb.AppendLine().Append("Smartsync ").Append(ss.Name).AppendLine(" dropped because it does not sync any known entity.");
						SmartSyncs.RemoveAt(i);
					}
				}

				// Also runs for an entry removed just above; it then only edits that detached
				// object.
				RemoveUnknownEntities(ss.ExcludedEntities, metadata);
			}

			if (Triggers != null)
			{
				for (var i = Triggers.Count - 1; i >= 0; i--)
				{
					var trigger = Triggers[i];
					// Matching is exact, case-sensitive string equality on the SmartSync name.
					if (!SmartSyncs.Any(x => x.Name == trigger.Launch))
					{
						if (sb != null)
							sb.AppendLine().AppendLine("Trigger dropped because it launches unknown SmartSync:").AppendLine(trigger.AsText());
						Triggers.RemoveAt(i);
					}
				}

				for (var i = Triggers.Count - 1; i >= 0; i--)
				{
					var trigger = Triggers[i];
					// Only OnChange triggers use the IfChanged list; an empty list is normalized
					// to null, whereas a list in which every name is unknown drops the trigger.
					if (trigger.Action == SmartSyncTrigger.TriggerAction.OnChange)
					{
						if (trigger.ChangedEntities == null || trigger.ChangedEntities.Count == 0)
						{
							trigger.ChangedEntities = null;
						}
						else
						{
							RemoveUnknownEntities(trigger.ChangedEntities, metadata);
							if (trigger.ChangedEntities.Count == 0)
							{
								if (sb != null)
									sb.AppendLine().AppendLine("Trigger dropped because IfChanged list does not contain any known entity.").AppendLine(trigger.AsText());
								Triggers.RemoveAt(i);
							}
						}
					}
				}
			}

			// Example: two SmartSyncs that both list only unknown entities leave zero entries
			// here, and the method reports failure.
			if (SmartSyncs.Count == 0)
			{
				sb?.Append("No effective smartsyncs defined");
				return false;
			}

			return true;
		}

	}



	/// <summary>
	/// Answers SmartSync questions against one metadata snapshot and, optionally, the local
	/// database; derived lists are computed on first use and cached, so they do not follow later
	/// metadata or database changes.
	/// </summary>
	public class ClientDataModel
	{
		/// <summary>
		/// entities that use system lookup for ownership synch
		/// </summary>
		private static string[] SystemLookups = {"owningbusinessunit", "owningteam", "owninguser", "createdby",
		"createdonbehalfby", "modifiedby", "modifiedonbehalfby", "ownerid"};

		/// <summary>
		/// entities that use system lookup for ownership sync nad are replicated
		/// </summary>
		private static string[] SystemProperties = {"owningbusinessunit", "owningteam", "owninguser", "createdby",
		"createdonbehalfby", "modifiedby", "modifiedonbehalfby", "ownerid", "overriddencreatedon",
		"createdon", "modifiedon", "versionnumber", "statuscode", "statecode", "importsequencenumber",
		"timezoneruleversionnumber", "utcconversiontimezonecode"};

		/// <summary>
		/// standard and custom enumeration entities that allows referencing only a few number of other entities
		/// this list can never be complete, because we don't know of any custom or anciliary connector entity
		/// </summary>
		private static string[] KnownEnumEntities = {"bookingstatus", "uom", "uomschedule", "transactioncurrency",
		"subject", "territory", "category", "role", "connectionrole", "position", "calendar", "systemuser", "team", "businessunit",
		"organization", "discounttype", "pricelevel", "productpricelevel", "duplicaterule", "duplicaterulecondition", "sharepointsite", "service", "attributemap", "entitymap",
		// MS Dynamics Field Service
		"msdyn_incidenttype", "msdyn_organizationalunit", "msdyn_paymentterm", "msdyn_priority", "msdyn_service", "msdyn_servicetasktype",
		"msdyn_serviceterritory", "msdyn_taxcode", "msdyn_warehouse", "msdyn_workordersubstatus", "msdyn_workordertype"
		};

		/// <summary>
		/// Without a database, StableEntities throws, and so does GetSmartSyncEntities for any
		/// entry using AutoExclusions; the customization path defaults to the configured storage
		/// folder and is also where SyncFilter.xml is looked up.
		/// </summary>
		public ClientDataModel(Configuration config, IDatabase db = null, string customizationPath = null)
		{
			m_db = db;
			m_config = config;
			m_customizationPath = customizationPath ?? Path.Combine(m_config.StorageDirectory, m_config.CustomizationDirectory);
			// for the case that the user supplied a different path, we have to update our internal metadata
			// otherwise the recent actual metadata is used.
			m_metadata = customizationPath != null ? Metadata.ReadMetadata(customizationPath) : Metadata.Entities;
		}

		/// <summary>
		/// Returns intersect entities (N:N relations)
		/// </summary>
		List<string> IntersectEntities
		{
			// Cached names of entities flagged IsIntersect, read by both GetRelated and
			// GetEnumEntities.
			get
			{
				if (m_intersectEntities == null)
				{
					m_intersectEntities = new List<string>();
					foreach (MetaEntity meta in m_metadata.Values)
					{
						if ((meta.Attributes & EntityAttributes.IsIntersect) != 0)
							m_intersectEntities.Add(meta.Name);
					}
				}
				return m_intersectEntities;
			}
		}

		private List<string> ExcludedFromSync
		{
			get
			{
				// An entity is listed when it is shared, not readable, upload-only or in the sync
				// engine's excluded names; GetStableEntities skips these and GetEnumEntities never
				// admits them.
				if (m_excludedFromSync == null)
				{
					m_excludedFromSync = new List<string>();
					foreach (MetaEntity meta in m_metadata.Values)
					{
						// we do not want to participate on BusinessUnit (SharedEntity). Entities that are not accessible must not participate in any anchor
						// DownloadSync cannot contain UploadOnly entities even when listed in metadata.xml
						if ((meta.Attributes & EntityAttributes.SharedEntity) != 0 || !meta.CanRead() || meta.UploadOnly || SyncEngine.ExcludedEntityNames.Contains(meta.Name))
							m_excludedFromSync.Add(meta.Name);
					}
				}
				return m_excludedFromSync;
			}
		}

		public HashSet<string> EntitiesWithoutSyncFilter
		{
			get
			{
				// Holds entities that have no subset filter in SyncFilter.xml. When the file is
				// missing or yields null, the set stays empty, so GetStableEntities then accepts
				// only the known enumeration entities. The set is assigned before the try, so
				// after a read failure, including two filters for one entity name under
				// Configuration.StringComparer, later calls return it empty without retrying.
				if (m_entitiesWithoutSyncFilter == null)
				{
					m_entitiesWithoutSyncFilter = new HashSet<string>();
					try
					{
						string syncFilterPath = Path.Combine(m_customizationPath, "MobileCrm", "Configuration", "SyncFilter.xml");
						if (m_config.FileExists(syncFilterPath))
						{
							using (var reader = m_config.OpenStorageReader(syncFilterPath))
							{
								var filters = Fetch.DeserializeCollection(reader);
								if (filters != null)
								{
									var entityFetch = filters.ToDictionary(f => f.Entity.Name, Configuration.StringComparer);
									foreach (var entity in m_metadata.Values)
									{
										if (!entityFetch.TryGetValue(entity.Name, out var fetch) || !fetch.Entity.IsSubset)
											m_entitiesWithoutSyncFilter.Add(entity.Name);
									}
								}
							}
						}
					}
					catch (Exception x)
					{
						throw new Exception("Can't read SyncFilter.xml", x);
					}
				}

				return m_entitiesWithoutSyncFilter;
			}
		}

		public List<string> StableEntities
		{
			get
			{
				if (m_stableEntities == null)
				{
					if (m_db == null)
						throw new Exception("Cannot analyze StableEntities; ClientDataModel constructor with null database was used.");

					// Uses a 182-day window; the result is cached once computed.
					m_stableEntities = GetStableEntities(182);
				}
				return m_stableEntities;
			}
		}

		/// <summary>
		/// get entities that won't change in some reasonable future
		/// </summary>
		/// <param name="daysNotModified">Entities that were not modified for this much days will be considered stable</param>
		/// <param name="excluded">Entities in this enumerable will be forcefully excluded even when the conditions are met</param>
		/// <param name="maxTableRows">Entities that exceed this limit cannot be automatically considered as stable</param>
		public List<string> GetStableEntities(int daysNotModified = 182, ICollection<string> excluded = null, int maxTableRows = 1000)
		{
			// Checks every metadata entity with the cheapest tests first: known enumerations are
			// accepted at once, while others need a modified-on column, must not be excluded or
			// incomplete, must have a recorded last sync and must lack a subset sync filter. The
			// reference count, the table size and finally a scan of modified-on values then
			// decide.
			Anchor anchor = new Anchor(m_db);
			List<string> incomplete = Anchor.GetIncompleteEntities(m_db);
			HashSet<string> enumEntities = GetEnumEntities();
			List<string> stable = new List<string>();
			foreach (var entity in m_metadata.Values)
			{
				if (KnownEnumEntities.Contains(entity.Name))
				{
					stable.Add(entity.Name);
					continue;
				}

				if (!entity.HasModifiedOnProperty)
					continue;

				if (ExcludedFromSync.Contains(entity.Name))
					continue;

				if (excluded != null && excluded.Contains(entity.Name))
					continue;

				if (incomplete != null && incomplete.Contains(entity.Name))
					continue;

				string driverColumn;
				DateTime? lastSync;
				anchor.GetTableLastSync(entity.Name, out driverColumn, out lastSync);
				if (!lastSync.HasValue)
					continue;

				if (!EntitiesWithoutSyncFilter.Contains(entity.Name))
					continue;

				// Counts lookups other than system ones, skipping those whose first target is
				// enum-like; five or more mark the entity unstable. Example: three lookups to
				// account and two to contact reach 5 and skip the entity, while ten lookups to uom
				// count as zero.
				int refCount = 0;
				foreach (var x in entity.Properties)
				{
					if (x.IsReference && !SystemLookups.Contains(x.Name))
					{
						if ((x.Targets?.Length ?? 0) != 0 && enumEntities.Contains(x.Targets[0]))
							continue;
						if (++refCount >= 5)
							break;
					}
				}

				if (refCount >= 5)
					continue;

				// some entity metadata (based on connection entity) contain really many references
				// such entity needs to be considered as unstable even if condiitions are met
				// this check is done at last step, because it performs a scan of whole entity table
				if (maxTableRows > 0 && !KnownEnumEntities.Contains(entity.Name) && SyncEngine.TableHasAtLeastXRows(m_db, entity.Name, maxTableRows))
					continue;

				bool hasRecentItem = false;
				int totalCount = 0;
				// Local-time cutoff; with the default 182 days, a row modified 100 days ago counts
				// as recent and keeps the whole entity out, while one modified 200 days ago does
				// not.
				var limit = DateTime.Now.AddDays(-daysNotModified);
				// The column is read row by row but the loop stops at the first recent value, so
				// only tables without recent rows are read to the end; null modified-on values
				// count as old.
				string q = "SELECT " + entity.ModifiedOnName + " FROM " + entity.Name;
				using (IDataReader r = m_db.ExecuteReader(q))
				{
					while (r.Read())
					{
						totalCount++;
						object x = r.GetValue(0);
						if (x != DBNull.Value && (DateTime)x > limit)
						{
							hasRecentItem = true;
							break;
						}
					}
				}
				// A table with rows is stable only when none is recent; an empty table is stable
				// only if GetEnumEntities classified it as enum-like.
				if (totalCount > 0)
				{
					if (!hasRecentItem)
						stable.Add(entity.Name);
				}
				else
				{
					if (enumEntities.Contains(entity.Name))
						stable.Add(entity.Name);
				}
			}
			return stable;
		}


		/// <summary>
		/// Returns null for an unknown entity name; otherwise it returns the related names without
		/// the entity itself, which recursion can add back through a cycle such as account to
		/// contact and back.
		/// </summary>
		public List<string> GetRelated(string entityName, HashSet<string> excludedEntities = null, bool recursive = true)
		{
			if (!m_metadata.TryGetValue(entityName, out var meta))
				return null;

			var related = new List<string>();
			GetRelated(meta, excludedEntities, recursive, related);
			for (var i = related.Count - 1; i >= 0; i--)
				if (related[i] == entityName)
					related.RemoveAt(i);
			return related;
		}

		void GetRelated(MetaEntity meta, HashSet<string> excludedEntities, bool recursive, List<string> related)
		{
			// Only entities passing this test can be added through TryAddEntity; intersect
			// entities enter separately through the N:N loop below.
			bool IsStandardDownloadEntity(MetaEntity x)
			{
				return (x.Attributes & EntityAttributes.IsIntersect) == 0
					&& (x.Attributes & EntityAttributes.SharedEntity) == 0
					&& !x.UploadOnly
					&& !SyncEngine.ExcludedEntityNames.Contains(x.Name);
			}

			// Adds a target once, and only if it is known, a standard download entity and not
			// excluded; deep makes it expand the target's own relations in turn, and the Contains
			// check on the shared list stops endless cycles.
			void TryAddEntity(string target, bool deep)
			{
				if (!related.Contains(target)
					&& m_metadata.TryGetValue(target, out var targetMeta)
					&& IsStandardDownloadEntity(targetMeta))
				{
					if (excludedEntities == null || !excludedEntities.Contains(target))
					{
						related.Add(target);
						if (deep)
							GetRelated(targetMeta, excludedEntities, deep, related);
					}
				}
			}

			// Forward lookups; system owner and audit columns are skipped so that users, teams and
			// business units are not pulled in through them.
			foreach (var p in meta.Properties)
			{
				if (p.Targets != null && !SystemProperties.Contains(p.Name))
				{
					foreach (var target in p.Targets)
					{
						if (target != meta.Name)  // standard lookup references solution 2-way. Then meta.Name is added as GetRelated target
							TryAddEntity(target, recursive);
					}
				}
			}

			// N:N relations: when the first or second indexed entry of an intersect targets this
			// entity, the other side's targets go through TryAddEntity, and the intersect name is
			// added unless excluded, even when TryAddEntity rejects the other side.
			foreach (var intersectName in IntersectEntities)
			{
				if (excludedEntities == null || !excludedEntities.Contains(intersectName))
				{
					var intersect = m_metadata[intersectName];
					foreach (var target1 in intersect[0].Targets)
					{
						foreach (var target2 in intersect[1].Targets)
						{
							if (target1 == meta.Name || target2 == meta.Name)
							{
								if (target1 == meta.Name)
									TryAddEntity(target2, recursive);

								if (target2 == meta.Name)
									TryAddEntity(target1, recursive);

								if (!related.Contains(intersectName))
									related.Add(intersectName);
							}
						}
					}
				}
			}

			// Reverse links: child entities of this one are added with the caller's recursion
			// setting, while entities pointing here through regardingobjectid, objectid or a
			// connection's record1id or record2id are added without recursion, one match per
			// entity being enough.
			foreach (var entity in m_metadata.Values)
			{
				if (Metadata.GetEntityParent(entity.Name) == meta.Name)
				{
					TryAddEntity(entity.Name, recursive);
				}
				else
				{
					foreach (var p in entity.Properties)
					{
						if (p.Targets != null && (p.Name == "regardingobjectid" || p.Name == "objectid" || (entity.Name == "connection" && (p.Name == "record1id" || p.Name == "record2id")))
								&& p.Targets.Contains(meta.Name))
						{
							TryAddEntity(entity.Name, false);
							break;
						}
					}
				}
			}
		}

		/// <summary>
		/// Finds enum-like entities with a fixed-point loop seeded with the known names present in
		/// metadata. Ignoring system properties, primary key and primary field, an entity qualifies
		/// with only Boolean, Status or State fields, at most four Integer, Picklist or String
		/// fields, and lookups whose single target is already enum-like; any other type
		/// disqualifies it. Each round can admit entities pointing at ones admitted earlier, such
		/// as uom after uomschedule, and the loop ends when a round adds nothing.
		/// </summary>
		HashSet<string> GetEnumEntities(bool recursive = true)
		{
			var excluded = new HashSet<string>(ExcludedFromSync);
			foreach (string name in IntersectEntities)
				excluded.Add(name);

			// known standard ones reference other known standard ones
			// so, we need to make sure we start with a list that contains known entities
			var enumEntities = new HashSet<string>();
			foreach (string name in KnownEnumEntities)
			{
				if (m_metadata.ContainsKey(name))
					enumEntities.Add(name);
			}

			int prevCount;
			do
			{
				prevCount = enumEntities.Count;
				foreach (var entity in m_metadata.Values)
				{
					if (excluded.Contains(entity.Name))
						continue;

					bool isPossibleEnum = true;
					if (!enumEntities.Contains(entity.Name))
					{
						// check for references to enums
						int largerLookupCount = 0;
						foreach (var property in entity.Properties)
						{
							if (SystemProperties.Contains(property.Name) || property.Name == entity.PrimaryKeyName || property.Name == entity.PrimaryFieldName)
								continue;

							switch (property.Type)
							{
								case CrmType.Boolean:
								case CrmType.Status:
								case CrmType.State:
									continue;
								case CrmType.Integer:
								case CrmType.Picklist:
								case CrmType.String:
									// The counter is shared by these three types: the first four
									// pass, and the fifth falls through and disqualifies the
									// entity.
									if (++largerLookupCount < 5)
										continue;
									break;
								// With recursive false, any lookup disqualifies the entity and
								// only one pass runs.
								case CrmType.Lookup:
									if (recursive && property.Type == CrmType.Lookup && property.Targets != null && property.Targets.Length == 1 && enumEntities.Contains(property.Targets[0]))
										continue;
									break;
							}
							isPossibleEnum = false;
							break;
						}
					}

					// is entity suitable for smartsync
					if (isPossibleEnum)
						enumEntities.Add(entity.Name);
				}
			} while (recursive && enumEntities.Count != prevCount); // recursive adds uom based on uomschedule
			return enumEntities;
		}

		/// <summary>
		/// Lists the entities a SmartSync downloads, split into intersect (N:N) entities and the
		/// rest; an entry with no entities yields two empty lists. With AllEntities every metadata
		/// entity is returned with no exclusion applied. Otherwise directly listed names are kept
		/// whenever they exist in metadata, and global, per-entry and automatic exclusions only
		/// limit what GetRelated adds.
		/// </summary>
		public void GetSmartSyncEntities(SmartSync smartSync, out List<MetaEntity> entityList, out List<MetaEntity> entityListMany)
		{
			entityList = new List<MetaEntity>();
			entityListMany = new List<MetaEntity>();
			var setup = SmartSyncSetup;

			if (!smartSync.AllEntities && (smartSync.Entities == null || smartSync.Entities.Count == 0))
				return;

			var entities = new HashSet<string>();
			if (smartSync.AllEntities)
			{
				foreach (var name in m_metadata.Keys)
					entities.Add(name);
			}
			else
			{
				var excludedEntities = new HashSet<string>();

				// Global exclusions come from the cached normalized setup, not from the SmartSync
				// passed in, which may belong to a separately loaded setup such as the one built
				// in GetSmartSyncReport.
				if (smartSync.GlobalExclusions && setup.ExcludedEntities?.Count > 0)
					excludedEntities.UnionWith(setup.ExcludedEntities);

				if (smartSync.ExcludedEntities?.Count > 0)
					excludedEntities.UnionWith(smartSync.ExcludedEntities);

				// Starts the stable-entity scan, which needs the database.
				if (smartSync.AutoExclusions)
					excludedEntities.UnionWith(StableEntities);

				foreach (var entity in smartSync.Entities)
				{
					entities.Add(entity.Name);
					if (entity.WithRelated)
					{
						var related = GetRelated(entity.Name, excludedEntities, entity.Deep);
						if (related != null)
							entities.UnionWith(related);
					}
				}
			}

			// Names missing from metadata are dropped here; the lists follow HashSet enumeration
			// order, which is not defined.
			foreach (var entityName in entities)
			{
				if (m_metadata.TryGetValue(entityName, out var meta))
				{
					if ((meta.Attributes & EntityAttributes.IsIntersect) != 0)
						entityListMany.Add(meta);
					else
						entityList.Add(meta);
				}
			}
		}

		/// <summary>
		/// Copies the entry's settings into a job and fills its two entity lists directly through
		/// the out parameters.
		/// </summary>
		public SmartSyncJob MakeSmartSyncJob(SmartSync smartSync)
		{
			var job = new SmartSyncJob()
			{
				Name = smartSync.Name,
				SyncAction = smartSync.SyncAction,
				SyncFlags = smartSync.SyncFlags,
				SyncMethod = smartSync.SyncMethod,
			};
			GetSmartSyncEntities(smartSync, out job.EntityList, out job.EntityListMany);
			return job;
		}

		public SmartSyncSetup SmartSyncSetup
		{
			get
			{
				// Loaded and normalized on first access only; the flag is set in finally, so after
				// a read error or a failed Normalize, later calls return null without retrying.
				if (!m_setupLoaded)
				{
					try
					{
						m_setup = SmartSyncSetup.GetSmartSyncSetup(m_config);
						if (m_setup != null && !m_setup.Normalize(m_metadata))
						{
							m_setup = null;
						}
					}
					finally
					{
						m_setupLoaded = true;
					}
				}
				return m_setup;
			}
		}

		public string GetSmartSyncReport()
		{
			SmartSyncSetup setup = null;
			try
			{
				// Reads a fresh copy of the file instead of the cached setup, so that Normalize
				// messages can be collected into the report; a read failure becomes the report
				// text.
				setup = SmartSyncSetup.GetSmartSyncSetup(m_config);
				if (setup == null)
					return "No SmartSyncs defined.";
			}
			catch (Exception x)
			{
				return x.GetExtendedMessage(false);
			}

			var sb = new StringBuilder();
			// When no SmartSync survives, the report holds only the drop messages and the final
			// reason.
			if (!setup.Normalize(m_metadata, sb))
				return sb.ToString();
			if (sb.Length > 0)
				sb.AppendLine();

			sb.AppendLine();
			if (setup.ExcludedEntities?.Count > 0)
			{
				sb.AppendLine("<GlobalExclusions>");
				foreach (var entity in setup.ExcludedEntities)
					sb.Append("    ").AppendLine(entity);
				sb.AppendLine("</GlobalExclusions>");
			}
			else
			{
				sb.AppendLine("<GlobalExclusions />");
			}

			sb.AppendLine();
			// The stable list is shown once for the whole setup when any entry uses
			// AutoExclusions.
			if (setup.SmartSyncs.Any(x => x.AutoExclusions))
			{
				sb.AppendLine("<AutoExclusions>");
				foreach (var entity in StableEntities)
					sb.Append("    ").AppendLine(entity);
				sb.AppendLine("</AutoExclusions>");
			}
			else
			{
				sb.AppendLine("<AutoExclusions />");
			}

			if (setup.SmartSyncs.Count > 0)
			{
				sb.AppendLine().AppendLine("<!--Nodes <Entities> and <NNEntities> contain real list of entities which will take part in DownloadSync if given SmartSync is executed.-->");
				foreach (var smartSync in setup.SmartSyncs)
				{
					GetSmartSyncEntities(smartSync, out var entityList, out var entityListMany);
					sb.AppendLine().Append("<SmartSync Name='").Append(smartSync.Name)
					  .Append("' Action='").Append(smartSync.SyncAction)
					  .Append("' AutoExclusions='").Append(smartSync.AutoExclusions).Append("' GlobalExclusions='").Append(smartSync.GlobalExclusions).Append("' ");
					if (smartSync.SyncMethod != default(SyncMethod))
						sb.Append("Method='").Append(smartSync.SyncMethod).Append("' ");
					if (smartSync.SyncFlags != default(SyncFlags))
						sb.Append("Flags='").Append(smartSync.SyncFlags).Append("' ");
					sb.AppendLine(">");
					if (smartSync.AllEntities)
					{
						sb.AppendLine("    <all-entities/>");
					}
					else
					{
						if (entityList?.Count > 0)
						{
							sb.AppendLine("    <Entities>");
							foreach (var entity in entityList)
								sb.Append("        ").AppendLine(entity.Name);
							sb.AppendLine("    </Entities>");
						}
						else
						{
							sb.AppendLine("    <Entities />");
						}

						if (entityListMany?.Count > 0)
						{
							// Intersect names are sorted with culture-sensitive comparison and
							// written on one line, while ordinary entities keep set order, one per
							// line.
							entityListMany.Sort((x, y) => string.Compare(x.Name, y.Name));
							sb.Append("    <NNEntities>");
							foreach (var entity in entityListMany)
								sb.Append(entity.Name).Append(" ");
							sb.AppendLine("</NNEntities>");
						}
						else
						{
							sb.AppendLine("    <NNEntities />");
						}
					}
					sb.AppendLine("</SmartSync>");
				}
			}

			if (setup.Triggers?.Count > 0)
			{
				foreach (var trigger in setup.Triggers)
				{
					sb.AppendLine();
					sb.AppendLine(trigger.AsText());
				}
			}
			return sb.ToString();
		}

		/// <summary>
		/// m_metadata, m_config, m_db and m_customizationPath are fixed at construction; the lists
		/// below them are filled on first use and never cleared.
		/// </summary>
		Dictionary<string, MetaEntity> m_metadata;
		string m_customizationPath;
		Configuration m_config;
		IDatabase m_db;
		List<string> m_intersectEntities;
		List<string> m_excludedFromSync;
		HashSet<string> m_entitiesWithoutSyncFilter;
		List<string> m_stableEntities;
		/// <summary>
		/// Tells "not loaded yet" apart from "loaded but no usable setup", since m_setup is null in
		/// both cases.
		/// </summary>
		bool m_setupLoaded;
		SmartSyncSetup m_setup;
	}
}
