/*
 * Models a lightweight pointer to an entity record (Id, entity name and primary name) and supplies
 * the database lookups that fill in primary names. A Reference either gets its name at
 * construction or, when built lazily, loads it on the first PrimaryName read through
 * LoadEntityPrimaryName. LoadEntityPrimaryNames batches lookups for many references by grouping
 * them per entity and issuing IN queries, and falls back to one query per record for small sets.
 * Lookups that find nothing go through GetFallbackEntityPrimaryName. ReferenceExtensions adds
 * equality by Id, a text format and loading of a full DynamicEntity.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Data;
using System.Text;

using Renvaren.Data;
using Renvaren.Common;
using MobileCrm.Data.FetchXml;
using MobileCrm.Data.WebService.Salesforce;

namespace MobileCrm.Data
{
	public class Reference : IReference
	{
		#region members
		/// <summary>
		/// Resolved from Metadata.Entities on every access rather than cached.
		/// </summary>
		public MetaEntity Meta { 
			get { return Metadata.Entities[this.EntityName]; } 
		}

		public Guid Id { 
			get; 
			private set; 
		}

		public string EntityName {
			get; 
			private set; 
		}

		/// <summary>
		/// HasUndefinedPrimaryName compares against this exact instance, so a separately built
		/// string with the same text does not count as undefined.
		/// </summary>
		public static readonly string UnknownPrimaryName = "Unknown";

		private string m_primaryName;
		public string PrimaryName {
			get
			{
				// The flag is cleared before the lookup, so it runs once per reference; the name
				// given at construction is passed as the fallback when the database has no value.
				if (m_lazyLoadName)
				{
					m_lazyLoadName = false;
					m_primaryName = LoadEntityPrimaryName(this.Id, this.EntityName, m_primaryName);
				}
				return m_primaryName;
			}
			private set
			{
				m_primaryName = value;
			}
		}

		/// <summary>
		/// Checks to see if an entity record exists.
		/// </summary>
		/// <param name="id">Record's Id</param>
		/// <param name="entityName">Record's Entity name</param>
		/// <param name="db">(optional) Database instace. If omitted, Renvaren.Data.Database.Instance will be used.</param>
		/// <returns>True if the record exist, false if it doesn't</returns>
		public static bool RecordExists(Guid id, string entityName, IDatabase db = null)
		{
			MetaEntity entityMeta;
			// Empty or unknown entity names return false without touching the database.
			if (string.IsNullOrEmpty(entityName) || !Metadata.Entities.TryGetValue(entityName, out entityMeta))
				return false;

			if (db == null)
				db = Database.Instance;

			// Only the Id is a query parameter; the table and key names come from metadata, and
			// any matching row yields a non-null scalar.
			object record = db.ExecuteSingleScalar(
                "SELECT 1 FROM [" + entityMeta.Name + "] WHERE [" + entityMeta.PrimaryKeyName + "]=?",
				id
			);
			return (record != null);
		}

		/// <summary>
		/// Reads the primary field from the entity's table when metadata names one and the scalar
		/// is non-null; otherwise the fallback chain decides. Example: an account with no row and
		/// fallback "Acme" gives "Acme".
		/// </summary>
		public static string LoadEntityPrimaryName(Guid id, string entityName, string fallback = null, IDatabase db = null)
		{
			string result = null;
			MetaEntity entityMeta;
			if (!string.IsNullOrEmpty(entityName) && Metadata.Entities.TryGetValue(entityName, out entityMeta)
				&& !string.IsNullOrEmpty(entityMeta.PrimaryFieldName))
			{
				if (db == null)
					db = Database.Instance;

                string query = new StringBuilder(100)
                    .Append("SELECT [").Append(entityMeta.PrimaryFieldName).Append("] FROM [")
                    .Append(entityMeta.Name).Append("] WHERE [").Append(entityMeta.PrimaryKeyName).Append("]=?")
                    .ToString();

				object objName = db.ExecuteSingleScalar(query, id);
				if (objName != null)
					result = objName.ToString();
			}
			
			if (result == null)
				result = GetFallbackEntityPrimaryName(id, entityName, fallback, db);
			
			return result;
		}

		/// <summary>
		/// Precedence: the signed-in user's name for their own systemuser record outside external
		/// mode (or "User" when that name is null), then a non-empty fallback, then
		/// UnknownPrimaryName.
		/// </summary>
		static string GetFallbackEntityPrimaryName (Guid id, string entityName, string fallback, IDatabase db)
		{ 
			if (entityName == "systemuser")
			{
				var login = Configuration.Instance.Settings;
				if (id == login.SystemUserId && !login.IsExternalMode)
					return login.UserName ?? "User";
			}

			// check given parameter first and use it
			if (!string.IsNullOrEmpty(fallback))
				return fallback;

			// at last, check static UnknownPrimaryName
			return UnknownPrimaryName;
		}

		bool m_lazyLoadName;
		public bool HasUndefinedPrimaryName { get { return m_primaryName == null || object.ReferenceEquals(m_primaryName, UnknownPrimaryName); } }

		/// <summary>
		/// Two or fewer references are looked up one by one. Otherwise the references with
		/// undefined names are bucketed by EntityName through a linear search over the buckets, and
		/// each bucket loads its names itself; references that already have a name are left alone.
		/// </summary>
		public static void LoadEntityPrimaryNames(ICollection<Reference> refs, IDatabase db)
		{
			if (refs.Count <= 2)
			{
				foreach (var reference in refs)
				{
					if (reference.HasUndefinedPrimaryName)
					{
						reference.m_primaryName = LoadEntityPrimaryName(reference.Id, reference.EntityName, null, db);
					}
				}
				return;
			}
			var entitiesRefsSets = new List<EntityRefsSet>();
			foreach (var reference in refs)
			{
				if (reference.HasUndefinedPrimaryName)
				{
					string entityName = reference.EntityName;
					EntityRefsSet refsSet = null;
					foreach (var set in entitiesRefsSets)
					{
						if (set.entityName == entityName)
						{
							refsSet = set;
							break;
						}
					}
					if (refsSet == null)
					{
						refsSet = new EntityRefsSet(entityName);
						entitiesRefsSets.Add(refsSet);
					}
					refsSet.references.Add(reference);
				}
			}
			foreach (var refsSet in entitiesRefsSets)
			{
				refsSet.LoadEntityPrimaryNames(db);
			}
		}

		/// <summary>
		/// Collects the references of one entity so their names can be fetched with IN queries.
		/// </summary>
		class EntityRefsSet
		{
			public string entityName;
            public List<Reference> references;

			public EntityRefsSet(string entityName)
			{
				this.entityName = entityName;
				this.references = new List<Reference>();
			}

			internal void LoadEntityPrimaryNames(IDatabase db)
			{
				MetaEntity entityMeta;
				// Small buckets, unknown entities and entities without a primary field use one
				// query per reference.
				if (references.Count <= 2 || !Metadata.Entities.TryGetValue(entityName, out entityMeta) || string.IsNullOrEmpty(entityMeta.PrimaryFieldName))
				{
					foreach (var reference in references)
					{
						reference.m_primaryName = LoadEntityPrimaryName(reference.Id, reference.EntityName, null, db);
					}
					return;
				}

				const int defaultLoadSize = 300;
				for (int i = 0; i < references.Count; i += defaultLoadSize)
				{
					// Batches hold 300 Ids; when fewer than 150 would remain after a batch, its
					// end is moved to the last reference. Example: 500 references give batches of
					// 300 and 200.
					int last = i + defaultLoadSize;
					if (last > references.Count)
						last = references.Count;
					else if (references.Count - last < (defaultLoadSize / 2))
						last = references.Count;
					List<object> queryParams = null;
                    StringBuilder query = new StringBuilder("SELECT [")
						.Append(entityMeta.PrimaryKeyName).Append("], [")
						.Append(entityMeta.PrimaryFieldName).Append("] FROM [")
						.Append(entityName).Append("] WHERE ").Append(entityMeta.PrimaryKeyName).Append(" IN(");
					int lastRef = last - 1;
					// Each Id is inlined as an X'...' blob literal by DataConvert.SerializeGuid,
					// so queryParams stays null; the last Id closes with a quote instead of
					// opening another literal.
					query.Append("X'");
					for (int j = i; j < last; j++)
					{
						Guid id = references[j].Id;
						DataConvert.SerializeGuid(query, id);
						query.Append(j == lastRef ? "'" : "',X'");
					}
					query.Append(')');

					// Rows with a NULL primary field are skipped, so those Ids, like Ids with no
					// row, get the fallback name below.
					var queryResults = new Dictionary<Guid, string>();
					string queryString = query.ToString();
					using (var rd = db.ExecuteReader(queryString, CommandBehavior.Default, queryParams))
					{
						while (rd.Read())
						{
							object name = rd.GetValue(1);
							if (name != DBNull.Value)
							{
								queryResults[rd.GetGuid(0)] = (string)name;
							}
						}
					}

					for (int j = i; j < last; j++)
					{
						Reference reference = references[j];
						Guid id = reference.Id;
						string name;
						if (queryResults.TryGetValue(id, out name))
						{
							reference.m_primaryName = name;
						}
						else
						{
							reference.m_primaryName = Reference.GetFallbackEntityPrimaryName(id, entityName, null, db);
						}
					}
				}
			}
		}

		/// <summary>
		/// Builds a descriptive label for attachment-like records: the file name, else the primary
		/// name, else the Id, as [entity, name], followed by " -&gt; [parentEntity, parentName]"
		/// when a parent is set. Other entities, a SharePoint doc with no row, and any exception
		/// end in the plain [entity, primaryName] label.
		/// </summary>
		public static string GetLongDocName(IDatabase db, Guid recordId, string entityName)
		{
			try
			{
				var login  = Configuration.Instance.Settings;
				bool isConnectedToSalesforce = login.IsConnectedToSalesforce;
				bool isBasicVersion = login.CrmWebServiceVersion == 1000;

				var meta = Metadata.Entities[entityName];
				// Annotations and mime attachments always take this path; Salesforce quote
				// documents and attachments do only while connected to Salesforce.
				if (entityName == "annotation" || entityName == "activitymimeattachment" || isConnectedToSalesforce && (entityName == "sf_quotedocument" || entityName == "sf_attachment"))
				{
					string name = null;
					string fileNameAttribute = Metadata.GetFileNameProperty(meta);
					// The file-name column is queried only if the entity's metadata has it.
					if (meta[fileNameAttribute] != null)
					{
						using (var rd = db.ExecuteReader("SELECT "+ fileNameAttribute +" FROM " + entityName + " WHERE " + meta.PrimaryKeyName + "=?", recordId))
						{
							if (rd.Read())
								name = rd.GetSafeString(0);
						}
					}
					if(string.IsNullOrEmpty(name))
						name = LoadEntityPrimaryName(recordId, entityName, recordId.ToString(), db);
					name = "[" + entityName + ", " + name + "]";

					var parentAttribute = Metadata.GetAttachmentParentProperty(meta);
					// Version 1000 keeps the parent's entity name in the parent column name plus
					// "Target"; other versions read objecttypecode.
					var entityTypeAttribute = isBasicVersion ? parentAttribute + "Target" : "objecttypecode";
					var query = "SELECT " + parentAttribute + ", "+ entityTypeAttribute+" FROM " + entityName + " WHERE " + meta.PrimaryKeyName + "=?";
					using (var rd = db.ExecuteReader(query, recordId))
					{
						if (rd.Read())
						{
							Guid? parentId = rd.GetSafeGuid(0);
							if (parentId.HasValue)
							{
								string parentEntityName = rd.GetSafeString(1);
								string parentName = "[" + parentEntityName + ", " + LoadEntityPrimaryName(parentId.Value, parentEntityName, parentId.Value.ToString(), db) + "]";
								name += " -> " + parentName;
							}
						}
					}

					return name;
				}
				else if (entityName == "renvaren_sharepointdoc")
				{
					// renvaren_source, renvaren_filename, renvaren_regardingId
					using (var rd = db.ExecuteReader("SELECT renvaren_filename, renvaren_regardingid, renvaren_regardingidTarget, renvaren_source FROM renvaren_sharepointdoc WHERE renvaren_sharepointdocid=?", recordId))
					{
						if (rd.Read())
						{
							string name = rd.GetSafeString(0);
							// Column 3 is cast to CloudStorageSource and its name prefixes the
							// label; a null file name is replaced by the record Id.
							name = ((Integration.CloudStorageSource)rd.GetInt32(3)).ToString() + " doc " + (name ?? recordId.ToString());

							Guid? parentId = rd.GetSafeGuid(1);
							if (parentId.HasValue)
							{
								string parentEntityName = rd.GetSafeString(2);
								string parentName = "[" + parentEntityName + ", " + LoadEntityPrimaryName(parentId.Value, parentEntityName, parentId.Value.ToString(), db) + "]";
								name += " -> " + parentName;
							}
							return name;
						}
					}
				}
			}
			catch (Exception)
			{
				// just try to load the name from meta
			}

			// Example: an account with no matching row yields "[account, <record id>]", because
			// the Id text is the fallback.
			return "[" + entityName + ", " + LoadEntityPrimaryName(recordId, entityName, recordId.ToString(), db) + "]";
		}
		#endregion

		#region constructors
		public Reference(Guid id, string entityName, string displayName)
			: this(id, entityName, displayName, false)
		{
		}

		/// <summary>
		/// A reference whose primary name is loaded on first read.
		/// </summary>
		public Reference(Guid id, string entityName)
			: this(id, entityName, null, true)
		{
		}

		/// <summary>
		/// An empty entity name becomes "unknown". Eager references with no display name get
		/// UnknownPrimaryName; lazy ones keep displayName, possibly null, as the fallback for the
		/// first read.
		/// </summary>
		public Reference(Guid id, string entityName, string displayName, bool lazyLoadName)
		{
            if (string.IsNullOrEmpty(entityName))
				entityName = "unknown";
            if (!lazyLoadName && string.IsNullOrEmpty(displayName))
				displayName = UnknownPrimaryName;

			this.Id = id;
			this.EntityName = entityName;
			this.PrimaryName = displayName;
			m_lazyLoadName = lazyLoadName;
		}
		#endregion

		/// <summary>
		/// Equality looks only at Id, ignores EntityName and accepts any IReference; GetHashCode
		/// hashes the same Id so the two stay consistent.
		/// </summary>
		public override bool Equals(object obj)
		{
			return ReferenceExtensions.Compare(this, obj);
		}

		public override int GetHashCode()
		{
			return this.Id.GetHashCode();
		}

		public override string ToString()
		{
			// Reading PrimaryName can trigger the lazy load, so ToString may query the database.
			return this.PrimaryName;
		}

		#region static methods
	    /// <summary>
	    /// Column-name helpers: a lookup column "parentid" has companions "parentidTarget",
	    /// "parentidLabel" and "parentidName".
	    /// </summary>
	    public static string GetLogicalNameColumn(string referenceId)
	    {
	        return referenceId + "Target";
	    }

	    public static string GetRefLabelColumn(string referenceId)
	    {
	        return referenceId + "Label";
	    }

	    public static string GetPrimaryNameColumn(string referenceId)
	    {
	        return referenceId + "Name";
	    }

	    /// <summary>
	    /// Round-trips JSON through ReferenceJsonSerializer; success receives the re-serialized
	    /// constructor text, while failure receives the exception message, or "Invalid entity
	    /// object" when no entity name was found.
	    /// </summary>
	    public static void ExportToJSON(string jsonData, Action<string> successCallback, Action<string> failureCallback)
	    {
			string errorDescription;
			try
			{
				var crmEntity = ReferenceJsonSerializer.DeserializeFromJSON(jsonData);
				if (crmEntity != null)
				{
					successCallback(ReferenceJsonSerializer.SerializeToJSON(crmEntity));
					return;
				}
				errorDescription = "Invalid entity object";
			}
			catch (Exception ex)
			{
				errorDescription = ex.Message;
            }
            failureCallback(errorDescription);
		}
		
        /// <summary>
        /// converts back from text
        /// </summary>
		public static IReference ParseText(string x, bool lazyLoad = false)
		{
            // Expects "entity,id,name" with ',' or ':' as separators; the name is everything after
            // the second separator, so "account,<guid>,Acme, Inc" gives the name "Acme, Inc".
            if (string.IsNullOrEmpty(x))
                return null;

            int firstSep = x.IndexOfAny(AllowedSeparators);
            int secondSep = x.IndexOfAny(AllowedSeparators, firstSep + 1);
            // Fewer than two separators yield null rather than an exception.
            if (firstSep < 0 || secondSep < 0)
                return null;
            string idAsString = x.Substring(firstSep + 1, secondSep - firstSep-1);
            Guid id;
            if (!Guid.TryParse(idAsString, out id))
            {
                // Non-Guid ids that pass the Salesforce id check are normalized and mapped to a
                // Guid; anything else throws FormatException.
                if (SalesforcePropertyMetadata.IsValueSalesforceId(idAsString))
                {
                    string normalizedSfId = SalesforcePropertyMetadata.NormalizeSalesforceId(idAsString);
                    if (_sfIdConverter == null)
                        _sfIdConverter = new SalesforceIdConverter();
                    id = _sfIdConverter.ToGuid(normalizedSfId);
                }
                else
                    throw new FormatException("The reference identifier '" + idAsString + "' is not in correct format.");
            }
            return new Reference(id, x.Substring(0, firstSep), x.Substring(secondSep + 1), lazyLoad);
		}

		/// <summary>
		/// Created on first use in ParseText and then shared by later calls.
		/// </summary>
		private static SalesforceIdConverter _sfIdConverter;

        private static readonly char[] AllowedSeparators = { ',', ':' };

		/// <summary>
		/// Two nulls are equal, one null is not; otherwise equality is by Id.
		/// </summary>
		public static bool Compare(IReference ref1, IReference ref2)
		{
			if (ref1 == null && ref2 == null)
				return true;
			if (ref1 == null || ref2 == null)
				return false;
			return ReferenceExtensions.Compare(ref1, ref2);
		}
		#endregion
    }

	public static class ReferenceExtensions
	{
		public static T GetAs<T>(this IReference entity)
			where T: DynamicEntity
		{
			// An entity already of type T that is cloneable is cloned; everything else is
			// reloaded from storage by primary key.
			if (entity is DynamicEntity)
			{
				var cloneable = entity as ICloneable;
				if (cloneable != null && entity is T)
					return (T)cloneable.Clone();
			}
			return DynamicEntity.LoadByPK<T>(entity.Meta, entity.Id);
		}

		public static bool Compare(this IReference entity, object obj)
		{
			var re = obj as IReference;
			// An obj that is not an IReference, including null, is never equal.
			return re != null && entity.Id == re.Id;
		}

        public static bool IsEntityEnabled(this IReference entity)
        {
            return Metadata.IsEntityEnabled(entity.EntityName);
        }

        /// <summary>
        /// Returns the entity reference in the readable text format.
        /// 
        /// <example><code>
        /// account, 00000000-0000-0000-0000-000000000001, Sample Account
        /// </code></example>
        /// </summary>
		public static string ToText(this IReference entity)
        {
            if (entity == null)
                return null;
            // ParseText reads this format back; because the name is the trailing field, commas
            // inside it survive.
            return entity.EntityName + "," + entity.Id.ToString() + "," + entity.PrimaryName;
        }
	}
}
