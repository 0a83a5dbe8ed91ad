/*
 * Builds a list of activities that can mix several activity entity types in one sorted list, with
 * filters for entity type, view, due date, sort order and related records. LoadTemplateAndQuery
 * creates or reads the filter group, refreshes the views for the chosen entity and loads that
 * view's template. LoadDataSource then reads the filter values and calls CreateQuery. CreateQuery
 * builds one Fetch in CreateBaseFetchQuery and lets InitializeQueries clone it once per table and
 * per related-record path. When it ends up with several sequences, they are merged by
 * ActivityListItemComparer on the first sort attribute. The m_filterGroup field is shared by
 * nearly every member and must first be built by InitializeFilter; the class also serves as its
 * own New command.
 */
using Renvaren.UI;
using MobileCrm.UI;
using MobileCrm.UI.Controllers;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using MobileCrm.Data.Integration;
using Renvaren.Data;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;


namespace MobileCrm.Controllers.Activity
{
	/// <summary>
	/// Serves both as the list controller and as the New command it exposes, so the command's label
	/// list follows the current entity filter.
	/// </summary>
	public class ActivityList : MobileCrm.UI.DynamicEntityList<MobileCrm.Model.ActivityListItem>, ICommand, IMultiCommand
	{
		public override void Initialize(string entityName)
		{
			// Set before the base Initialize call so that call already sees resources from this
			// assembly.
			UseResourceFallbackConfiguration = true;	// enforce resources from this assembly
			Initialize(entityName, entityName, true);

			FlipMode = FlipViewMode.Disable | FlipViewMode.Filter;	// allow filter, but disable flip editor
		}

		public override void SetView(ViewMode mode, IFilterListView listView)
		{
			// Pull-to-refresh is switched off while the list view is replaced and switched on
			// again only when a view was given, so a null view leaves it off.
			RegisterPullRefresh(false);
			ListMode = mode;
			// Relationship lists always remember their filter; other modes keep whatever value was
			// already set.
			RememberFilter |= ListMode == ViewMode.Relationship;
			HasMoreButton = true;	// always allow show more
			if (mode != ViewMode.Relationship)
				ListButtons = RegardingButton;
			// On a dashboard the list events are never registered, whatever RegisterListEvents
			// says.
			SetListView(mode != ViewMode.Dashboard && RegisterListEvents, listView);
			if (mode == ViewMode.Relationship)
				m_searchButtons.Add(new ShowRelatedButton());

			if (listView != null)
				RegisterPullRefresh(true);
		}

		public override void Reload()
		{
			// With DoNotLoadDataSource set, only the filter and view template are refreshed and no
			// data query runs.
			if (DoNotLoadDataSource)
				LoadTemplateAndQuery();
			else
				base.Reload();
		}

		protected override bool IsEntityFromList(IReference entity)
		{
			// Only entities whose metadata carries the virtual-entity flag count as coming from
			// this list.
			return (entity.Meta.Attributes & MetaEntity.ATTRIBUTES.VIRTUALENTITY) != 0;
		}
		protected override void OnEntityModified(object sender, EntityModifiedEventArgs args)
		{
			// When the email read-state handler reports the change as handled, the base refresh is
			// skipped.
			if (EmailList.OnReadStateUpdate(this, args))
				return;
			base.OnEntityModified(sender, args);
		}

		public override string CurrentEntityName
		{
			get
			{
				string name = (string)m_filterGroup["entity"].SelectedValue;
				// The "All" entry of the entity filter holds a null value, which is reported here
				// as the generic "activity" entity.
				if (string.IsNullOrEmpty(name))
					name = "activity";
				return name;
			}
		}


