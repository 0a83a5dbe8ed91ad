/*
 * Extension helpers over ICrmService. Entity operations become build-request-then-execute pairs,
 * FetchXml queries are built for full and incremental synchronization, and local records become
 * writable entities for upload. The fetch overloads funnel into service.ExecuteFetch(string,
 * FetchRequestParams), with page size, distinct and label flags taken from the MetaEntity. Both
 * sync fetch builders finish in CustomizeQuery, which drops the binary content attribute. The
 * four-argument ChangeStatus adds quote steps around the plain status change: setting a quote
 * whose statecode reads 0 to Active, closing its opportunity, and converting it into an order or a
 * revised quote.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;

using Renvaren.Data;
using Renvaren.Common;

using MobileCrm.Data.Logging.Usage;
using MobileCrm.Data.Synchronization;
using MobileCrm.Data.LookupDefinitions;
using System.Runtime.InteropServices;

using MobileCrm.Data.WebService.Crm2011;
using MobileCrm.Data.FetchXml;
using MobileCrm.Data.WebService.Xrm;

namespace MobileCrm.Data.WebService
{
	public static class ICrmServiceHelper
	{
		/// <summary>Create an entity and get its ID.</summary>
		/// <param name="service">The service.</param>
		/// <param name="entity">The entity to create.</param>
		/// <returns>Newly created entity ID.</returns>
		public static Guid Create (this ICrmService service, ICrmWritableEntity entity)
		{
			var request = service.BuildCreateRequest (entity);
			// The cast assumes the create request returns the new ID as a boxed Guid.
			return (Guid)service.ExecuteRequest (request);
		}

		/// <summary>Update an entity.</summary>
		/// <param name="service">The service.</param>
		/// <param name="entity">The entity to update.</param>
		public static void Update (this ICrmService service, ICrmWritableEntity entity)
		{
			var request = service.BuildUpdateRequest (entity);
			service.ExecuteRequest (request);
		}

		/// <summary>Delete an entity.</summary>
		/// <param name="service">The service.</param>
		/// <param name="entityName">The logical name of the entity to delete.</param>
		/// <param name="id">The ID of the entity to delete.</param>
		public static void Delete (this ICrmService service, string entityName, Guid id)
		{
			var request = service.BuildDeleteRequest (entityName, id);
			service.ExecuteRequest (request);
		}

		/// <summary>
		/// State and state name are passed through as given; the overload further down derives them
		/// from metadata.
		/// </summary>
		public static void ChangeStatus (this ICrmService service, string entityName, Guid id, int status, int state, string stateName, Dictionary<string, object> extendedInfo)
		{
			var request = service.BuildChangeStatusRequest (entityName, id, status, state, stateName, extendedInfo);
			service.ExecuteRequest (request);
		}

		public static void UpdateManyToManyReference (this ICrmService service,string entityName, string relationshipName, bool create,
			string attribute1, Guid k1, string target1,
			string attribute2, Guid k2, string target2)
		{
			var request = service.BuildUpdateManyToManyRequest (entityName, relationshipName, create, attribute1, k1, target1, attribute2, k2, target2);
			service.ExecuteRequest (request);
		}

		public static void ChangeOwner (this ICrmService service, string entityName, Guid id, Guid ownerId, object ownerIdTarget)
		{
			var request = service.BuildChangeOwnerRequest (entityName, id, ownerId, ownerIdTarget);
			service.ExecuteRequest (request);
		}

		/// <summary>Fetch large data set usually for downloading and synchronization. Email may be very large.</summary>
		public static int FetchPageSize (this MetaEntity meta)
		{
			// Non-email entities always use 500. For email, the configured size is clamped to
			// 20..500: 10 becomes 20, 1000 becomes 500, and 100 stays 100.
			if (meta.Name != "email")
				return 500;

			int pageSize = Configuration.Instance.Settings.EmailFetchPageSize;
			if (pageSize < 20)
				pageSize = 20;
			else if (pageSize > 500)
				pageSize = 500;

			return pageSize;
		}

		public static IEnumerable<ServerEntity> ExecuteFetch (this ICrmService service, MetaEntity meta, MobileCrm.Data.FetchXml.Fetch fetch)
		{
			var p = new FetchRequestParams ();
			return ExecuteFetch (service, p, meta, fetch);
		}

		public static IEnumerable<ServerEntity> ExecuteFetch (this ICrmService service, FetchRequestParams p, MetaEntity meta, MobileCrm.Data.FetchXml.Fetch fetch)
		{
			// These four fields are overwritten from metadata, whatever the caller set; other
			// fields of p, such as MaxCount or Page, are kept.
			p.FindProperty = meta.FindProperty;
			p.IsDistinct = fetch.CheckNeedsDistinct ();
			p.PageSize = FetchPageSize (meta);
			p.ResolveLabels = (meta.Attributes & MetaEntity.EntityAttributes.ResolveLabels) != 0;

			return service.ExecuteFetch (fetch, p);
		}

		/// <summary>
		/// Moves Count and Page out of the XML into p.MaxCount and p.Page so the service does the
		/// paging. It then serializes and puts both values back, which leaves the caller's Fetch
		/// object unchanged. For example, Count "50" becomes MaxCount 50, and the XML carries no
		/// count.
		/// </summary>
		static string SerializeFetchQuery (MobileCrm.Data.FetchXml.Fetch fetch, FetchRequestParams p)
		{
			string oldCount = fetch.Count;
			if(!string.IsNullOrEmpty(oldCount))
			{
				p.MaxCount = int.Parse (fetch.Count, NumberFormatInfo.InvariantInfo);
				fetch.Count = null;
			}

			string oldPage = fetch.Page;
			if (!string.IsNullOrEmpty (fetch.Page))
			{
				p.Page = int.Parse (fetch.Page, NumberFormatInfo.InvariantInfo);
				fetch.Page = null;
			}

			var query = fetch.Serialize ();

			if (!string.IsNullOrEmpty (oldCount))
				fetch.Count = oldCount;
			if (!string.IsNullOrEmpty (oldPage))
				fetch.Page = oldPage;
			return query;
		}

		public static IEnumerable<ServerEntity> ExecuteFetch (this ICrmService service, MetaEntity meta, string fetchQuery)
		{
			// Fixed settings: no distinct, 500 records per page, no record limit, first page, no
			// label resolution.
			return service.ExecuteFetch (fetchQuery, false, 500, int.MaxValue, 0, meta.FindProperty, false);
		}

		public static IEnumerable<ServerEntity> ExecuteFetch (this ICrmService service, MobileCrm.Data.FetchXml.Fetch fetch, FetchRequestParams p)
		{
			// Business process flow instances on a CRM 2011 service use a dedicated path and skip
			// serialization.
			if (fetch.Entity.Name == "businessprocessflowinstance" && service is CrmService2011)
				return (service as CrmService2011).ExecuteBusinessProcessFlowInstanceFetch(fetch, p);

			var fetchQuery = SerializeFetchQuery(fetch, p);

			return service.ExecuteFetch (fetchQuery, p);
		}

		public static IEnumerable<ServerEntity> ExecuteFetch (this ICrmService service, string fetchQuery, bool isDistinct, int pageSize, int maxCount, int pageIndex, Func<string, MetaProperty> findProperty, bool retrieveLabels = false)
		{
			var p = new FetchRequestParams ();
			p.FindProperty = findProperty;
			p.IsDistinct = isDistinct;
			p.PageSize = pageSize;
			p.MaxCount = maxCount;
			// A page index of 0 or below leaves p.Page at its default.
			if (pageIndex > 0)
				p.Page = pageIndex;
			p.ResolveLabels = retrieveLabels;

			return service.ExecuteFetch (fetchQuery, p);
		}


		public static FetchXml.Fetch CreateFullSyncFetch (this ICrmService service, MetaEntity meta, SyncFilter syncFilter)
		{
			// Cloned so that adding NoLock and replacing attributes does not alter the filter
			// stored in syncFilter.
			var fetch = syncFilter.GetFilter (meta.Name).Clone();
			if (syncFilter.SyncNoLock)
				fetch.NoLock = "true";
			var attributes = new List<MobileCrm.Data.FetchXml.Attribute> ();
			foreach (var prop in meta.Properties) {
				if (prop.IsVirtual || prop.IsLocalOnly)
					continue;
				attributes.Add (new MobileCrm.Data.FetchXml.Attribute ()
				{
					Name = prop.Name
				});
			}
			fetch.Entity.Attributes = attributes;

			CustomizeQuery(service, meta, fetch);

			return fetch;
		}

		/// <summary>Create fetch for recently changed records.</summary>
		/// <param name="service">The service.</param>
		/// <param name="meta">The entity meta.</param>
		/// <param name="syncFilter">The filter.</param>
		/// <param name="lastSyncDate">The last synced date.</param>
		/// <param name="lastRowVersion">The last synced row version.</param>
		/// <param name="incSyncUsesVersionNumberSorting">Indicates that incremental synchronization could use row version to order the result.</param>
		/// <param name="supportInterruptedEntitySync">Support for unfinished synchronization of this entity and first download.</param>
		/// <param name="incSyncNeedsVersionNumber">The incremental sync needs version number field.</param>
		/// <returns>The fetch.</returns>
		public static FetchXml.Fetch CreateSyncFetch (this ICrmService service, MetaEntity meta, SyncFilter syncFilter, DateTime? lastSyncDate, string lastRowVersion, bool incSyncUsesVersionNumberSorting = false, bool supportInterruptedEntitySync = false, List<string> unchangedEntities = null, bool incSyncNeedsVersionNumber = false)
		{
			FetchXml.Fetch fetch;
			string entityName = meta.Name;

			// An empty row version means no version checkpoint exists, so any change condition
			// must use modifiedon.
			bool fullDownload = string.IsNullOrEmpty (lastRowVersion);

			// timeSyncFilter means the plain sync filter with no change condition. It is chosen
			// when there is neither a date nor a version, or when there is only a date but the
			// entity has no modifiedon property to compare it with.
			bool timeSyncFilter = !lastSyncDate.HasValue && fullDownload;
			if (lastSyncDate.HasValue && fullDownload && meta["modifiedon"] == null)
				timeSyncFilter = true;

			if (timeSyncFilter) {
				fetch = syncFilter.GetFilter(entityName).Clone();
			} else if (supportInterruptedEntitySync && !lastSyncDate.HasValue) { //Continue with worse performance for smaller entities
				fetch = syncFilter.GetFilter(entityName).Clone();
				// Reached only with a row version and no date, because no date and no version
				// already chose the first branch. Setting timeSyncFilter routes the ordering
				// decision below to the interrupted-sync case.
				fetch.Entity.Filter.And().Where("versionnumber", "ge", lastRowVersion);
				timeSyncFilter = true;
			} else {
				// Entities with child sync keep the sync filter. Others start from an empty fetch
				// of the entity, so only the change condition and the optional linked filter
				// restrict it.
				bool hasChildEntities = (entityName == "businessprocessflowinstance") || ((meta.Attributes & MetaEntity.EntityAttributes.ChildEntitiesSync) != 0);
				if (hasChildEntities) {
					fetch = syncFilter.GetFilter(entityName).Clone();
				} else {
					fetch = new FetchXml.Fetch(meta);
				}

				FetchXml.Filter filter = fetch.Entity.Filter.And();

				// In this branch fullDownload implies lastSyncDate has a value, since no date and
				// no version chose the first branch. The condition is then modifiedon >= the date
				// in server time; otherwise it is versionnumber >= lastRowVersion.
				var fieldName = fullDownload ? "modifiedon" : "versionnumber";
				var limitValue = fullDownload
					? (object)service.ToServerTime(lastSyncDate.Value)
					: lastRowVersion;

				filter.Where(fieldName, "ge", limitValue);

				if (!hasChildEntities && syncFilter.LinkedFilterAllowed(meta))
				{
					syncFilter.CreateLinkedFilter(fetch, unchangedEntities);
				}
			}

			if (syncFilter.SyncNoLock)
				fetch.NoLock = "true";

			if (entityName == "sharepointsite")
			{
				var filter = fetch.Entity.Filter.And();
				filter.Where("statuscode", "eq", 1);	// active
				filter.Where("validationstatus", "ne", 3);	// 3 -- not valid
			}

			incSyncNeedsVersionNumber &= !fullDownload; // versionnumber is not document location property and it is needed only for incremental sync

			var attributes = new List<FetchXml.Attribute>();
			foreach (var prop in meta.Properties)
			{
				if (prop.IsVirtual || prop.IsLocalOnly)
					continue;
				attributes.Add(new FetchXml.Attribute()
				{
					Name = prop.Name
				});
				// Stops versionnumber from being added twice when the entity already lists it.
				if (incSyncNeedsVersionNumber && prop.Name == "versionnumber")
					incSyncNeedsVersionNumber = false;
			}
			if (incSyncNeedsVersionNumber)
				attributes.Add(new FetchXml.Attribute()
				{
					Name = "versionnumber"
				});

			fetch.Entity.Attributes = attributes;
			// Interrupted sync with the plain filter on a version-5 server orders by
			// versionnumber, but only when the entity has a row version field, no distinct is
			// needed, and the entity is not a process flow instance. When the outer condition
			// holds, the else branch is not considered, even if the inner check fails.
			if (supportInterruptedEntitySync && timeSyncFilter && service.ServerVersion == 5)
			{
				if (SyncFilter.HasRowVersionField(meta.Name) && !fetch.CheckNeedsDistinct() && entityName != "businessprocessflowinstance")
					fetch.Entity.OrderBy("versionnumber", false);
			}
			else if (!timeSyncFilter && incSyncUsesVersionNumberSorting && !fullDownload &&
				fetch.Entity.Orders == null && // if there is not existing order
				!String.IsNullOrEmpty(meta.PrimaryKeyName) &&
				entityName != "businessprocessflowinstance" &&
				!fetch.CheckNeedsDistinct())
				fetch.Entity.OrderBy("versionnumber", false);


			CustomizeQuery(service, meta, fetch);
			return fetch;
		}

		public static bool IsUsingExternalIdMapping (this ICrmService service)
		{
			// External (XRM-reported) services map IDs externally; HasMinActiveRowVersion below is
			// its exact opposite.
			return Xrm.XrmService.IsExternalService (service);
		}

		public static bool HasMinActiveRowVersion (this ICrmService service)
		{
			return !Xrm.XrmService.IsExternalService (service);
		}

		/// <summary>
		/// Returns true for properties that must not be sent to the server. These are status,
		/// unique identifier and owner types on servers below the XRM value, local-only properties
		/// unless the target is the offline database, createdon and modifiedon, Internal types, and
		/// money fields ending in _base.
		/// </summary>
		static bool IsSpecialProperty (this ICrmService service, MetaProperty propMeta)
		{
			CrmType propType = propMeta.Type;

			if (service.ServerVersion < (int)CrmWebServiceType.RenvarenXrm && (propType == CrmType.Status ||
					propType == CrmType.UniqueIdentifier || propType == CrmType.Owner))
				return true;

			if (propMeta.IsLocalOnly && service.ServerVersion != (int)CrmWebServiceType.OfflineDb)
				return true;

			string propName = propMeta.Name;

			// If these two fields are missing, it is because of filtered organization.
			// Do not send them because they are ignored on server and the record is then incorrectly marked as changed on server.
			if (propType == CrmType.DateTime)
			{
				if (propName == "createdon" || propName == "modifiedon")
					return true;
			}

			if (propType == CrmType.Internal) {
				return true;
			}

			if (propType == CrmType.Money && propName.EndsWith("_base", StringComparison.Ordinal)) {
				return true;
			}
			return false;
		}

		public static ICrmWritableEntity CreateEntityFromDatabase (this ICrmService service,
			MetaEntity meta,
			IDatabase db, System.Data.IDataRecord record,
			Guid primaryKey, Func<MetaProperty, int, bool> filter,
			out int dataSize,
			out string binaryPropertyMissing)
		{
			dataSize = 0;
			binaryPropertyMissing = null;

			List<ActivityParty> parties = null;
			var entity = service.CreateWritableEntity(meta.Name);

			var blobPropertyName = Metadata.BinaryContentProperty (meta);
			var config = Configuration.Instance;

			int index = -1;
			// index counts every meta property, including the ones skipped, so filter receives the
			// position within meta.Properties.
			foreach (MetaProperty propMeta in meta.Properties) {
				index++;
				if (filter != null && !filter (propMeta, index))
					continue;
				object val = null;
				CrmType propType = propMeta.Type;
				string propName = propMeta.Name;

				if (service.IsSpecialProperty (propMeta))
					continue;

				if (propName == meta.PrimaryKeyName) {
					val = primaryKey;
				} else if (propType == CrmType.PartyList) {
					// Party lists are loaded once per record and shared by all party-list
					// properties of that record.
					if (parties == null)
						parties = ActivityParty.Load(db, primaryKey, ignoreUnknown: true);
					val = new ActivityPartyList(parties, propMeta);
				} else {
					// The blob property is not read from the row unless the database blob store is
					// used. Its name is reported through binaryPropertyMissing so the caller can
					// supply the content.
					if ((propType == CrmType.Image || propType == CrmType.Binary) && propName == blobPropertyName && !config.Settings.UseDatabaseBlobStore) {
						binaryPropertyMissing = propName;
						continue;
					}

					// get value
					int ordinal = record.GetOrdinal (propMeta.Name);
					val = record.GetValue (ordinal);
					if (val == DBNull.Value) {
						val = null;
					} else if (MetaProperty.IsReferenceType(propType)) {
						// A reference needs its companion logical-name column; a missing or empty
						// name sends the reference as null.
						string logicalName = record.GetValue(record.GetOrdinal(Reference.GetLogicalNameColumn(propName))) as string;

						if (!string.IsNullOrEmpty(logicalName))
						{
							val = new Reference((Guid)val, logicalName, null, false);
						}
						else
							val = null;
					} else if (propType == CrmType.DateTime && val != null) {
						// The stored value is only relabeled as UTC; the clock time is not
						// shifted.
						val = DateTime.SpecifyKind ((DateTime)val, DateTimeKind.Utc);
					} else {
						string text = val as string;
						if (text != null) {
							// dataSize sums the lengths of plain string values only; references,
							// dates and binary values add nothing.
							dataSize += text.Length;
						}
					}
				}

				// Null entity collections are left out; other nulls are added so the field is sent
				// as empty.
				if (propType != CrmType.EntityCollection || val != null) {
					entity.Add(propName, propType, val);
				}
			}
			return entity;
		}

		public static ICrmWritableEntity CreateWritableEntity (this ICrmService service, DynamicEntity record)
		{
			var meta = record.Meta;
			var entity = service.CreateWritableEntity(meta.Name);

			// backward compatibility
			int priceIndex = -1;
			string entityName = meta.Name;
			// On servers below the XRM value, the four line-item entities drop priceperunit when
			// ispriceoverridden is not true, so that price is not sent.
			if (service.ServerVersion < (int)CrmWebServiceType.RenvarenXrm) {
				if (entityName == "quotedetail" || entityName == "salesorderdetail" ||
					entityName == "invoicedetail" || entityName == "opportunityproduct") {
					if (!record.TryGetValue<bool>("ispriceoverridden")) {
						priceIndex = record.Repository.Properties.IndexOf("priceperunit");
					}
				}
			}

			int allDayIndex = -1;
			// Records the isalldayevent index so it is sent with a changed start time, even when
			// unchanged or special.
			if (entityName == "sf_event" && record.IsPropertyChanged("startdatetime")) {
				// update start date time means that the server part need to update the end date time, but it does not check the is all day event property
				record.TryGetPropertyIndex("isalldayevent", out allDayIndex);
			}

			var entityMeta = record.Repository.MetaEntity;
			var properties = record.Repository.Properties;
			for (int i = 0; i < properties.Count; i++) {
				MetaProperty propMeta = properties[i].MetaProperty;
				// Only properties of the record's own entity are sent; columns belonging to other
				// entities in the repository are skipped.
				if (entityMeta == propMeta.Entity)
				{
					string propName = propMeta.Name;
					CrmType propType = propMeta.Type;

					// The primary key goes with every record, as the DB-record overload above sends it: an update is
					// addressed by it (and one holding only the key sends nothing).
					if (i != allDayIndex && (
						service.IsSpecialProperty (propMeta) || i == priceIndex ||
						(propType != CrmType.EntityCollection && propType != CrmType.PrimaryKey &&
						!record.IsPropertyChanged(i)))) {
						continue;
					}
					object val = record.GetPropertyValue(i, formatted: false);
					// Time-zone-independent dates are relabeled as UTC so no conversion is applied
					// to them.
					if (val != null && propType == CrmType.DateTime && propMeta.IsTimeZoneIndependent) {
						val = DateTimeExt.SpecifyKind ((DateTime)val, DateTimeKind.Utc);
					}
					if (propType != CrmType.EntityCollection || val != null) {
						entity.Add(propName, propType, val);
					}
				}
			}
			return entity;
		}

		public static string ToServerTime (this ICrmService service, DateTime deviceTime)
		{
			deviceTime = service.DeviceToServerTime (deviceTime);
			return SerializeTime (deviceTime);
		}

		/// <summary>
		/// Only entities with a binary content property are changed. When they have objectid, the
		/// query is limited to owners of types known to local metadata: by logical name on the XRM
		/// service and by object type code strings elsewhere. The binary attribute is always
		/// removed from the select list, so the query does not return the content.
		/// </summary>
		static void CustomizeQuery (ICrmService service, MetaEntity meta, FetchXml.Fetch fetch)
		{
			var binaryProperty = Metadata.BinaryContentProperty(meta);
			if (null != binaryProperty) {
				if (null != meta["objectid"]) { 
					IEnumerable<object> types;
					if (service.ServerVersion == (int)CrmWebServiceType.RenvarenXrm) {
						types = Metadata.Entities.Keys;
						fetch.Entity.Filter.In ("objectid/target", types);
					} else {
						types = Metadata.Entities.Values
                                .Select(x => x.ObjectTypeCode.ToString(CultureInfo.InvariantCulture))
                                .ToArray();
						fetch.Entity.Filter.In ("objecttypecode", types);
					}
				}
				fetch.Entity.Attributes.RemoveAll (a => a.Name == binaryProperty);
			}
		}

		public static string SerializeTime (DateTime deviceTime)
		{
			// The value is relabeled as UTC, not converted; 2012-07-04 06:50:53 becomes
			// "2012-07-04T06:50:53.0000000Z".
			return DateTime.SpecifyKind (deviceTime, DateTimeKind.Utc).ToString ("o", CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Reads fixed digit positions for speed. With "2012-07-04T06:50:53.657-07:00", the
		/// fraction is skipped and the offset gives 7*60+0=420 minutes. A '-' sign keeps 420
		/// positive, so the result is 13:50:53 UTC; a '+' sign would subtract it. Any index or
		/// range error, such as "…53.657Z", where a sign is expected at 'Z', falls back to
		/// DateTime.Parse, which adjusts to UTC.
		/// </summary>
		public static DateTime DeserializeTime (string serverTime)
		{
			var chars = serverTime;
			try {
				int tdYear = ((chars[0] - '0') * 1000) + ((chars[1] - '0') * 100) + ((chars[2] - '0') * 10) + (chars[3] - '0');
				int tdMonth = ((chars[5] - '0') * 10) + (chars[6] - '0');
				int tdDay = ((chars[8] - '0') * 10) + (chars[9] - '0');
				int tdHour = ((chars[11] - '0') * 10) + (chars[12] - '0');
				int tdMinute = ((chars[14] - '0') * 10) + (chars[15] - '0');
				int tdSecond = ((chars[17] - '0') * 10) + (chars[18] - '0');

				DateTime datetime = new DateTime (tdYear, tdMonth, tdDay, tdHour, tdMinute, tdSecond, DateTimeKind.Utc);

				if (chars.Length > 20) {
					// handle offset
					// 2012-07-04T06:50:53.657-07:00
					int off = 19;
					if (chars[off] == '.') {
						off++;
						while (off < chars.Length && char.IsDigit (chars[off]))
							off++;
					}
					if (off < chars.Length) {
						int offMinutes = (((chars[off + 1] - '0') * 10) + (chars[off + 2] - '0')) * 60 + (((chars[off + 4] - '0') * 10) + (chars[off + 5] - '0'));
						if (offMinutes != 0) {
							if (chars[off] == '+') {
								offMinutes = -offMinutes;
							}
							datetime = datetime.AddMinutes (offMinutes);
						}
					}
				}
				return datetime;
			} catch {
				// fallback if something unexpected came
				return DateTime.Parse (serverTime, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
			}
		}

		public static void ChangeStatus (this ICrmService service, string entityName, Guid id, int status, Dictionary<string, object> extendedInfo) {
			// State and state name are derived from metadata for the target status code.
			KeyValuePair<int, string> pair = Metadata.GetStateInfo(entityName, status);
			int state = pair.Key;
			string stateName = pair.Value;

			if (entityName == "quote" && state > (int)QuoteState.Active)
			{

				const string fetchTemplate = @"<fetch mapping='logical'>
						<entity name='quote'>
							<attribute name='statecode'/>
							<attribute name='opportunityid'/>
							<filter>
								<condition attribute='quoteid' operator='eq' value='{0}'/>
							</filter>
						</entity>
					</fetch>";
				var meta = Metadata.Entities[entityName];
				// When local quote metadata lacks opportunityid, a copy with that lookup added is
				// used, so FindProperty can map the fetched column.
				if (meta["opportunityid"] == null)
				{
					var entityCopy = new MetaEntity(meta.Name, meta.PrimaryKeyName, meta.PrimaryFieldName, meta.ObjectTypeCode, (int)meta.Attributes, 0);
					foreach (var prop in meta.Properties)
					{
						entityCopy.Add(prop.Clone(null));
					}
					entityCopy.Add(new MetaProperty("opportunityid", CrmType.Lookup, new[] { "opportunity" }));
					meta = entityCopy;
				}

				var quote = service.ExecuteFetch(string.Format(fetchTemplate, id), false, 500, 1, 0, meta.FindProperty, false).FirstOrDefault();
				if (quote != null)
				{
					object value;
					if (quote.TryGetValue("statecode", out value))
					{
						// A quote whose statecode reads 0 is first set to Active through the
						// explicit-state overload before the requested change.
						if (Int32.Equals(0, value))
						{
							service.ChangeStatus(entityName, id, (int)QuoteStatus.Active, (int)QuoteState.Active, "Active", null);
						}
					}
					if (extendedInfo != null)
					{
						object oppValue = null;
						if (quote.TryGetValue("opportunityid", out oppValue))
						{
							// The opportunity ID is stored in extendedInfo so
							// BuildCloseOpportunityFromQuoteRequest can find it after the status
							// change.
							extendedInfo["opportunityid"] = oppValue;
						}
					}
				}
			}

			service.ChangeStatus (entityName, id, status, state, stateName, extendedInfo);

			// Runs after the quote status change. Failures in closing the opportunity or
			// converting the quote are swallowed, so the status change stands either way.
			if (entityName == "quote" && state >= (int)QuoteState.Won && extendedInfo != null)
			{
				var req = service.BuildCloseOpportunityFromQuoteRequest(state, extendedInfo);
				if (req != null)
				{	
					try
					{
						service.ExecuteRequest(req);
					}
					catch { }
				}

				try
				{
					object reviseQuoteObj;
					string entityNameToConvert = null;
					// Won converts to a sales order; Closed converts to a new quote only when
					// ReviseQuote is boxed true. The new ID is stored under "salesorderid" or
					// "quoteid".
					if(state == (int)QuoteState.Won)
					{
						entityNameToConvert = "salesorder";
					}
					else if (state == (int)QuoteState.Closed && extendedInfo.TryGetValue("ReviseQuote", out reviseQuoteObj))
					{
						if (bool.Equals(true, reviseQuoteObj))
						{
							entityNameToConvert = "quote";
						}
					}
					if(entityNameToConvert != null)
					{
						var newId = service.ConvertQuote(id, entityNameToConvert);
						if (newId != Guid.Empty)
							extendedInfo[entityNameToConvert + "id"] = newId;
					}
				}
				catch { }
			}
		}

		/// <summary>
		/// Returns null unless CloseOpportunity is boxed true and opportunityid is non-null. A Won
		/// quote maps to a Won opportunity and any other state to Lost. OpportunityStatus, when
		/// present and non-null, replaces the default status code.
		/// </summary>
		public static object BuildCloseOpportunityFromQuoteRequest(this ICrmService service, int quoteState, Dictionary<string, object> extendedInfo)
		{
			object value;

			if (extendedInfo.TryGetValue("CloseOpportunity", out value))
			{
				if (bool.Equals(true, value))
				{
					if (extendedInfo.TryGetValue("opportunityid", out value))
					{
						if (value != null)
						{
							var opportunityid = (Guid)value;
							var oppState = quoteState == (int)QuoteState.Won ? (int)OpportunityState.Won : (int)OpportunityState.Lost;
							var oppStatus = quoteState == (int)QuoteState.Won ? (int)OpportunityStatus.Won : (int)OpportunityStatus.Lost;

							if (extendedInfo.TryGetValue("OpportunityStatus", out value))
							{
								if (value != null)
									oppStatus = (int)value;
							}

							var oppStateName = oppState == (int)OpportunityState.Won ? "Won" : "Lost";

							return service.BuildChangeStatusRequest("opportunity", opportunityid, oppStatus, oppState, oppStateName, extendedInfo);
						}
					}
				}
			}
			return null;
		}
	}
}
