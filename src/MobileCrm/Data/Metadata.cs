/*
 * Loads the entity definitions from Metadata.txt into a dictionary that the Entities getter builds
 * on first access under a lock. Before that dictionary is published, it overlays the permission
 * masks and roles stored in EntityPermission.txt, then passes the unreadable entities to
 * ConfigureDisabledEntities. The lookup, parent/child, state and permission helpers all read
 * through Entities, so whichever is called first triggers the load, and ClearCache makes the next
 * access read the files again. The permission updates rewrite the storage file so that
 * ApplyStoredPermissions can restore them on a later load. Attachment and name helpers answer from
 * fixed entity-name tables or localization keys.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Renvaren.Common;
using Renvaren.Data;

namespace MobileCrm.Data
{
	/// <summary>
	/// The entities of the mobile project (their MetaEntity with properties, state maps and permissions),
	/// read from the customization directory and cached until ClearCache.
	/// The file "Metadata.txt" of a customization directory holds: a first line with the format version
	/// (";xrm" appended for Xrm servers); entity lines "@name;primaryKey;primaryField;objectTypeCode;attributes;attributes2";
	/// under each entity its property lines (the MetaProperty columns separated by ';') and state map lines "#status;state;stateName".
	/// </summary>
	public static class Metadata
	{
		public const string FileName = "Metadata.txt";
		/// <summary>
		/// Opened through the storage methods rather than the customization directory, and
		/// ClearCache leaves it in place, so stored masks and roles outlive a metadata reload.
		/// </summary>
		const string PermissionFile = "EntityPermission.txt";

		/// <summary>
		/// Null means not loaded; it is assigned only inside s_lock, in the Entities getter and in
		/// ClearCache.
		/// </summary>
		static Dictionary<string, MetaEntity> s_entities;
		/// <summary>
		/// Role id to role name, filled by UpdateUserRoles or ApplyStoredPermissions and written
		/// out by SavePermissions after the entity masks.
		/// </summary>
		static Dictionary<Guid, string> s_roles;
		/// <summary>
		/// Created on demand by Models and dropped by ClearCache, so a new cache follows a reload.
		/// </summary>
		static ModelCache s_models;
		static readonly object s_lock = new object();

		/// <summary>
		/// Raised by ClearCache after the lock is released.
		/// </summary>
		public static event Action CacheCleared;

		/// <summary>
		/// Called with the entities that are disabled (not readable) each time the metadata is loaded.
		/// </summary>
		public static Action<IEnumerable<MetaEntity>> ConfigureDisabledEntities { get; set; }

		/// <summary>
		/// Matched by IsSystemAuditField with the default, case-sensitive string equality.
		/// </summary>
		public static readonly string[] SystemAuditFields = { "createdon", "createdby", "modifiedon", "modifiedby", "versionnumber", "overriddencreatedon" };

		/// <summary>
		/// Entities whose records may exist only on the device.
		/// </summary>
		public static readonly string[] EntitiesWithLocalOnlyRecords = { "renvaren_mobileaudit", "renvaren_mobilereport", "renvaren_personalappointment", "renvaren_sharepointdoc" };

		public static Dictionary<string, MetaEntity> Entities
		{
			get
			{
				// Reads the field once, so the null check and the returned value use the same
				// dictionary even if ClearCache nulls the field in between.
				var entities = s_entities;
				if (entities == null)
				{
					lock (s_lock)
					{
						// Checked again inside the lock so that when several threads race, only
						// the first reads the files and the others take its result.
						if (s_entities == null)
						{
							entities = ReadMetadata(Configuration.Instance.CustomizationDirectory);
							// Stored masks are applied before the dictionary is published, so no
							// caller sees the default masks that ReadMetadata sets.
							ApplyStoredPermissions(entities);
							s_entities = entities;
							// Disabled means IsEnabled is false or CanRead fails, the negation of
							// IsEntityEnabled. The callback runs inside the lock after s_entities
							// is set, so if it reads Entities it gets this dictionary without a
							// reload.
							var disabled = entities.Values.Where(e => !e.IsEnabled || !e.CanRead()).ToList();
							if (disabled.Count > 0)
								ConfigureDisabledEntities?.Invoke(disabled);
						}
						// Picks up the dictionary another thread loaded while this one waited for
						// the lock.
						entities = s_entities;
					}
				}
				return entities;
			}
		}

		/// <summary>
		/// Callers that still hold MetaEntity objects keep them, and the next Entities access
		/// builds new ones from the files.
		/// </summary>
		public static void ClearCache()
		{
			lock (s_lock)
			{
				s_entities = null;
				s_models = null;
			}
			CacheCleared?.Invoke();
		}

		/// <summary>
		/// Reads the entities of a customization directory, or of the built-in configuration without one (empty when neither has a metadata file).
		/// </summary>
		public static Dictionary<string, MetaEntity> ReadMetadata(string customizationDirectory)
		{
			// Keys use Configuration.StringComparer; an entity name that appears twice keeps the
			// later definition.
			var result = new Dictionary<string, MetaEntity>(Configuration.StringComparer);
			// Through the configuration, so that without a customization the first start's built-in configuration
			// (MobileCrm.LegacyV1.zip) is read; the customization folder is relative to the storage folder.
			var config = Configuration.Instance;
			// Null is passed on to the configuration when there is no customization directory.
			string directory = customizationDirectory == null ? null : config.GetStoragePath(customizationDirectory);
			if (!config.DataConfigExists(directory, FileName))
				return result;

			using (var reader = config.OpenDataConfig(directory, FileName))
			{
				// An empty file reads as version 0 without xrm; for example "3;xrm" gives version
				// 3 with xrm true. A non-numeric version makes int.Parse throw.
				var header = (reader.ReadLine() ?? "0").Split(';');
				int version = int.Parse(header[0], CultureInfo.InvariantCulture);
				bool xrm = header.Length > 1 && header[1] == "xrm";
				MetaEntity entity = null;
				List<StateStatusMap> stateMap = null;
				string line;
				while ((line = reader.ReadLine()) != null)
				{
					if (line.Length == 0)
						continue;
					// The leading marker is cut before splitting; for example "#1;0;Open" gives
					// cols ["1","0","Open"], that is status 1, state 0, name "Open".
					var cols = line.Substring(line[0] == '@' || line[0] == '#' ? 1 : 0).Split(';');
					if (line[0] == '@')
					{
						// For example "@account;accountid;name;1;0" has five columns, so the sixth
						// value defaults to 0; an empty numeric column also becomes 0 through
						// ParseInt.
						entity = new MetaEntity(cols[0], cols[1], cols[2], ParseInt(cols[3]), ParseInt(cols[4]), cols.Length > 5 ? ParseInt(cols[5]) : 0);
						// The same default mask that WipePermissions restores;
						// ApplyStoredPermissions may replace it later.
						entity.PermissionMask = 0x88888888u;
						// Resetting the list makes the next '#' line start a new state map for
						// this entity.
						stateMap = null;
						result[entity.Name] = entity;
					}
					else if (line[0] == '#')
					{
						// The list is created on the entity's first '#' line, so an entity without
						// state lines keeps a null StateStatusMap, which GetStateMap turns into an
						// empty array.
						if (stateMap == null)
							entity.StateStatusMap = stateMap = new List<StateStatusMap>();
						stateMap.Add(new StateStatusMap(ParseInt(cols[0]), ParseInt(cols[1]), cols[2]));
					}
					else
						entity.Add(new MetaProperty(cols, version, xrm));
				}
			}
			return result;
		}

		/// <summary>
		/// Null or empty gives 0; any other text must be an invariant integer or int.Parse throws.
		/// </summary>
		static int ParseInt(string s)
		{
			return string.IsNullOrEmpty(s) ? 0 : int.Parse(s, CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Throws when the metadata of the customization directory cannot be read.
		/// </summary>
		public static void Validate(string customizationDirectory)
		{
			// The result is discarded; only a thrown parse or read exception reports the problem.
			ReadMetadata(customizationDirectory);
		}

		/// <summary>
		/// True when the new customization no longer has an entity or column that local changes (rs_changelog) refer to.
		/// </summary>
		public static bool CustomizationInvalidatesChangeLog(IDatabase db, string customizationDirectory)
		{
			var entities = ReadMetadata(customizationDirectory);
			var names = new List<string>();
			// All names are collected before the loop, so the reader is closed before Entities may
			// load the current metadata.
			using (var reader = db.ExecuteReader("SELECT DISTINCT entityname FROM rs_changelog"))
			{
				while (reader.Read())
					names.Add(reader.GetString(0));
			}
			foreach (var name in names)
			{
				MetaEntity newMeta, oldMeta;
				// An entity with pending changes that the new metadata lacks invalidates the log
				// at once.
				if (!entities.TryGetValue(name, out newMeta))
					return true;
				// Compares the currently loaded (old) definition with the new one: a non-virtual
				// column that the new metadata lacks invalidates the log. An entity missing from
				// the old metadata gets no column check.
				if (Entities.TryGetValue(name, out oldMeta) && oldMeta.Properties.Any(p => !p.IsVirtual && newMeta[p.Name] == null))
					return true;
			}
			return false;
		}

		/// <summary>
		/// Names of common attributes.
		/// </summary>
		public static class Attribute
		{
			public const string ACTIVITYID = "activityid";
			public const string ACTIVITYTYPECODE = "activitytypecode";
			public const string CUSTOMERID = "customerid";
			public const string OPPORTUNITYID = "opportunityid";
			public const string ORIGINATINGLEADID = "originatingleadid";
			public const string PARENTACCOUNTID = "parentaccountid";
			public const string PARENTCUSTOMERID = "parentcustomerid";
			public const string REGARDINGOBJECTID = "regardingobjectid";
		}

		/// <summary>
		/// Names of common entities.
		/// </summary>
		public static class Enitity
		{
			public const string ACCOUNT = "account";
			public const string ACTIVITYPARTY = "activityparty";
			public const string CONTACT = "contact";
			public const string LEAD = "lead";
			public const string OPPORTUNITY = "opportunity";
		}

		/// <summary>
		/// The attachment models of the project's entities.
		/// </summary>
		public static ModelCache Models
		{
			// Created on first access and created again after ClearCache has dropped it.
			get { return s_models ?? (s_models = new ModelCache()); }
		}

		#region Lookup

		public static bool IsEnabled(string entityName, string propertyName)
		{
			return IsPropertyEnabled(entityName, propertyName);
		}

		public static bool IsEnabled(MetaEntity entity, string propertyName)
		{
			return IsPropertyEnabled(entity.Name, propertyName);
		}

		public static MetaEntity TryGetEntity(string entityName)
		{
			MetaEntity meta;
			// Only IsEnabled is checked here, not CanRead, so an entity without read permission is
			// still returned; a null name returns null.
			if (entityName != null && Entities.TryGetValue(entityName, out meta) && meta.IsEnabled)
				return meta;
			return null;
		}

		public static MetaEntity FindEntity(string entityName, bool throwIfNotFound = true)
		{
			var meta = TryGetEntity(entityName);
			// With throwIfNotFound false this returns null for a missing or disabled entity.
			if (meta == null && throwIfNotFound)
				throw new KeyNotFoundException("Entity '" + entityName + "' is not enabled in the mobile project.");
			return meta;
		}

		public static MetaEntity GetEntityFromType(Type type)
		{
			// A type registered in DynamicRepository.TypeRegistry wins; otherwise the type's short
			// name is tried as an entity name.
			foreach (var pair in DynamicRepository.TypeRegistry)
			{
				if (pair.Value == type)
					return TryGetEntity(pair.Key);
			}
			return TryGetEntity(type.Name);
		}

		/// <summary>
		/// The entity name of a "name:id" (or "name") value.
		/// </summary>
		/// <summary>
		/// The entity name an object type code value stands for: a type code number, or a name (before any ':').
		/// </summary>
		public static string ParseEntityName(object value)
		{
			// A boxed int is searched as an object type code and the first match is taken. A
			// string such as "account:guid" gives "account". Any other value type gives null
			// because the cast to string fails.
			if (value is int)
			{
				var meta = Entities.Values.FirstOrDefault(e => e.ObjectTypeCode == (int)value);
				return meta != null ? meta.Name : null;
			}
			var text = value as string;
			if (string.IsNullOrEmpty(text))
				return null;
			int i = text.IndexOf(':');
			return i < 0 ? text : text.Substring(0, i);
		}

		public static bool IsEntityEnabled(string entityName)
		{
			MetaEntity meta;
			return entityName != null && Entities.TryGetValue(entityName, out meta) && IsEntityEnabled(meta);
		}

		public static bool IsEntityEnabled(MetaEntity meta)
		{
			// The entity must be both enabled and readable.
			return meta != null && meta.IsEnabled && meta.CanRead();
		}

		public static bool CanCreateEntity(string entityName)
		{
			var meta = TryGetEntity(entityName);
			// Read permission is required as well as create permission.
			return meta != null && meta.CanRead() && meta.CanCreate();
		}

		public static bool IsPropertyEnabled(string entityName, string propertyName, PropertyPermission permission = PropertyPermission.Read)
		{
			return IsPropertyEnabled(TryGetEntity(entityName), propertyName, permission);
		}

		public static bool IsPropertyEnabled(MetaEntity meta, string propertyName, PropertyPermission permission = PropertyPermission.Read)
		{
			if (meta == null)
				return false;
			var prop = meta[propertyName];
			// Every requested bit must be set; for example asking for Read together with a write
			// flag fails when only Read is present. An unknown property gives false.
			return prop != null && (prop.Permission & permission) == permission;
		}

		public static bool IsSystemAuditField(string propertyName)
		{
			return SystemAuditFields.Contains(propertyName);
		}

		public static IEnumerable<MetaEntity> ActivityEntities
		{
			// EntityAttributes here is the Renvaren.Common flag enum. The query is lazy and runs
			// again on each enumeration, so it reflects the current masks.
			get { return Entities.Values.Where(e => (e.Attributes & EntityAttributes.IsRegularActivity) != 0 && IsEntityEnabled(e)); }
		}

		public static IEnumerable<string> Activities
		{
			get { return ActivityEntities.Select(e => e.Name); }
		}

		public static bool IsChatterEnabled
		{
			get { return IsEntityEnabled("sf_feeditem"); }
		}

		public static bool IsActivityFeedEnabled
		{
			get { return IsEntityEnabled("post"); }
		}

		public static IReference SystemUserId
		{
			get
			{
				var settings = Configuration.Instance.Settings;
				// A new Reference is built from the current settings on every read.
				return new Reference(settings.SystemUserId, "systemuser", settings.SystemUserName);
			}
		}

		#endregion

		#region Parent and children

		/// <summary>
		/// The parent of a child entity: the target of its lookup named after that target (e.g. quotedetail.quoteid).
		/// </summary>
		public static string GetEntityParent(string entityName, bool includeNonChild = false)
		{
			var meta = TryGetEntity(entityName);
			// Non-child entities are answered only when includeNonChild is set.
			if (meta == null || (!includeNonChild && (meta.Attributes & EntityAttributes.IsChild) == 0))
				return null;
			foreach (var p in meta.Properties)
			{
				if (p.IsReference && p.Targets != null)
				{
					// The lookup name must be the target plus "id", as in quotedetail.quoteid
					// targeting quote. Self-targets and disabled targets are skipped, and the
					// first match in property order wins.
					var parent = p.Targets.FirstOrDefault(t => p.Name == t + "id" && t != entityName && IsEntityEnabled(t));
					if (parent != null)
						return parent;
				}
			}
			return null;
		}

		public static string GetEntityParentLookupName(string childEntityName, string parentEntityName)
		{
			var meta = TryGetEntity(childEntityName);
			if (meta == null)
				return null;
			// A lookup named after the parent, such as quoteid targeting quote, is preferred;
			// otherwise any reference that can target the parent is taken.
			var prop = meta.Properties.FirstOrDefault(p => p.IsReference && p.Targets != null && p.Name == parentEntityName + "id" && p.Targets.Contains(parentEntityName))
				?? meta.Properties.FirstOrDefault(p => p.IsReference && p.Targets != null && p.Targets.Contains(parentEntityName));
			return prop == null ? null : prop.Name;
		}

		public static string GetChildEntityParentLookupName(string childEntityName)
		{
			var parent = GetEntityParent(childEntityName);
			return parent == null ? null : GetEntityParentLookupName(childEntityName, parent);
		}

		public static List<string> GetEntityChildren(string parentEntityName, bool includeNonChild = false)
		{
			// Runs GetEntityParent for every enabled entity, and each entity counts only under its
			// first parent.
			return Entities.Values.Where(e => e.IsEnabled && GetEntityParent(e.Name, includeNonChild) == parentEntityName).Select(e => e.Name).ToList();
		}

		public static bool EntityHasChildren(string entityName)
		{
			return GetEntityChildren(entityName).Count > 0;
		}

		#endregion

		#region States

		public static IList<StateStatusMap> GetStateMap(string entityName)
		{
			var meta = TryGetEntity(entityName);
			// An unknown or disabled entity, or one without state lines, gets an empty array,
			// never null.
			return meta == null || meta.StateStatusMap == null ? new StateStatusMap[0] : meta.StateStatusMap;
		}

		public static int GetState(string entityName, int status)
		{
			return GetStateInfo(entityName, status).Key;
		}

		public static KeyValuePair<int, string> GetStateInfo(string entityName, int status)
		{
			var m = GetStateMap(entityName).FirstOrDefault(s => s.Status == status);
			// An unmapped status gives (0, null), so GetState cannot tell it apart from a status
			// that maps to state 0.
			return m == null ? new KeyValuePair<int, string>(0, null) : new KeyValuePair<int, string>(m.State, m.StateInvariantName);
		}

		public static IList<int> GetStatusList(string entityName, int state)
		{
			return GetStateMap(entityName).Where(s => s.State == state).Select(s => s.Status).ToList();
		}

		#endregion

		#region Permissions

		/// <summary>
		/// Sets the permission masks (by object type code or by entity name) and stores them for the next start.
		/// </summary>
		public static void UpdateEntityPermissions(Dictionary<int, uint> byTypeCode, Dictionary<string, uint> byName = null)
		{
			// For each entity the type code map is checked first, then the name map. When at least
			// one map is given, an entity found in neither gets 0. When both are null the masks
			// stay unchanged but are still saved.
			foreach (var meta in Entities.Values)
			{
				uint mask;
				if (byTypeCode != null && byTypeCode.TryGetValue(meta.ObjectTypeCode, out mask))
					meta.PermissionMask = mask;
				else if (byName != null && byName.TryGetValue(meta.Name, out mask))
					meta.PermissionMask = mask;
				else if (byTypeCode != null || byName != null)
					meta.PermissionMask = 0;
			}
			SavePermissions();
		}

		/// <summary>
		/// Field permissions are not written to the permission file, so a reload after ClearCache
		/// loses them. Unknown entities and fields are skipped, and every applied value also gets
		/// HasFieldLevelSecurity.
		/// </summary>
		public static void UpdateFieldPermissions(Dictionary<string, Dictionary<string, uint>> fieldPermissions)
		{
			foreach (var pair in fieldPermissions)
			{
				MetaEntity meta;
				if (!Entities.TryGetValue(pair.Key, out meta))
					continue;
				foreach (var field in pair.Value)
				{
					var prop = meta[field.Key];
					if (prop != null)
						prop.SetPropertyPermission((PropertyPermission)field.Value | PropertyPermission.HasFieldLevelSecurity);
				}
			}
		}

		public static void UpdateUserRoles(Dictionary<Guid, string> roles)
		{
			// The file is rewritten at once, with the current entity masks and these roles.
			s_roles = roles;
			SavePermissions();
		}

		public static IEnumerable<string> GetRoles()
		{
			return s_roles == null ? Enumerable.Empty<string>() : s_roles.Values;
		}

		/// <summary>
		/// Gives every entity all permissions again and forgets the roles.
		/// </summary>
		public static void WipePermissions()
		{
			// Uses s_entities directly, so metadata that is not loaded stays unloaded. Deleting
			// the file means the next load keeps the default masks.
			s_roles = null;
			var config = Configuration.Instance;
			if (config.FileExists(PermissionFile))
				config.DeleteFile(PermissionFile);
			if (s_entities != null)
			{
				foreach (var meta in s_entities.Values)
				{
					meta.PermissionMask = 0x88888888u;
					foreach (var p in meta.Properties)
						p.ResetPermission();
				}
			}
		}

		static void SavePermissions()
		{
			// One line per entity as "name=mask" (for example "account=15"), then one per role as
			// "@" followed by the Guid, "=" and the role name.
			using (var writer = Configuration.Instance.OpenStorageWriter(PermissionFile, false))
			{
				foreach (var meta in Entities.Values)
					writer.WriteLine(meta.Name + "=" + meta.PermissionMask.ToString(CultureInfo.InvariantCulture));
				if (s_roles != null)
				{
					foreach (var role in s_roles)
						writer.WriteLine("@" + role.Key + "=" + role.Value);
				}
			}
		}

		static void ApplyStoredPermissions(Dictionary<string, MetaEntity> entities)
		{
			var config = Configuration.Instance;
			if (!config.FileExists(PermissionFile))
				return;
			var roles = new Dictionary<Guid, string>();
			using (var reader = config.OpenStorageReader(PermissionFile))
			{
				string line;
				while ((line = reader.ReadLine()) != null)
				{
					int i = line.IndexOf('=');
					// Lines without '=' or with an empty key are skipped.
					if (i <= 0)
						continue;
					string key = line.Substring(0, i), value = line.Substring(i + 1);
					MetaEntity meta;
					// An '@' key is a role Guid; other keys set the mask of a matching entity, and
					// names not in the metadata are ignored. Invalid Guid or number text makes the
					// parse throw.
					if (key[0] == '@')
						roles[new Guid(key.Substring(1))] = value;
					else if (entities.TryGetValue(key, out meta))
						meta.PermissionMask = uint.Parse(value, CultureInfo.InvariantCulture);
				}
			}
			// Roles already in memory are kept when the file holds no role lines.
			if (roles.Count > 0)
				s_roles = roles;
		}

		#endregion

		#region Attachments

		/// <summary>
		/// The property that holds the base64 content of an attachment entity, or null.
		/// </summary>
		public static string BinaryContentProperty(this MetaEntity meta)
		{
			// A null entity gives null instead of throwing.
			return meta == null ? null : BinaryContentProperty(meta.Name);
		}

		public static string BinaryContentProperty(string entityName)
		{
			// Exact, case-sensitive entity names; any entity not listed gives null.
			switch (entityName)
			{
				case "annotation": return "documentbody";
				case "activitymimeattachment": return "body";
				case "sf_attachment": return "body";
				case "sf_contentversion": return "versiondata";
				case "renvaren_sharepointdoc": return "content";
				case "salesliteratureitem": return "documentbody";
				default: return null;
			}
		}

		public static bool EntityHasBinaryContent(this MetaEntity meta)
		{
			var name = BinaryContentProperty(meta);
			// The property name must be known for the entity and also present in its metadata.
			return name != null && meta[name] != null;
		}

		public static string GetFileNameProperty(MetaEntity meta)
		{
			// The two Salesforce entities use their own field names; every other entity falls to
			// the default name, and the helpers below follow the same pattern.
			return meta.Name == "sf_contentversion" ? "pathonclient" : meta.Name == "sf_attachment" ? "name" : "filename";
		}

		public static string GetFileSizeProperty(MetaEntity meta)
		{
			return meta.Name == "sf_contentversion" ? "contentsize" : meta.Name == "sf_attachment" ? "bodylength" : "filesize";
		}

		public static string GetMimeTypeProperty(this MetaEntity meta)
		{
			return meta.Name == "sf_attachment" ? "contenttype" : meta.Name == "sf_contentversion" ? "filetype" : "mimetype";
		}

		public static string GetDescriptionProperty(MetaEntity meta)
		{
			return meta.Name == "annotation" ? "notetext" : "description";
		}

		public static string GetAttachmentDisplayName(MetaEntity meta)
		{
			return meta.Name == "annotation" ? "subject" : meta.Name == "activitymimeattachment" ? "filename" : meta.PrimaryFieldName;
		}

		public static string GetAttachmentParentProperty(MetaEntity meta)
		{
			return meta.Name == "sf_attachment" ? "parentid" : meta.Name == "activitymimeattachment" ? "objectid" : "objectid";
		}

		public static string GetDynamicsFileNameField(string fileAttributeName)
		{
			// For example "photo" gives "photo_name".
			return fileAttributeName + "_name";
		}

		/// <summary>
		/// The attachment entity for records of entityName (null: of the project): notes, or Salesforce attachments.
		/// </summary>
		public static MetaEntity GetDefaultAttachmentEntity(string entityName = null, bool throwIfNotFound = true)
		{
			// Notes are preferred over Salesforce attachments when both are enabled.
			var meta = TryGetEntity("annotation") ?? TryGetEntity("sf_attachment");
			if (meta == null && throwIfNotFound)
				throw new KeyNotFoundException("No attachment entity is enabled.");
			return meta;
		}

		public static MetaEntity GetDefaultEmailAttachmentEntity()
		{
			// Falls back without throwing, so it may return null.
			return TryGetEntity("activitymimeattachment") ?? GetDefaultAttachmentEntity(null, false);
		}

		#endregion

		#region Names

		public static string MakeFullName(DynamicEntity entity)
		{
			return MakeFullName(entity.TryGetValue<string>("lastname"), entity.TryGetValue<string>("firstname"), entity.TryGetValue<string>("middlename"));
		}

		/// <summary>
		/// "First Middle Last" from the parts that are not empty.
		/// </summary>
		public static string MakeFullName(string lastName, string firstName, string middleName)
		{
			// Empty and null parts are dropped with their spaces; for example ("B", "A", "") gives
			// "A B".
			return string.Join(" ", new[] { firstName, middleName, lastName }.Where(s => !string.IsNullOrEmpty(s)));
		}

		public static string GetPicklistLabel(MetaProperty property, int value)
		{
			// The localization key is entity.property.value, for example "account.industrycode.3".
			return Localization.Get(property.Entity.Name + "." + property.Name + "." + value.ToString(CultureInfo.InvariantCulture));
		}

		public static string GetBooleanLabel(MetaProperty property, bool value)
		{
			// True and false map to the keys ending in "1" and "0".
			return Localization.Get(property.Entity.Name + "." + property.Name + "." + (value ? "1" : "0"));
		}

		#endregion
	}
}