		/// <summary>
		/// Starts from the view's fetch in m_repositoryConfig, renames its entity and layers on, in
		/// order, the regarding condition, due date, the CustomizeFetch hook, search text, search
		/// buttons, sort order and extra link-entities. The state parameter takes no part in the
		/// query.
		/// </summary>
		Fetch CreateBaseFetchQuery(string filterEntity, Relationship regarding, string filterText, DateTime? dueDate, int? state, int? orderBy)
		{
			string entity = filterEntity ?? Metadata.Activities.First();
			var fetch = Fetch.Deserialize(m_repositoryConfig);
			fetch.Entity.Name = entity;
			var filter = fetch.Entity.Filter;

			if (regarding != null && regarding.Target != null)
			{
				// A "@virtual" relationship adds no condition, but the target's values are still
				// used to expand macros in the fetch.
				if (regarding.SourceProperty != "@virtual")
					filter.Where(regarding.SourceProperty, "eq", regarding.Target.Id);
				fetch.Entity.ApplyMacros((DynamicEntity)regarding.Target);
			}

			if (dueDate.HasValue)
			{
				// Due date is an upper bound only, so overdue activities stay in the list.
				filter.Where("scheduledend", "le", dueDate.Value);
			}

			if (CustomizeFetch != null)
			{
				CustomizeFetch(this, fetch);
			}

			fetch.ApplySearchText(filterText);

			if (HasSearchButtons)
			{
				foreach (var sb in m_searchButtons)
					sb.CustomizeFetch(fetch);
			}

			// Sort indicators are updated from the view's own orders, before the orderBy override
			// below replaces them.
			UpdateListHeaderSortIndicator(fetch);


			fetch.Entity.AddLateAttribute("scheduledstart");	// used to display a focused item in a calendar
			fetch.Entity.AddLateAttribute("scheduledend");		// used to sort filtered results
			fetch.Entity.AddLateAttribute("regardingobjectid");	// can't filter on link-entity and return attributes from multiple entities

			// When the view defines no order, a missing orderBy becomes 0; when it defines one and
			// orderBy is null, the view's order is kept.
			if (fetch.Entity.Orders == null)
				orderBy = orderBy ?? 0;
			if (orderBy != null)
			{
				if (fetch.Entity.Orders != null)
					fetch.Entity.Orders.Clear();
				// orderBy 0 and 1 sort by the primary field, 2 and 3 by scheduledend, and odd
				// values sort descending, matching the four sort filter options. The primary-key
				// order added next always makes Orders[0] exist for the selected-attribute step.
				fetch.Entity.OrderBy((orderBy < 2 ? fetch.Entity.Meta.PrimaryFieldName : "scheduledend"), ((orderBy & 1) != 0));
			}
			// sort latest inn with same sort attribute to get deterministic order.
			fetch.Entity.OrderBy(fetch.Entity.Meta.PrimaryKeyName, false);


			// add the sorted attributes to be also selected in query 
			fetch.Entity.AddLateAttribute(fetch.Entity.Orders[0].Attribute);

			var emailMeta = Metadata.TryGetEntity("email");
			if (emailMeta != null)
			{
				var templates = RowTemplates;
				if (templates != null && templates.Count > 0)
				{
					// The from and to parties are fetched only when the first row template shows a
					// ShortLabel cell.
					if (templates[0].CellTemplates.Any(c => c.DataMember == "ShortLabel"))
					{
						var link = fetch.Entity.AddLink("email", emailMeta.PrimaryKeyName, fetch.Entity.Meta.PrimaryKeyName, "outer");
						link.Alias = "email_party";
						link.AddAttribute("from", true);	// must be called double => must return link-entity
						link.AddAttribute("to", true);
					}
				}
			}

			foreach (var name in new string[] { "email", "appointment" })
			{
				var meta = Metadata.TryGetEntity(name);
				// External email and appointment fields are joined only in the normal list and
				// only for entities enabled for synchronization.
				if (meta != null && ListMode == ViewMode.Normal && Synchronization.IsEntityEnabled(name))
				{
					if (meta["renvaren_externalid"] != null || meta["renvaren_emailid"] != null)
					{
						var alias = name + "_party";
						// The email link may already exist from the ShortLabel step, so it is
						// reused by alias rather than added a second time.
						var link = fetch.Entity.Links != null
							? fetch.Entity.Links.FirstOrDefault(l => l.Alias == alias)
							: null;
						if (link == null)
							link = fetch.Entity.AddLink(name, meta.PrimaryKeyName, fetch.Entity.Meta.PrimaryKeyName, "outer");
						link.Alias = alias;
						// Entities without renvaren_externalid fall back to renvaren_emailid as
						// the external key.
						link.AddAttribute(meta["renvaren_externalid"] != null ? "renvaren_externalid" : "renvaren_emailid", true);
						link.AddAttribute("renvaren_islocal", true);
						link.AddAttribute("renvaren_source", true);
					}
				}
			}

			return fetch;
		}

		IEnumerable<MobileCrm.Model.ActivityListItem> CreateEntityQuery(Fetch fetch, bool isOnline)
		{
			// The sync filter applies to online queries only, so offline results are never
			// narrowed by it.
			if (isOnline && m_applySyncFilter)
				ApplySyncFilter(fetch);

			// Offline email queries get an outer link to renvaren_email for the unread flag, but
			// only when that entity and attribute exist in metadata.
			if (!isOnline && fetch.Entity.Name == "email")
			{
				var gmail = Metadata.TryGetEntity("renvaren_email");
				if (gmail != null && gmail["renvaren_unread"] != null)
				{
					var link = fetch.Entity.AddLink("renvaren_email", gmail.PrimaryKeyName, fetch.Entity.Meta.PrimaryKeyName, "outer");
					link.Alias = "gmail";
					link.AddAttribute("renvaren_unread", true);
				}
			}

			return new DynamicRepository(fetch, typeof(MobileCrm.Model.ActivityListItem), m_forceFormattedValues).LoadSequence<MobileCrm.Model.ActivityListItem>(isOnline);
		}

		/// <summary>
		/// Orders two items by one named property for the merged list. m_desc is 1 or -1 and flips
		/// the direction of every result except the final id tie-break.
		/// </summary>
		public class ActivityListItemComparer : IComparer<MobileCrm.Model.ActivityListItem>
		{
			private string m_propertyName;
			private int m_desc;

			public ActivityListItemComparer(string propertyName, bool desc)
			{
				m_propertyName = propertyName;
				m_desc = desc ? -1 : 1;
			}

			public int Compare(MobileCrm.Model.ActivityListItem x, MobileCrm.Model.ActivityListItem y)
			{
				var xx = x[m_propertyName];
				var yy = y[m_propertyName];

				// Strings compare culture-aware and case-insensitive, other IComparable values by
				// CompareTo, and references by their primary names.
				int result = 0;
				if (xx != null && yy != null)
				{
					string s = xx as string;
					if (s != null)
						result = string.Compare(s, (string)yy, StringComparison.CurrentCultureIgnoreCase);
					else if (xx is IComparable)
						result = ((IComparable)xx).CompareTo(yy);
					else if (xx is IReference)
						result = string.Compare(((IReference)xx).PrimaryName, ((IReference)yy).PrimaryName, StringComparison.CurrentCultureIgnoreCase);
					if (result != 0)
						return (result * m_desc);
				}
				else if (xx != null || yy != null)
				{
					if (yy != null)
						return (-m_desc);
					else
						return (m_desc);
				}

				// Re-sorted on client side first to match updated server list, second to stabilize list.
				result = MobileCrm.Data.FetchXml.FetchXmlToSql.SqlServerCompareGuid(x.Id, y.Id);
				return result;
			}
		}

