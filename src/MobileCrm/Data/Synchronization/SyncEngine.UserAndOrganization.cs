/*
 * Downloads the signed-in user's security roles, entity and field permissions, team memberships,
 * organization settings and profile from the server, and stores them in Metadata and
 * m_config.Settings. There are three paths: QueryUserPrivileges and QueryOrganization for the
 * older web service (split by version), QueryXrmUserPrivileges and QueryXrmOrganization for the
 * Xrm service, and UpdateSalesforcePermissions for Salesforce. Each path builds its own MetaEntity
 * describing the expected columns and runs a FetchXml query through m_service. The results are
 * collapsed into dictionaries of permission masks, or role id to name, and handed to Metadata in
 * one update call at the end. The organization queries finish by calling the matching
 * user-settings query, which may override the currency chosen from the organization.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Renvaren.Common;

using MobileCrm.Data.WebService;
using MobileCrm.Data.WebService.Salesforce;
using MobileCrm.Data.FetchXml;

namespace MobileCrm.Data.Synchronization
{
	public partial class SyncEngine
	{
		/// <summary>
		/// Returns the distinct role ids of the user. These are the roles assigned directly plus
		/// those inherited through team membership. The HashSet removes roles that come from both
		/// sources.
		/// </summary>
		IEnumerable<Guid> QueryCrm5UserRoles(Guid systemUserId)
		{
			HashSet<Guid> userRoles = new HashSet<Guid>();

			int tickCount = Environment.TickCount;

			#region Get user's roles
			// This MetaEntity only tells ExecuteFetch how to type the returned roleid column; it
			// does not describe a real entity's object type code.
			MetaEntity metaEntity = new MetaEntity("systemuserroles", "roleid", null, 0, 0, 0);
			metaEntity.Add(new MetaProperty("roleid", CrmType.PrimaryKey));

			string fetch = string.Format(@"<fetch mapping='logical'>
		<entity name='systemuserroles'>
			<attribute name='roleid'/>
			<filter type='and'> <condition attribute='systemuserid' operator='eq' value='{0}'/> </filter>
		</entity>
	</fetch>", systemUserId);

			foreach (ServerEntity serverEntity in m_service.ExecuteFetch(fetch, false, Uploader_GetWriteAccess_Timeout, Uploader_GetWriteAccess_Timeout, 0, metaEntity.FindProperty))
			{
				object val;
				if (serverEntity.TryGetValue("roleid", out val))
				{
					userRoles.Add((Guid)val);
				}
			}

			LogDetails("UserRoles=" + userRoles.Count + "; " + (Environment.TickCount - tickCount) + "ms");

			tickCount = Environment.TickCount;
			#endregion

			#region Get roles asigned to user's teams
			// The team query returns no teammembership attributes and only the linked
			// teamroles.roleid, so the column is read under its alias name "R.roleid".
			metaEntity = new MetaEntity("teammembership", "teamid", null, 0, 0, 0);
			metaEntity.Add(new MetaProperty("R.roleid", CrmType.UniqueIdentifier));

			fetch = string.Format(@"<fetch mapping='logical'>
		<entity name='teammembership'>
			<no-attrs/>
			<filter type='and'>	<condition attribute='systemuserid' operator='eq' value='{0}'/> </filter>
			<link-entity name='teamroles' from='teamid' to='teamid' alias='R'>
				<attribute name='roleid'/>
			</link-entity>
		</entity>
	</fetch>", systemUserId);

			// The set size is taken before the team roles are added so the log can split team rows
			// into new and duplicate roles. Example: 3 direct roles and 4 team rows, one of which
			// repeats a direct role, leaves 6 in the set; the log shows New=3 and Duplicates=1.
			var userRoleCount = userRoles.Count;
			var counter = 0;

			foreach (ServerEntity serverEntity in m_service.ExecuteFetch(fetch, false, Uploader_GetWriteAccess_Timeout, Uploader_GetWriteAccess_Timeout, 0, metaEntity.FindProperty))
			{
				object val;
				if (serverEntity.TryGetValue("R.roleid", out val))
				{
					counter++;
					userRoles.Add((Guid)val);
				}
			}

			var teamRolesNew = userRoles.Count - userRoleCount;
			LogDetails("TeamRoles: New=" + teamRolesNew + "/Duplicates=" + (counter - teamRolesNew) + "; " + (Environment.TickCount - tickCount) + "ms");

			#endregion

			return userRoles;
		}

		/// <summary>
		/// Fills dict (object type code to permission mask) with the privileges that the user's
		/// roles grant on the configured entities, then passes the role names to
		/// Metadata.UpdateUserRoles. Role ids go into the fetch's in-clause in batches, so one
		/// query never lists every role together with every entity.
		/// </summary>
		void QueryCrm5Privileges(Guid systemUserId, Dictionary<int, uint> dict, string configuredEntities, int entityCount)
		{
			// The batch size shrinks as more entities are configured and never drops below 1.
			// Example: a value of 900 with 10 entities gives 900 / 90 = 10 roles per query.
			int batchSize = Uploader_GetWriteAccess_Timeout / (entityCount * 9);
			if (batchSize < 1) batchSize = 1;

			List<Guid> userRoles = QueryCrm5UserRoles(systemUserId).ToList();
			// A user with no roles leaves dict empty and skips UpdateUserRoles, so the caller logs
			// its no-results warning.
			if (userRoles.Count == 0) return;

			var dictRoleToName = new Dictionary<Guid, string>();

			int tickCount = Environment.TickCount;
			int index = 0;
			while (index < userRoles.Count)
			{
				var sb = new System.Text.StringBuilder();
				// The inner loop moves the shared index forward, and that is what ends the outer
				// while loop; end caps the last batch at the list length.
				for (int end = Math.Min(index + batchSize, userRoles.Count); index < end; index++)
				{
					sb.Append("<value>").Append(userRoles[index]).Append("</value>");
				}
				string roles = sb.ToString();

				#region Get user's roles' privileges on configured entities
				var metaEntity = new MetaEntity("role", "roleid", null, 0, 0, 0);
				metaEntity.Add(new MetaProperty("name", CrmType.String));
				metaEntity.Add(new MetaProperty("roleid", CrmType.PrimaryKey));
				metaEntity.Add(new MetaProperty("O.objecttypecode", CrmType.String));
				metaEntity.Add(new MetaProperty("P.accessright", CrmType.Integer));
				metaEntity.Add(new MetaProperty("R.privilegedepthmask", CrmType.Integer));

				// roleprivileges is joined on parentrootroleid rather than roleid. Only privileges
				// whose object type code is in configuredEntities survive the innermost filter.
				string fetch = string.Format(@"<fetch mapping='logical'>
		<entity name='role'>
			<attribute name='name'/>
			<filter type='and'>
				<condition attribute='roleid' operator='in'>{0}</condition>
			</filter>
			<link-entity name='roleprivileges' from='roleid' to='parentrootroleid' alias='R'>
				<attribute name='privilegedepthmask'/>
				<link-entity name='privilege' from='privilegeid' to='privilegeid' alias='P'>
					<attribute name='accessright'/>
					<link-entity name='privilegeobjecttypecodes' from='privilegeid' to='privilegeid' alias='O'>
						<attribute name='objecttypecode'/>
						<filter type='and'>
							<condition attribute='objecttypecode' operator='in'>{1}</condition>
						</filter>
					</link-entity>
				</link-entity>
			</link-entity>
		</entity>
	</fetch>", roles, configuredEntities);

				foreach (ServerEntity serverEntity in m_service.ExecuteFetch(fetch, false, Uploader_GetWriteAccess_Timeout, Uploader_GetWriteAccess_Timeout, 0, metaEntity.FindProperty))
				{
					object val;
					if (serverEntity.TryGetValue("O.objecttypecode", out val))
					{
						// objecttypecode may come back as an entity name or as a number. A name is
						// resolved through Metadata.Entities; an unknown name leaves the code at
						// 0.
						int objectTypeCode = 0;

						string objectTypeName = val as string;
						if (!string.IsNullOrEmpty(objectTypeName))
						{
							MetaEntity meta;
							if (Metadata.Entities.TryGetValue(objectTypeName, out meta))
							{
								objectTypeCode = meta.ObjectTypeCode;
							}
						}
						else
						{
							objectTypeCode = serverEntity.TryGetInt("O.objecttypecode") ?? 0;
						}

						int accessRight = serverEntity.TryGetInt("P.accessright") ?? 0;
						int privilegeDepth = serverEntity.TryGetInt("R.privilegedepthmask") ?? 0;

						// Every privilege row is merged into the same dict entry for its object
						// type, so several roles granting rights on one entity add up inside
						// ParsePrivilege.
						ParsePrivilege(dict, objectTypeCode, accessRight, privilegeDepth);
					}
					// The role name is saved for each row, so a role with many privilege rows is
					// written to dictRoleToName more than once with the same key and value.
					if (serverEntity.TryGetValue("name", out val))
					{
						string roleName = val as string;
						Guid roleId = (Guid)serverEntity["roleid"];
						dictRoleToName[roleId] = roleName;
					}
				}
				#endregion
			}

			if (SyncEngineSetup.DetailLogs)
			{
				string roleList = string.Empty;
				foreach (string roleName in dictRoleToName.Values)
				{
					roleList += " '" + roleName + "'";
				}
				LogDetails("RoleList =" + roleList);
				LogDetails("UserPrivileges=" + (Environment.TickCount - tickCount) + "ms");
			}

			Metadata.UpdateUserRoles(dictRoleToName);
		}

		/// <summary>
		/// Runs only when SyncFieldLevelPermissions is set. It builds a map of entity name to field
		/// name to permission bits and replaces Metadata's field permissions with it.
		/// </summary>
		void QueryFieldLevelPermissions()
		{
			if (!m_config.Settings.SyncFieldLevelPermissions)
			{
				return;
			}

			#region query

			MetaEntity metaEntity = new MetaEntity("fieldpermission", "fieldpermissionid");
			metaEntity.Add(new MetaProperty("attributelogicalname", CrmType.String));
			metaEntity.Add(new MetaProperty("entityname", CrmType.EntityName));
			metaEntity.Add(new MetaProperty("cancreate", CrmType.Picklist));
			metaEntity.Add(new MetaProperty("canread", CrmType.Picklist));
			metaEntity.Add(new MetaProperty("canupdate", CrmType.Picklist));

			String fetch = FieldPermissionFetch;

			var dictEntityToFields = new Dictionary<string, Dictionary<string, uint>>();

			foreach (ServerEntity serverEntity in m_service.ExecuteFetch(fetch, true, Uploader_GetWriteAccess_Timeout, Uploader_GetWriteAccess_Timeout, 0, metaEntity.FindProperty))
			{
				var entityName = (string)serverEntity["entityname"];
				var fieldName = (string)serverEntity["attributelogicalname"];

				// A picklist value of 0 means the right is not granted; any other value, including
				// a missing or differently typed value, counts as granted.
				bool canRead = !0.Equals(serverEntity["canread"]);
				bool canCreate = !0.Equals(serverEntity["cancreate"]);
				bool canUpdate = !0.Equals(serverEntity["canupdate"]);

				MetaEntity meta;
				// Rows for entities or fields that the local metadata does not know are dropped,
				// so permissions are stored only for fields that can be synced.
				if (Metadata.Entities.TryGetValue(entityName, out meta))
				{
					if (meta[fieldName] != null)
					{
						PropertyPermission perm = PropertyPermission.None;

						if (canRead) perm |= PropertyPermission.Read;
						if (canCreate) perm |= PropertyPermission.Create;
						if (canUpdate) perm |= PropertyPermission.Update;

						Dictionary<string, uint> fields;
						if (!dictEntityToFields.TryGetValue(entityName, out fields))
						{
							dictEntityToFields[entityName] = fields = new Dictionary<string, uint>();
						}

						// A field can appear in several permission rows, for example through
						// different profiles. The bits are ORed together, so the most permissive
						// combination wins.
						uint permissions;
						fields.TryGetValue(fieldName, out permissions);
						permissions |= (uint)perm;

						fields[fieldName] = permissions;
					}
				}
			}

			#endregion

			Metadata.UpdateFieldPermissions(dictEntityToFields);
		}

		/// <summary>
		/// Reads the team ids the user belongs to and overwrites Settings.Teams with them. The list
		/// is empty when the user is in no team.
		/// </summary>
		void QueryUserTeams(Guid systemUserId)
		{
			string format = @"<fetch mapping='logical'>
<entity name='teammembership'>
	<attribute name='teammembershipid'/>
	<attribute name='teamid'/>
	<filter type='and'>
		<condition attribute='systemuserid' operator='eq' value='{0}'/>
	</filter>
</entity>
</fetch>";
			MetaEntity metaEntity = new MetaEntity("teammembership", "teammembershipid");
			metaEntity.Add(new MetaProperty("teammembershipid", CrmType.PrimaryKey));
			metaEntity.Add(new MetaProperty("systemuserid", CrmType.Lookup));
			metaEntity.Add(new MetaProperty("teamid", CrmType.Lookup));

			List<Guid> teams = new List<Guid>();

			int tickCountStart = Environment.TickCount;

			foreach (ServerEntity serverEntity in ExecuteFetch(metaEntity, string.Format(format, systemUserId)))
			{
				object lookup;
				if (serverEntity.TryGetValue("teamid", out lookup))
				{
					teams.Add((Guid)lookup);
				}
			}

			LogDetails("UserTeams=" + (Environment.TickCount - tickCountStart) + "ms");

			m_config.Settings.Teams = teams;
		}

		/// <summary>
		/// Entry point for permissions on the older service. It collects the object type codes of
		/// the configured entities and picks the query path by server version. It stores whatever
		/// entity permissions were gathered, even when a later step threw.
		/// </summary>
		void QueryUserPrivileges()
		{
			StringBuilder sb = new StringBuilder();
			int entityCount = 0;

			foreach (MetaEntity meta in Metadata.Entities.Values)
			{
				// Entities flagged NewEntity are left out of the query, and entityCount counts
				// only the included ones; that count sizes the role batches in
				// QueryCrm5Privileges.
				if ((meta.Attributes & MetaEntity.EntityAttributes.NewEntity) == 0) // setup has to add new entity privileges
				{
					sb.Append("<value>");
					sb.Append(meta.ObjectTypeCode);
					sb.Append("</value>");
					entityCount++;
				}
			}

			string configuredEntities = sb.ToString();

			var dict = new Dictionary<int, uint>(); // objecttype => permission mask

			try
			{
				var systemUserId = m_config.Settings.SystemUserId;

				// On the newer server, if QueryCrm5Privileges throws, the team and field-level
				// queries are skipped too, because all three share one try block.
				if (m_service.ServerVersion > 4)
				{
					QueryCrm5Privileges(systemUserId, dict, configuredEntities, entityCount);
					QueryUserTeams(systemUserId);
					QueryFieldLevelPermissions();
				}
				else
				{
					QueryCrm4Privileges(systemUserId, dict, configuredEntities);
				}
			}
			catch (Exception exception)
			{
				LogException("QueryUserPrivileges", exception);
			}

			// An empty dict, whether from no matching privileges or from an early exception,
			// leaves the entity permissions in Metadata untouched and only logs a warning.
			if (dict.Count > 0)
			{
				Metadata.UpdateEntityPermissions(dict);
			}
			else
			{
				Log("WARN: Permission query returned no results!\n");
			}
		}

		/// <summary>
		/// Loads currency, name-format and discount settings from the organization record into
		/// Settings, then always continues with QueryUserSettings, even when no organization row
		/// came back.
		/// </summary>
		void QueryOrganization()
		{
			var config = m_config;

			MetaEntity meta = new MetaEntity("organization", "organizationid", "name", 1019, 0, 0);
			meta.Add(new MetaProperty("organizationid", CrmType.PrimaryKey));
			meta.Add(new MetaProperty("pricingdecimalprecision", CrmType.Integer));
			meta.Add(new MetaProperty("currencydisplayoption", CrmType.Picklist));
			meta.Add(new MetaProperty("currencyformatcode", CrmType.Picklist));
			meta.Add(new MetaProperty("fullnameconventioncode", CrmType.Picklist));

			// discountcalculationmethod is only added to the metadata for web service version 5.
			// On other versions TryGetInt finds nothing, and the setting falls back to its default
			// of 0.
			if (config.Settings.CrmWebServiceVersion == 5)
			{
				meta.Add(new MetaProperty("discountcalculationmethod", CrmType.Picklist));
			}

			ServerEntity serverEntity = null;

			if (config.Settings.CrmWebServiceVersion == 5) // CRM2011 - use fetch because organizationid=ID and organization.id=ID are invalid in fetches
			{
				var fetchConfig = new FetchRequestParams { FindProperty = meta.FindProperty };
				string fetch = @"<fetch><entity name='organization'><all-attributes/></entity></fetch>";

				serverEntity = m_service.ExecuteFetch(fetch, fetchConfig).FirstOrDefault(); // we can get only one record
			}
			else // CRM 4 - use regular retrieveMultiple
			{
				Fetch fetch = new Fetch(meta);
				fetch.Entity.AddAttributes();
				fetch.Entity.Filter.Where("organizationid", config.Settings.OrganizationId);
				serverEntity = m_service.ExecuteFetch(meta, fetch).FirstOrDefault();
			}

			if (serverEntity != null)
			{
				var settings = config.Settings;
				// Each value is range-checked against its own maximum, so an unexpected server
				// value is replaced by the default and not stored.
				settings.CurrencyDecimalPrecision = GetValueOrDefault(serverEntity, "pricingdecimalprecision", 4, 2);
				settings.CurrencyDisplayOption = GetValueOrDefault(serverEntity, "currencydisplayoption", 1, 0);
				settings.CurrencyFormatCode = GetValueOrDefault(serverEntity, "currencyformatcode", 3, 0);
				settings.FullNameConventionCode = GetValueOrDefault(serverEntity, "fullnameconventioncode", 7, 1);
				settings.DiscountCalculationMethod = GetValueOrDefault(serverEntity, "discountcalculationmethod", 1, 0);
			}

			QueryUserSettings();
		}

		/// <summary>
		/// Returns the integer column when it lies in 0..max inclusive, and defaultValue otherwise.
		/// Example: pricingdecimalprecision of 6 with max 4 yields 2; a missing column also yields
		/// 2.
		/// </summary>
		static int GetValueOrDefault(ServerEntity serverEntity, string name, int max, int defaultValue)
		{
			var valueOrDefault = defaultValue;
			var value = serverEntity.TryGetInt(name);
			if (value != null && value.Value >= 0 && value.Value <= max)
			{
				valueOrDefault = value.Value;
			}
			return valueOrDefault;
		}

		/// <summary>
		/// Reads the user's default currency from usersettings, then the full name and email from
		/// systemuser. Both queries filter on Settings.SystemUserId.
		/// </summary>
		void QueryUserSettings()
		{
			var metaUser = new MetaEntity("usersettings", "systemuserid");
			metaUser.Add(new MetaProperty("systemuserid", CrmType.PrimaryKey));
			metaUser.Add(new MetaProperty("transactioncurrencyid", CrmType.UniqueIdentifier));

			Fetch fetchUser = new Fetch(metaUser);
			fetchUser.Entity.AddAttributes();
			fetchUser.Entity.Filter.Where("systemuserid", m_config.Settings.SystemUserId);

			// The currency is cleared first, so a user with no usersettings row or no currency
			// does not keep a value from an earlier sync.
			m_config.Settings.UserDefaultCurrencyId = null;

			object lookup;
			var row = m_service.ExecuteFetch(metaUser, fetchUser).FirstOrDefault();
			if (row != null)
			{
				if (row.TryGetValue("transactioncurrencyid", out lookup))
				{
					m_config.Settings.UserDefaultCurrencyId = (Guid)lookup;
				}
			}

			metaUser = new MetaEntity("systemuser", "systemuserid");
			metaUser.Add(new MetaProperty("systemuserid", CrmType.PrimaryKey));
			metaUser.Add(new MetaProperty("fullname", CrmType.String));
			metaUser.Add(new MetaProperty("internalemailaddress", CrmType.String));

			fetchUser = new Fetch(metaUser);
			fetchUser.Entity.AddAttributes();
			fetchUser.Entity.Filter.Where("systemuserid", m_config.Settings.SystemUserId);

			// Name and email are only overwritten when the row has them; otherwise the earlier
			// values stay in Settings.
			row = m_service.ExecuteFetch(metaUser, fetchUser).FirstOrDefault();
			if (row != null)
			{
				if (row.TryGetValue("fullname", out lookup))
				{
					m_config.Settings.SystemUserName = (string)lookup;
				}

				if (row.TryGetValue("internalemailaddress", out lookup))
				{
					m_config.Settings.SystemUserEmail = (string)lookup;
				}
			}
		}

		#region Xrm
		/// <summary>
		/// Permission path for the Xrm service. It needs minor version 5 or later, adds team roles
		/// from minor version 7, and treats an administrator role as full access to every entity.
		/// </summary>
		void QueryXrmUserPrivileges()
		{
			if (m_config.Settings.CrmWebServiceMinorVersion >= 5)
			{
				var systemUserId = m_config.Settings.SystemUserId;

				IEnumerable<Guid> teams = null;
				// Teams Support
				if (m_config.Settings.CrmWebServiceMinorVersion >= 7)
				{
					// QueryXrmUserTeams returns null on failure, and QueryXrmUserRoles then skips
					// team roles and uses only the direct roles.
					teams = QueryXrmUserTeams(systemUserId);
				}

				Dictionary<Guid, string> roles = QueryXrmUserRoles(systemUserId, teams);

				// Actual permissions
				var sb = new StringBuilder();
				foreach (var kv in roles)
				{
					sb.Append("<value>").Append(kv.Key).Append("</value>");
				}

				string roleIds = sb.ToString();
				// With no roles the method returns before touching entity permissions or user
				// roles in Metadata, and without logging the no-results warning.
				if (roleIds.Length == 0)
				{
					return;
				}

				sb = new StringBuilder();
				// The marker value is sent alongside the entity names so the same query also
				// reports whether the user holds an administrator privilege.
				sb.Append("<value>#Administrator</value>");
				foreach (MetaEntity me in Metadata.Entities.Values)
				{
					sb.Append("<value>");
					sb.Append(me.Name);
					sb.Append("</value>");
				}
				string entities = sb.ToString();

				var dict = new Dictionary<string, uint>(); // entity name => permission mask

				var tickCount = Environment.TickCount;

				try
				{
					var metaPriv = new MetaEntity("roleprivileges", "id");
					metaPriv.Add(new MetaProperty("id", CrmType.PrimaryKey));
					metaPriv.Add(new MetaProperty("name", CrmType.String));
					metaPriv.Add(new MetaProperty("privilegedepth", CrmType.Integer));
					metaPriv.Add(new MetaProperty("accessright", CrmType.Integer));

					string fetch = string.Format(@"<fetch mapping='logical'>
		<entity name='roleprivileges'>
			<attribute name='name' />
			<attribute name='accessright' />
			<attribute name='privilegedepth' />
			<filter type='and'>
				<condition attribute='roleid' operator='in'>{0}</condition>
				<condition attribute='name' operator='in'>{1}</condition>
			</filter>
		</entity>
	</fetch>", roleIds, entities);

					var rows = ExecuteFetch(metaPriv, fetch);
					// If any row carries the administrator name, every configured entity gets the
					// same fixed mask and the per-row parsing is skipped.
					if (rows.FirstOrDefault(dr => dr.ContainsKey("name") && string.Compare((string)dr["name"], "#Administrator", StringComparison.OrdinalIgnoreCase) == 0) != null) // is administrator
					{
						foreach (MetaEntity me in Metadata.Entities.Values)
						{
							dict[me.Name] = 0x88888888u;
						}
					}
					else
					{
						foreach (ServerEntity row in rows)
						{
							string name = null;

							var privilegeDepth = row.TryGetInt("privilegedepth") ?? 0;
							var accessRight = row.TryGetInt("accessright") ?? 0;

							object val = null;
							// A row without a string name still reaches ParsePrivilege, with a
							// null name.
							if (row.TryGetValue("name", out val) && val is string)
							{
								name = (string)val;
							}

							ParsePrivilege(dict, name, accessRight, privilegeDepth);
						}
					}
				}
				catch (Exception exception)
				{
					LogException("QueryXrmUserPrivileges", exception);
				}

				if (dict.Count > 0)
				{
					// The null first argument and the name-keyed dict select the overload that
					// stores permissions by entity name rather than by object type code.
					Metadata.UpdateEntityPermissions(null, dict);
				}
				else
				{
					Log("WARN: Permission query returned no results!\n");
				}

				if (SyncEngineSetup.DetailLogs)
				{
					string roleList = string.Empty;
					foreach (string roleName in roles.Values)
					{
						roleList += " '" + roleName + "'";
					}
					LogDetails("RoleList =" + roleList);
					LogDetails("UserPrivileges=" + (Environment.TickCount - tickCount) + "ms");
				}

				Metadata.UpdateUserRoles(roles);
			}
			else if (m_config.FileExists("EntityPermission.txt"))
			{
				m_config.DeleteFile("EntityPermission.txt");
			}
		}

		/// <summary>
		/// Returns the user's team ids and also stores them in Settings.Teams. It uses the
		/// XrmService call when the minor version reaches Uploader_Retrys, and a teammembership
		/// fetch otherwise. Any exception, including a failed cast of m_service, is logged and
		/// yields null.
		/// </summary>
		IEnumerable<Guid> QueryXrmUserTeams(Guid systemUserId)
		{
			try
			{
				var teams = new List<Guid>();

				if (m_config.Settings.CrmWebServiceMinorVersion >= Uploader_Retrys)
				{
					teams.AddRange(((WebService.Xrm.XrmService)m_service).QueryUserTeams(systemUserId));
				}
				else
				{
					string format = @"<fetch mapping='logical'>
<entity name='teammembership'>
	<attribute name='id'/>
	<attribute name='teamid'/>
	<filter type='and'>
		<condition attribute='systemuserid' operator='eq' value='{0}'/>
	</filter>
</entity>
</fetch>
";
					var metaEntity = new MetaEntity("teammembership", "id");
					metaEntity.Add(new MetaProperty("id", CrmType.PrimaryKey));
					metaEntity.Add(new MetaProperty("systemuserid", CrmType.Lookup));
					metaEntity.Add(new MetaProperty("teamid", CrmType.Lookup));

					foreach (ServerEntity serverEntity in ExecuteFetch(metaEntity, string.Format(format, systemUserId)))
					{
						object lookup;
						if (serverEntity.TryGetValue("teamid", out lookup))
						{
							teams.Add((Guid)lookup);
						}
					}
				}

				m_config.Settings.Teams = teams;

				return teams;
			}
			catch (Exception exception)
			{
				LogException("QueryXrmUserTeams", exception);
				return null;
			}
		}

		/// <summary>
		/// Maps each role id to its display label, first for roles held directly, then for roles of
		/// the given teams. Labels come from the "roleidLabel" column that retrieveLabels adds, and
		/// an empty string is used when it is absent.
		/// </summary>
		Dictionary<Guid, string> QueryXrmUserRoles(Guid systemUserId, IEnumerable<Guid> teams)
		{
			var dictRoleToName = new Dictionary<Guid, string>();

			int tickCount = Environment.TickCount;

			#region Get user's roles
			var metaEntity = new MetaEntity("systemuser_role", "roleid", null, 0, 0, 0);
			metaEntity.Add(new MetaProperty("roleid", CrmType.Lookup));

			string fetch = string.Format(@"<fetch mapping='logical'>
		<entity name='systemuser_role'>
			<attribute name='roleid'/>
			<filter type='and'> <condition attribute='systemuserid' operator='eq' value='{0}'/> </filter>
		</entity>
	</fetch>", systemUserId);

			foreach (ServerEntity serverEntity in m_service.ExecuteFetch(fetch, false, Uploader_GetWriteAccess_Timeout, int.MaxValue, 0, metaEntity.FindProperty, retrieveLabels: true))
			{
				object val;
				if (serverEntity.TryGetValue("roleid", out val) && val is Guid)
				{
					dictRoleToName[(Guid)val] = serverEntity.ContainsKey("roleidLabel") ? (string)serverEntity["roleidLabel"] : string.Empty;
				}
			}

			LogDetails("UserRoles=" + dictRoleToName.Count + "; " + (Environment.TickCount - tickCount) + "ms");
			#endregion

			if (teams != null)
			{
				try
				{
					#region Get roles asigned to user's teams
					StringBuilder sb = new StringBuilder();
					foreach (var teamId in teams)
					{
						sb.Append("<value>");
						sb.Append(teamId);
						sb.Append("</value>");
					}
					string includedTeamIds = sb.ToString();

					// Skips the team role query when the team list is empty, because an
					// in-condition without values would be sent otherwise.
					if (includedTeamIds.Length > 0)
					{
						tickCount = Environment.TickCount;

						metaEntity = new MetaEntity("teamroles", "roleid", null, 0, 0, 0);
						metaEntity.Add(new MetaProperty("roleid", CrmType.Lookup));

						fetch = string.Format(@"<fetch mapping='logical'>
		<entity name='teamroles'>
			<attribute name='roleid'/>
			<filter type='and'> <condition attribute='teamid' operator='in'>{0}</condition> </filter>
		</entity>
	</fetch>", includedTeamIds);

						// The count before the team rows is used for the same New/Duplicates split
						// as in QueryCrm5UserRoles; a team role already held directly only has its
						// label rewritten.
						var userRoleCount = dictRoleToName.Count;
						var counter = 0;

						foreach (ServerEntity serverEntity in m_service.ExecuteFetch(fetch, false, Uploader_GetWriteAccess_Timeout, int.MaxValue, 0, metaEntity.FindProperty, retrieveLabels: true))
						{
							object val;
							if (serverEntity.TryGetValue("roleid", out val) && val is Guid)
							{
								counter++;
								dictRoleToName[(Guid)val] = serverEntity.ContainsKey("roleidLabel") ? (string)serverEntity["roleidLabel"] : string.Empty;
							}
						}

						var teamRolesNew = dictRoleToName.Count - userRoleCount;
						LogDetails("TeamRoles: New=" + teamRolesNew + "/Duplicates=" + (counter - teamRolesNew) + "; " + (Environment.TickCount - tickCount) + "ms");
					}
					#endregion
				}
				catch (System.Net.RenvarenSoapException ex)
				{
					// Up to minor version 19, a fault saying teamroles is missing from the server
					// metadata is read as "team roles not supported". The method then returns the
					// roles collected so far; any other fault is rethrown.
					if (m_config.Settings.CrmWebServiceMinorVersion <= 19)
					{
						var exMsg = ex.GetExtendedMessage(true);
						if (!string.IsNullOrEmpty(exMsg) && exMsg.Contains("Reason=KeyNotFoundException") && exMsg.Contains("teamroles") && exMsg.Contains("metadata"))
						{
							LogDetails("Ignoring: Team roles not supported by the server!");
							return dictRoleToName;
						}
					}

					throw ex;
				}
			}

			return dictRoleToName;
		}

		/// <summary>
		/// Loads organization settings for the Xrm service, then calls QueryXrmUserSettings. It
		/// must run first, because the user's own currency, when present, then replaces the
		/// organization base currency set here.
		/// </summary>
		void QueryXrmOrganization()
		{
			var config = m_config;

			config.Settings.UserDefaultCurrencyId = null;

			MetaEntity meta = new MetaEntity("organization", "id", "name");
			meta.Add(new MetaProperty("id", CrmType.PrimaryKey));
			meta.Add(new MetaProperty("currencydecimalprecision", CrmType.Integer));
			meta.Add(new MetaProperty("currencydisplayoption", CrmType.Picklist));
			meta.Add(new MetaProperty("fullnameconventioncode", CrmType.Picklist));
			meta.Add(new MetaProperty("basetransactioncurrencyid", CrmType.UniqueIdentifier));
			if (config.Settings.CrmWebServiceMinorVersion >= Uploader_Retrys)
			{
				meta.Add(new MetaProperty("isauditenabled", CrmType.Boolean));
			}

			Fetch fetch = new Fetch(meta);
			fetch.Entity.AddAttributes();
			fetch.Entity.Filter.Where("id", config.Settings.OrganizationId);

			ServerEntity serverEntity = m_service.ExecuteFetch(meta, fetch).FirstOrDefault();
			if (serverEntity != null)
			{
				int? value = serverEntity.TryGetInt("currencydecimalprecision");
				// Unlike GetValueOrDefault, an out-of-range or missing value leaves the current
				// setting unchanged, with no default written.
				if (value != null && value.Value >= 0 && value.Value <= 4)
				{
					config.Settings.CurrencyDecimalPrecision = value.Value;
				}

				value = serverEntity.TryGetInt("currencydisplayoption");
				if (value != null && value.Value >= 0 && value.Value <= 1)
				{
					config.Settings.CurrencyDisplayOption = value.Value;
				}

				value = serverEntity.TryGetInt("fullnameconventioncode");
				if (value != null && value.Value >= 0 && value.Value <= 7)
				{
					config.Settings.FullNameConventionCode = value.Value;
				}

				object lookup;
				if (serverEntity.TryGetValue("basetransactioncurrencyid", out lookup))
				{
					config.Settings.UserDefaultCurrencyId = (Guid)lookup;
				}

				// Audit is on only when the column exists and is exactly boolean true. It is only
				// requested from the Uploader_Retrys minor version on; before that it is always
				// false.
				config.Settings.IsDatabaseAuditEnabled = serverEntity.TryGetValue("isauditenabled", out lookup) && true.Equals(lookup);
			}

			QueryXrmUserSettings();
		}

		/// <summary>
		/// From minor version 5 on, overrides the default currency with the user's
		/// transactioncurrencyid and sets the user's name and email. Missing columns keep the
		/// values already in Settings.
		/// </summary>
		void QueryXrmUserSettings()
		{
			var config = m_config;

			if (config.Settings.CrmWebServiceMinorVersion >= 5)
			{
				MetaEntity metaUser = new MetaEntity("systemuser", "id");
				metaUser.Add(new MetaProperty("id", CrmType.PrimaryKey));
				metaUser.Add(new MetaProperty("transactioncurrencyid", CrmType.UniqueIdentifier));
				metaUser.Add(new MetaProperty("name", CrmType.String));
				metaUser.Add(new MetaProperty("internalemailaddress", CrmType.String));

				Fetch fetchUser = new Fetch(metaUser);
				fetchUser.Entity.AddAttributes();
				fetchUser.Entity.Filter.Where("id", config.Settings.SystemUserId);

				object lookup;
				var row = m_service.ExecuteFetch(metaUser, fetchUser).FirstOrDefault();
				if (row != null)
				{
					if (row.TryGetValue("transactioncurrencyid", out lookup))
					{
						config.Settings.UserDefaultCurrencyId = (Guid)lookup;
					}

					if (row.TryGetValue("name", out lookup))
					{
						config.Settings.SystemUserName = (string)lookup;
					}

					if (row.TryGetValue("internalemailaddress", out lookup))
					{
						config.Settings.SystemUserEmail = (string)lookup;
					}
				}
			}
		}
		#endregion

		/// <summary>
		/// Resets cached metadata, all permissions and the shared-object map, then reloads them
		/// from Salesforce when permission sync is supported. When it is not supported, permissions
		/// stay wiped and the share map stays null.
		/// </summary>
		void UpdateSalesforcePermissions()
		{
			Metadata.ClearCache();
			Metadata.WipePermissions();

			// Cleared before the call so GetSalesforceShareMap returns null, not a stale map, if
			// permission sync is unsupported or the call throws.
			g_sharedObjects = null;

			if (SalesforceMetadata.IsSupportedSyncPermissions)
			{
				Dictionary<string, uint> entityPermissions;
				Dictionary<string, Dictionary<string, uint>> fieldPermissions;
				((SalesforceService)m_service).GetLoggedUserPermissions(out entityPermissions, out fieldPermissions, out g_sharedObjects);
				// Field permissions are applied only when entity permissions came back; with no
				// entity permissions the field results are ignored.
				if (entityPermissions.Count > 0)
				{
					Metadata.UpdateEntityPermissions(null, entityPermissions);
					if (fieldPermissions.Count > 0)
					{
						Metadata.UpdateFieldPermissions(fieldPermissions);
					}
					else
					{
						Log("WARN: Permission query returned no results for fields!\n");
					}
				}
				else
				{
					Log("WARN: Permission query returned no results for entities!\n");
				}
			}
		}

		/// <summary>
		/// Returns the shared-object map from the last UpdateSalesforcePermissions run; it is null
		/// before that run or when permission sync is unsupported.
		/// </summary>
		public static Dictionary<string, string> GetSalesforceShareMap()
		{
			return g_sharedObjects;
		}
	}
}