		private static readonly string[] RegardingButton = new string[] { "Open.appointment.regardingobjectid" };

		public static void FixupOnlineActivityFetch(Fetch baseFetch, IList<string> filterEntities)
		{
			// Server version 1000 filters activitytypecode by entity names; other versions filter
			// by each entity's ObjectTypeCode.
			bool isV1 = Configuration.Instance.Settings.ServerVersion == 1000;
			var activityMeta = Metadata.FindEntity("activity", true);

			IEnumerable<object> activityTypeCode = filterEntities;
			if (!isV1)
				activityTypeCode = filterEntities.Select(m => (object)Metadata.Entities[m].ObjectTypeCode);

			baseFetch.Entity.Filter.In(Metadata.Attribute.ACTIVITYTYPECODE, activityTypeCode, false);

			string activityIdName = isV1 ? "id" : "activityid";
			// activitytypecode is selected directly unless some link already returns attributes,
			// in which case it is read through an outer self-link on activitypointer aliased
			// "zzzz".
			if (!baseFetch.Entity.Attributes.Any(x => x.Name == Metadata.Attribute.ACTIVITYTYPECODE))
			{
				if (!HasLinkedAttributes(baseFetch.Entity))
					baseFetch.Entity.AddLateAttribute(Metadata.Attribute.ACTIVITYTYPECODE);
				else
				{
					LinkEntity link = baseFetch.Entity.AddLink("activitypointer", activityIdName, activityIdName, "outer");
					link.Meta = activityMeta;
					link.Alias = "zzzz";
					link.AddLateAttribute(Metadata.Attribute.ACTIVITYTYPECODE);
				}
			}

			// The all-day appointment link is added only when appointments are in the filter and
			// their times need adjusting.
			if (filterEntities != null && filterEntities.Contains("appointment") &&
				MobileCrm.UI.Calendar.AllDayEventTimeAdjustment.IsAllDayEventTimeAdjustmentNeeded("appointment"))
			{
				var link = baseFetch.Entity.AddLink("appointment", activityIdName, activityIdName, "outer");
				link.Alias = "AllDayEventLink";
				MobileCrm.UI.Calendar.AllDayEventTimeAdjustment.CustomizeFetch (link);
			}

			// Metadata switches to the activity entity last, after the links above were built
			// against the original metadata.
			baseFetch.Entity.Meta = activityMeta;
		}

		/// <summary>
		/// Depth-first check that is true when any link at any nesting level returns at least one
		/// attribute.
		/// </summary>
		private static bool HasLinkedAttributes(Entity e)
		{
			if (e.Links != null)
			{
				foreach (LinkEntity link in e.Links)
				{
					if (link.Attributes != null && link.Attributes.Count > 0)
						return true;

					if (HasLinkedAttributes(link))
						return true;
				}
			}
			return false;
		}

		/// <summary>
		/// GetActiveEntities must yield at least one value, because the base fetch is built for the
		/// first entity.
		/// </summary>
		IEnumerable<MobileCrm.Model.ActivityListItem> CreateQuery(Relationship relationship, string filterEntity, string filterText, DateTime? dueDate, int? state, int? orderBy, bool includeRegarding)
		{
			var entities = GetActiveEntities().Select (x => (string)x.Value).ToList ();
			IList<string> activityEntities = entities;
			var queryList = new List<IEnumerable<MobileCrm.Model.ActivityListItem>>();

			var baseFetch = this.CreateBaseFetchQuery(activityEntities[0], relationship, filterText, dueDate, state, orderBy);
			// Online, several entity types are read by one activitypointer query instead of one
			// query per entity.
			if (activityEntities.Count > 1 && Configuration.Instance.IsOnline)
			{
				FixupOnlineActivityFetch(baseFetch, activityEntities);
				activityEntities = new string[] { "activitypointer" };
			}

			// A "@virtual" relationship leaves regarding null, so no related-record queries are
			// added.
			IReference regarding = relationship != null && relationship.SourceProperty != "@virtual" ? relationship.Target : null;

			InitializeQueries(queryList, activityEntities, baseFetch, regarding, includeRegarding, IsOnline);
				
			bool hasEmails = false;

			Func<object, object, bool> comparer = object.Equals;
			// For each active, synchronized email or appointment entity in the normal or Xamarin
			// views, online mode also adds a query for locally stored records, always run against
			// local data.
			foreach (string name in new string[] { "email", "appointment" })
			{
				if (ListMode == ViewMode.Normal || ListMode == ViewMode.XamarinView)
				{
					// add all emails for online search
					if (entities.Contains(name) && Synchronization.IsEntityEnabled(name))
					{
						hasEmails = true;
						if (IsOnline)
						{
							var emailFetch = this.CreateBaseFetchQuery(name, relationship, filterText, dueDate, state, orderBy);
							emailFetch.Entity.Filter.Where("renvaren_islocal", true);
							InitializeQueries(queryList, new[] { name }, emailFetch, regarding, includeRegarding, false);

							// The merge then treats only the very same object as a duplicate, so a
							// local record is never dropped against an equal server record.
							comparer = object.ReferenceEquals;	// local object must me identical
						}
					}
				}
			}

			// we have 1 entity => we could use paging
			IEnumerable<MobileCrm.Model.ActivityListItem> result;
			// With one query, its sequence is returned as is; several are merged on the base
			// fetch's first order attribute and direction.
			if (queryList.Count == 1)
				result = queryList[0];
			else
			{
				var firstOrder = baseFetch.Entity.Orders[0];
				result = new UnionEnumerable<MobileCrm.Model.ActivityListItem>(queryList, new ActivityListItemComparer(firstOrder.Attribute, firstOrder.IsDescending), comparer);
			}

			// The email wrapper is applied whenever email or appointment was active in a normal or
			// Xamarin view, online or not.
			if (hasEmails)
				result = new EmailEnumerable(result);
			return result;
		}


		/// <summary>
		/// Sets baseFetch.Entity.Name to each table before cloning, so baseFetch keeps the last
		/// table's name afterwards. For each table it adds the plain query, then, when a regarding
		/// record is given, queries for activities linked through records related to it.
		/// </summary>
		void InitializeQueries(List<IEnumerable<MobileCrm.Model.ActivityListItem>> list, IList<string> tables, Fetch baseFetch, IReference regarding, bool includeRegarding, bool isOnline)
		{
			var accountMeta = Metadata.TryGetEntity("account");
			var contactMeta = Metadata.TryGetEntity("contact");
			var leadMeta = Metadata.TryGetEntity("lead");
			var opportunityMeta = Metadata.TryGetEntity("opportunity");
			var quoteMeta = Metadata.TryGetEntity("quote");
			var orderMeta = Metadata.TryGetEntity("salesorder");
			var incidentMeta = Metadata.TryGetEntity("incident");

			foreach (string table in tables)
			{
				Fetch useFetch;

				baseFetch.Entity.Name = table;

				var activeQuery = baseFetch.Clone();
				
				// The all-day adjustment goes on the plain query clone only; related queries start
				// from unadjusted clones.
				MobileCrm.UI.Calendar.AllDayEventTimeAdjustment.CustomizeFetch(activeQuery.Entity);
				list.Add(CreateEntityQuery(activeQuery, isOnline));

				if (regarding != null)
				{
					string entName = regarding.EntityName;
					var relatedQuery = baseFetch.Clone();
					// Related queries drop every regardingobjectid condition at any filter depth,
					// because they match regarding through links instead.
					RemoveConditionRecursive(relatedQuery.Entity.Filter, Metadata.Attribute.REGARDINGOBJECTID);
					if (includeRegarding)
					{
						// Related-record queries for account and contact run only when the include
						// filter asks for related records.
						if (entName == Metadata.Enitity.ACCOUNT || entName == Metadata.Enitity.CONTACT )
						{
							if (contactMeta != null)
								AddRelatedEntityQuery(list, relatedQuery, contactMeta, Metadata.Attribute.PARENTCUSTOMERID, regarding, isOnline);

							if (opportunityMeta != null)
								AddRelatedEntityQuery(list, relatedQuery, opportunityMeta, Metadata.Attribute.CUSTOMERID, regarding, isOnline);


							if (contactMeta != null && opportunityMeta != null)
							{
								// Finds activities regarding opportunities whose customer is a
								// contact of the target record.
								useFetch = relatedQuery.Clone();
								useFetch.Entity.AddLink(opportunityMeta.Name, opportunityMeta.PrimaryKeyName,
									Metadata.Attribute.REGARDINGOBJECTID, "inner")
									.AddLink(contactMeta.Name, contactMeta.PrimaryKeyName,
									Metadata.Attribute.CUSTOMERID, "inner")
									.Filter.Where(Metadata.Attribute.PARENTCUSTOMERID, regarding.Id);
								list.Add(CreateEntityQuery(useFetch, isOnline));
							}


							if (orderMeta != null)
								AddRelatedEntityQuery(list, relatedQuery, orderMeta, Metadata.Attribute.CUSTOMERID, regarding, isOnline);

							// Child accounts are searched only when the target itself is an
							// account.
							if (entName == Metadata.Enitity.ACCOUNT)
								AddRelatedEntityQuery(list, relatedQuery, accountMeta, Metadata.Attribute.PARENTACCOUNTID, regarding, isOnline);

							if (incidentMeta != null)
								AddRelatedEntityQuery(list, relatedQuery, incidentMeta, Metadata.Attribute.CUSTOMERID, regarding, isOnline);

							if (leadMeta != null)
								AddRelatedEntityQuery(list, relatedQuery, leadMeta, Metadata.Attribute.ORIGINATINGLEADID, regarding, isOnline, false);
						}
					}
					if (includeRegarding && entName == Metadata.Enitity.OPPORTUNITY)
					{
						if (quoteMeta != null)
							AddRelatedEntityQuery(list, relatedQuery, quoteMeta, Metadata.Attribute.OPPORTUNITYID, regarding, isOnline);

						if (leadMeta != null)
							AddRelatedEntityQuery(list, relatedQuery, leadMeta, Metadata.Attribute.ORIGINATINGLEADID, regarding, isOnline, false);
					}

					// Activities where the target appears as a party are added for accounts,
					// contacts, leads and users, even when related records are not included.
					if (entName == Metadata.Enitity.ACCOUNT || entName == Metadata.Enitity.CONTACT || entName == Metadata.Enitity.LEAD || entName == "systemuser")
					{
						useFetch = relatedQuery.Clone();
						useFetch.Entity
						.AddLink(Metadata.Enitity.ACTIVITYPARTY, Metadata.Attribute.ACTIVITYID, relatedQuery.Entity.Meta.PrimaryKeyName, "inner")
						.Filter.Where("partyid", regarding.Id);
						list.Add(CreateEntityQuery(useFetch, isOnline));
					}
				}
			}
		}

		/// <summary>
		/// Removes conditions on the named attribute from the filter and from every nested filter.
		/// </summary>
		static void RemoveConditionRecursive(Filter filter, string name)
		{
			if (filter.Conditions != null)
				filter.Conditions.RemoveAll(c => c.Attribute == name);
			if (filter.Filters != null)
			{
				foreach (Filter subFilter in filter.Filters)
					RemoveConditionRecursive(subFilter, name);
			}
		}

		/// <summary>
		/// With isChild, finds activities for records of relatedMeta whose relationship attribute
		/// points at the target. Otherwise it finds records named by the target's own relationship
		/// attribute. Nothing is added when that attribute is missing from the relevant metadata.
		/// </summary>
		void AddRelatedEntityQuery(List<IEnumerable<MobileCrm.Model.ActivityListItem>> list, Fetch cc, MetaEntity relatedMeta, string relationship, IReference regarding, bool isOnline, bool isChild = true)
		{
			if ((isChild && relatedMeta[relationship] != null) || (!isChild && regarding.Meta[relationship] != null))
			{
				var meta = relatedMeta.Name;

				// Adds two queries: pass 0 matches the related record as regarding, and pass 1
				// matches it as a party through activityparty.
				for (int i = 0; i < 2; i++)
				{
					var useFetch = cc.Clone();
					LinkEntity link;
					if (i == 0)
						link = useFetch.Entity.AddLink(meta, relatedMeta.PrimaryKeyName, "regardingobjectid", "inner");
					else
						link = useFetch.Entity.AddLink("activityparty", "activityid", cc.Entity.Meta.PrimaryKeyName, "inner")
							.AddLink(meta, relatedMeta.PrimaryKeyName, "partyid", "inner");
					string qualifier = relationship;
					// In the non-child case an extra link joins the target entity on its
					// relationship attribute, and the filter moves to the target's primary key.
					if (!isChild)
					{
						link = link.AddLink(regarding.EntityName, relationship, relatedMeta.PrimaryKeyName, "inner");
						qualifier = regarding.Meta.PrimaryKeyName;
					}
					link.Filter.Where(qualifier, regarding.Id);
					list.Add(this.CreateEntityQuery(useFetch, isOnline));
				}
			}
		}

		string m_allowedViewsConfiguration;
		public override void SetupAllowedViews(string configuration)
		{
			// The raw string is kept before parsing so GetController and InitializeFilter can pass
			// it on later.
			m_allowedViewsConfiguration = configuration;
			// XML settings are read from an "extra" root; only the iconname child is used and
			// every other child is skipped.
			if (!string.IsNullOrEmpty(configuration) && configuration[0] == '<')
			{
				using (var s = new StringReader(configuration))
				{
					configuration = null;
					var reader = XmlReader.Create(s, new XmlReaderSettings { IgnoreComments = true, IgnoreProcessingInstructions = true, IgnoreWhitespace = true });
					reader.ReadStartElement("extra");
					while (reader.NodeType == XmlNodeType.Element)
					{
						if (reader.LocalName == "iconname")
							IconName = reader.ReadElementContentAsString();
						else
							reader.Skip();
					}
				}
			}
		}

		/// <summary>
		/// Uses the entity's own list controller when the factory has one, else this instance.
		/// Either way, it applies the stored allowed-views setting and disables advanced find.
		/// </summary>
		IDynamicEntityList GetController(string entityName)
		{
			IDynamicEntityList controller = null;
			if (entityName != null)
			{
				var cf = ControllerFactory.Instance;
				if (cf.HasController(entityName, FormMode.List))
					controller = cf.GetListController(entityName) as IDynamicEntityList;
			}
			if (controller == null)
			{
				base.SetupAllowedViews(m_allowedViewsConfiguration);
				controller = this;
			}
			else
				((BaseEntityList)controller).SetupAllowedViews(m_allowedViewsConfiguration);
			((BaseEntityList)controller).AllowAdvancedFind = false;
			return controller;
		}

		void LoadTemplateAndQueryForEntity(string entityName, string viewName)
		{
			IDynamicEntityList controller = GetController(entityName);
			bool viewLoaded = false;
			// A connected hot-reload client can supply the view file. Its first three lines are
			// version, unique name and view kind, and are read before the view body.
			if (MobileCrm.Data.HotReloadClient.IsConnected)
			{
				TextReader reader;
				if (MobileCrm.Data.HotReloadClient.LoadConfig(MakeHotReloadConfigPath(entityName ?? EntityName, viewName), out reader))
				{
					int version = ViewParser.TryParseVersion(reader.ReadLine());
					reader.ReadLine(); // unique name
					int viewKind = int.Parse(reader.ReadLine(), CultureInfo.InvariantCulture.NumberFormat);
					if (!ReferenceEquals(controller, this))
						MergedFilter = ((BaseEntityList)controller).MergedFilter;
					LoadView(reader, viewKind, version, viewName);
					viewLoaded = true;
				}
			}

			if (!viewLoaded)
			{
				// Accepts views of kind bit 0 or of the bit for the current mode; for example, a
				// mode value of 2 gives mask 5.
				int loadMask = (1 << (int)ListMode) | 1;

				controller.ParseViews(viewName, (string _viewName, string loadedViewName, int viewKind, int version, TextReader reader) =>
				{
					if ((viewKind & loadMask) != 0 && _viewName == loadedViewName)
					{
						// When another entity's controller supplies the view, its merged filter is
						// taken over as well.
						if (!ReferenceEquals(controller, this))
							MergedFilter = ((BaseEntityList)controller).MergedFilter;
						LoadView(reader, viewKind, version, loadedViewName);
						return true;
					}
					return false;
				});
			}
			PrepareListView(ListView, null);
			SetupSearchField(entityName, !ReferenceEquals(controller, this));
		}

		/// <summary>
		/// The "@" start value differs from any entity name or null, so the first call always loads
		/// the views.
		/// </summary>
		string m_lastFilterEntity = "@";
		private void LoadViewsFilter()
		{
			string entityName = (string)m_filterGroup["entity"].SelectedValue;
			if (m_lastFilterEntity != entityName)
			{
				m_lastFilterEntity = entityName;

				object initialView;
				var views = new List<KeyValuePair<string, object>>();
				GetController(entityName).ParseViews(views, ListMode, out initialView);
				m_filterGroup["View"].Values = views;
				// The selected index is the position of the first entry whose value equals the
				// controller's initial view.
				m_filterGroup["View"].SelectedIndex = views.TakeWhile(kv => (string)kv.Value != (string)initialView).Count(); // move initial view to front (after default)
				// Saved filter choices for the new entity are restored after its views are in
				// place.
				if (RememberFilter)
					LoadFilter(GetFilterPath(entityName), m_filterGroup);
			}
		}

		const string ActivityFilterSettingsFile = "ActivityListConfig.txt";

		/// <summary>
		/// For example, entity "email" with no unique name in relationship mode gives
		/// "Rel_email_ActivityListConfig.txt"; a null entity gives a name starting with "_".
		/// </summary>
		string GetFilterPath(string filterEntity)
		{
			string name = ActivityFilterSettingsFile;
			if (!string.IsNullOrEmpty(UniqueName))
				name = UniqueName + "Config.txt";
			string filterName = filterEntity + "_" + name;

			if (ListMode == ViewMode.Relationship)
				filterName = "Rel_" + filterName;

			return filterName;
		}

		string m_lastSelectedEntity = "@";
		string m_lastSelectedView;
		protected override void LoadTemplateAndQuery()
		{
			var view = ListView;
			// The filter group is built here only when neither the view nor this controller has
			// one yet.
			if (view.FilterGroup== null && m_filterGroup== null)
			{
				InitializeFilter(false);
				view.FilterGroup = m_filterGroup;
			}

			string entityName = (string)m_filterGroup["entity"].SelectedValue;

			// The views list must be refreshed before the selected view is read, because an entity
			// change replaces it.
			LoadViewsFilter();

			string viewName = (string)m_filterGroup["View"].SelectedValue;
			if (viewName != m_lastSelectedView || m_lastSelectedEntity != entityName)
			{
				if (m_lastSelectedEntity != entityName)
					this.SetupCommand();	// reset command when entity changes

				ClearListView(ListView);
				LoadTemplateAndQueryForEntity(entityName, viewName);
			}
			m_lastSelectedEntity = entityName;
			CurrentView = m_lastSelectedView = viewName;

			// The initial entity is saved separately, so the per-entity filter file leaves the
			// entity filter out.
			if (RememberFilter)
			{
				LoadSaveInitialEntity(false, entityName);
				var filter = from f in m_filterGroup.Filters
							 where f.Name != "entity"
							 select f;
				SaveFilter(GetFilterPath(entityName), filter);
			}
		}


		protected override void HotReloadViewConfiguration()
		{
			// Clearing the last view makes the next LoadTemplateAndQuery see a change and reload
			// the template.
			m_lastSelectedView = null;
			base.HotReloadViewConfiguration();
		}

		protected override object LoadDataSource(Renvaren.UI.IFilterListView view)
		{
			// Related records are included only when the include filter holds boolean true; a
			// missing filter counts as false.
			bool includeRelated = true.Equals(TryGetFilterValue("include"));
			var showRelatedButton = m_searchButtons.OfType<ShowRelatedButton>().FirstOrDefault();
			if (showRelatedButton != null)
				showRelatedButton.ShowRelated = includeRelated;

			return CreateQuery(Relationship, (string)TryGetFilterValue("entity"), view?.FilterText, GetDueDate(), null, (int?)TryGetFilterValue("sort"),
				includeRelated);
		}

		/// <summary>
		/// Returns null when the filter does not exist, as with due and sort in calendar groups or
		/// include without a relationship target.
		/// </summary>
		private object TryGetFilterValue (string name)
		{
			var filter = m_filterGroup.Filters.FirstOrDefault (ff => ff.Name == name);
			if (filter != null)
				return filter.SelectedValue;
			return null;
		}

        void SetupSearchField(string filterEntity, bool hasViews)
        {
			string activity = Localization.GetPlural("activity");			// Activities

			string entity = filterEntity != null ? Localization.GetPlural(filterEntity) : activity;	// Opportunities
			string caption = entity;
			if ((string)m_filterGroup["View"].SelectedValue != "Default")
				caption = m_filterGroup["View"].SelectedText;	// My View

			// Without entity-specific views, the generic activity wording in the caption is
			// swapped for the entity's plural name.
			if (filterEntity != null && !hasViews)
				caption = caption.Replace(activity, entity).Replace("Activities", entity); // Activities (Business Opportunities)
            ListView.Caption = caption;
			ListView.EmptyFilterText = Localization.Format("FmtSearch", caption);
        }

        /// <summary>
        /// Without a preset selection, several creatable types prompt the user, one type is created
        /// directly, and none shows a message.
        /// </summary>
        void ExecuteNewCommand(int? selection)
        {
			if (selection == null)
			{
				string[] labels = GetActivityLabels(m_filterGroup["entity"]);
				if (labels.Length > 1)
					ListView.Form.MessageBox(new Action<int>(CreateNewActivity), Command.Label, false, Localization.Get("Cmd.Cancel"), labels);
				else if (labels.Length == 1)
					CreateNewActivity(0);
				else
					this.ListView.Form.SayLocalizedText("CantCreateActivity");
			}
			else
				CreateNewActivity(selection.Value);
		}

		static string[] ActivityStates = new string[] { "Open", "Completed", "Canceled", "Scheduled" };

		private IEnumerable<KeyValuePair<string, object>> GetActiveEntities()
		{
			return GetActiveEntities(m_filterGroup["entity"]);
		}
		void CreateNewActivity(int activityIndex)
		{
			string primaryName = GetActiveSelectedEntity(m_filterGroup["entity"], activityIndex);
			if (!string.IsNullOrEmpty (primaryName))
				this.CreateNewEntity(primaryName);
		}

		/// <summary>
		/// The index counts only creatable entities, in the same order GetActivityLabels builds its
		/// labels, so a prompt choice maps back to its entity.
		/// </summary>
		public static string GetActiveSelectedEntity(FilterItem entityFilter, int activityIndex)
		{
			return (string)GetActiveEntities(entityFilter)
				.Where(kv => CanCreateEntity((string)kv.Value))
				.Skip(activityIndex)		// skip what user selected
				.Select(kv => kv.Value)
				.FirstOrDefault();
		}

		public static bool CanCreateEntity(string entityName)
		{
			MetaEntity meta;
			return Metadata.Entities.TryGetValue(entityName, out meta) && meta.CanCreate() && ControllerFactory.Instance.HasEditor(entityName);
		}

		/// <summary>
		/// An empty or "activity" first value is the "All" entry and is skipped. For values [All,
		/// Email, Task], index 0 gives Email and Task, and index 2 gives Task. A list holding only
		/// All yields every known activity entity.
		/// </summary>
		public static IEnumerable<KeyValuePair<string, object>> GetActiveEntities(FilterItem entityFilter)
		{
			var values = entityFilter.Values;
			int skip = 0;
			if (values.Count > 0)
			{
				if (string.IsNullOrEmpty((string)values[0].Value) || (string)values[0].Value == "activity")
				{
					if (values.Count == 1)
						return Metadata.Activities.Select(name=> new KeyValuePair<string, object>(Localization.Get(name), name));
					skip = 1;
				}
			}

			int selectedIndex = -1;
			// One real entry left after the skip is always returned on its own, whatever the
			// selection.
			if (values.Count - skip == 1)
				selectedIndex = skip;
			else if (entityFilter.SelectedIndex >= skip)
				selectedIndex = entityFilter.SelectedIndex;
			if (selectedIndex >= 0)
				return new[] {values[selectedIndex]};

			return values.Skip(skip);
		}

		public static string[] GetActivityLabels(FilterItem entityFilter, bool allowPrivate)
		{
			var activityNames = GetActiveEntities(entityFilter).Where(kv => CanCreateEntity((string)kv.Value)).Select(x => x.Key).ToList();
			if (allowPrivate)
				activityNames.Add("Personal Event");

			return activityNames.ToArray();
		}

		public static string[] GetActivityLabels(FilterItem entityFilter)
		{
			return GetActivityLabels(entityFilter, false);
		}


		public string[] Labels
		{
			get
			{
				var items = GetActivityLabels(m_filterGroup["entity"]);
				// Returns null unless more than one type can be created, so single-type lists
				// never offer a choice.
				if (items.Length > 1)
					return items;
				return null;
			}
		}


		/// <summary>
		/// Builds the entity, view, due, sort and include filters and stores the group in
		/// m_filterGroup only at the end.
		/// </summary>
		public FilterGroup InitializeFilter(bool forCalendar)
        {
            var group = new FilterGroup();

			// entity
			var entities = Metadata.Activities.Select(n => (Value: n, Text: Localization.Get(n))).ToList();
			// Entity types are sorted by their localized labels, and "All" is inserted first with
			// the value "activity".
			entities.Sort((a, b) => string.Compare(a.Text, b.Text, StringComparison.CurrentCultureIgnoreCase));
			entities.Insert(0, (Value: "activity", Text: Localization.Get("ActivityFilter.All")));

            group.Filters.Add(new FilterItem("entity", Localization.Get("activity"), 
                entities.Select(n => new KeyValuePair<string, object>(n.Text, n.Value)).ToList()));

            if (!string.IsNullOrEmpty(m_allowedViewsConfiguration))
				BaseEntityList.SetupAllowedEntities(m_allowedViewsConfiguration, group[0]);

            // The initial entity is restored while "All" still carries "activity"; only then is
            // its value replaced by null.
            group.Filters[0].SelectedValue = LoadSaveInitialEntity(true, null);
			var values = group.Filters[0].Values;
			for (int i = 0; i < values.Count; ++i)
			{
				if (values[i].Value as string == "activity")
					values[i] = new KeyValuePair<string, object>(Localization.Get("ActivityFilter.All"), null);
			}

			// reload views on change
			group.Filters[0].Changed += (a, b) => LoadViewsFilter();

			// views
			var filter = new FilterItem("View", Localization.Get("Filter.View"));
			filter.AddOptions(new object[] { "Default", null });
			filter.SelectedIndex = 0;
			group.Filters.Add(filter);

            if (!forCalendar)
            {
				// due
				filter = new FilterItem("due", Localization.Get("ActivityFilter.Due"));
                // Values are days added to today's UTC midnight in GetDueDate; "Today" is 1, so
                // the bound is the next midnight.
                filter.AddOptions(new object[] 
                {
                    Localization.Get("ActivityFilter.All"), DUE_ALL,
                    Localization.Get("ActivityFilter.Today"), 1,
                    Localization.Get("ActivityFilter.Tomorrow"), 2,
                    Localization.Format("ActivityFilter.NextXdays", 7), 8,
                    Localization.Format("ActivityFilter.NextXdays", 30), 31,
                    Localization.Format("ActivityFilter.NextXdays", 90), 91,
                    Localization.Format("ActivityFilter.NextXmonths", 6), 183,
                    Localization.Format("ActivityFilter.NextXmonths", 12), 365,
                });
                group.Filters.Add(filter);

				// sort
				filter = new FilterItem("sort", Localization.Get("ActivityFilter.Sort"));
                // Values feed orderBy in CreateBaseFetchQuery, and null keeps the view's own
                // order.
                filter.AddOptions(new object[] 
                {
                    Localization.Get("ActivityFilter.Default"), null,
                    Localization.Get("ActivityFilter.SubjectAZ"), 0,
                    Localization.Get("ActivityFilter.SubjectZA"), 1,
                    Localization.Get("ActivityFilter.DateOldNew"), 2,
                    Localization.Get("ActivityFilter.DateNewOld"), 3,
                });
                group.Filters.Add(filter);
            }

			if (Relationship != null && Relationship.Target != null)
			{
				filter = new FilterItem("include", Localization.Get("ActivityFilter.Include"));
				filter.AddOptions(new object[]
				{
					Localization.Get("ActivityFilter.ThisRecord"), false,
					Localization.Get("ActivityFilter.RelatedRecords"), true
				});
				// The include filter starts from the app-wide setting for showing related
				// regarding records.
				filter.SelectedValue = AppSettings.Instance.ShowActivityRelatedRegarding;
				group.Filters.Add(filter);
			}

			m_filterGroup = group;
            return group;
        }

		/// <summary>
		/// File name is the unique name or "Activity", plus the numeric mode outside normal mode. A
		/// read with no saved entity falls back to the tour-plan, normal or relationship default,
		/// and finally to "activity".
		/// </summary>
		string LoadSaveInitialEntity(bool read, string entityName)
		{
			string fileName = UniqueName;
			if (string.IsNullOrEmpty(fileName))
				fileName = "Activity";
			if (ListMode != ViewMode.Normal)
				fileName += ((int)ListMode).ToString();

			string result = LoadSaveInitialEntity(fileName, read, entityName);
			if (read && result == null)
			{
				if (DoNotLoadDataSource)
					return AppSettings.Instance.TourplanInitialEntity;
				if (string.IsNullOrEmpty(UniqueName))
				{
					switch (ListMode)
					{
						case ViewMode.Normal:
							return AppSettings.Instance.ActivityListInitialEntity;
						case ViewMode.Relationship:
							return AppSettings.Instance.RelatedActivityListInitialEntity;
					}
				}
			}
			if (read && string.IsNullOrEmpty(result))
				result = "activity";
			return result;
		}

		/// <summary>
		/// Files hold a "V1" line followed by the entity name; any other first line reads as null.
		/// </summary>
		internal static string LoadSaveInitialEntity(string fileName, bool read, string entityName = null)
		{
			fileName += "Init.txt";
			var cfg = Configuration.Instance;
			if (read)
			{
				if (cfg.FileExists(fileName))
				{
					using (StreamReader reader = Configuration.Instance.OpenStorageReader(fileName))
					{
						if (reader.ReadLine() == "V1")
							return reader.ReadLine();
					}						
				}
				return null;
			}
			using (var writer = cfg.OpenStorageWriter(fileName, false))
			{
				writer.WriteLine("V1");
				writer.WriteLine(entityName);
			}
			return null;
		}

		public string QueryFetch
		{
			get { return m_repositoryConfig; }
		}

		/// <summary>
		/// Read by Reload and LoadSaveInitialEntity to switch to template-only loading with the
		/// tour-plan initial entity.
		/// </summary>
		public bool DoNotLoadDataSource { get; set; } = false;

		/// <summary>
		/// Stands for the "All" due option, and GetDueDate turns it into no date limit.
		/// </summary>
		const int DUE_ALL = -1000;
		private FilterGroup m_filterGroup;

		DateTime? GetDueDate()
		{
			// For example, 8 gives midnight UTC eight days ahead, covering today and the next
			// seven days.
			int selectedValue = (int?)TryGetFilterValue("due") ?? DUE_ALL;
			if (selectedValue == DUE_ALL)
				return null;

			DateTime now = DateTime.UtcNow;
			DateTime dueDate = new DateTime(now.Year, now.Month, now.Day, 0, 0, 0, DateTimeKind.Utc);
			dueDate = dueDate.AddDays(selectedValue);
			return dueDate;
		}

		/// <summary>
		/// The command is this instance only when the parent is editable, creation is allowed and
		/// at least one type is creatable; otherwise it is null.
		/// </summary>
		protected override void SetupCommand()
		{
			ICommand cmd = null;
			if (CheckParentIsEditable() && AllowCreateNew)
			{
				string[] names = GetActivityLabels(m_filterGroup["entity"]);
				if (names.Length > 0)
					cmd = this;
			}

			Command = cmd;
			// Listeners are notified only once the list is loaded.
			if (IsLoaded)
				OnCommandChanged();
		}

		string IMultiCommand.DefaultText { get { return Localization.Get("Cmd.Cancel"); } }
		/// <summary>
		/// A null selection makes Execute prompt for the activity type.
		/// </summary>
		int? IMultiCommand.Selection { get; set; }

		void ICommand.Execute()
		{
			Platform.LogUiCommand("New", this);
			var selection = ((IMultiCommand)this).Selection;
			ExecuteNewCommand(selection);
		}

		string ICommand.Label { get { return Localization.Get("Cmd", "New"); } }
		public string Name { get { return "New"; } }
	}
}
