/*
 * Lists equipment records and narrows them to the units tied to a related service call, labor
 * expense, consumed inventory or location. SetView records which kind of record opened the list,
 * and CustomizeQuery uses those flags to add task-based filters; for service calls, FilterByView
 * splits the query by the Assigned or Unassigned caption. When barcode navigation is active,
 * LoadDataSource first resolves the scanned code through raw SQL. It then reloads the matches
 * through the list's fetch and, when exactly one unit matches, acts on it at once. The Assign
 * button creates a default task through CreateDefaultTasks and then re-runs the filter.
 * SetupCommand publishes the list and its service call in Globals, so RefreshEquipmentList can
 * reload the list from elsewhere.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Data;

using Renvaren.UI;
using Renvaren.Data;

using MobileCrm.UI;
using MobileCrm.Data;
using MobileCrm.Model;
using MobileCrm.Util;
using MobileCrm.Data.FetchXml;

namespace MobileCrm.Controllers.DalveRo
{
    public class EquipmentList : DynamicEntityList
    {
        /// <summary>
        /// Button name added to every row in the unassigned view and matched in OnButtonClick.
        /// </summary>
        const string ASSIGN_BUTTON = "Assign";
        /// <summary>
        /// These captions are compared with ListView.Caption and CurrentView to pick filters,
        /// templates and barcode actions.
        /// </summary>
        public const string ViewUnassigned = "View Unassigned";
        public const string ViewAssigned = "View Assigned";
        public const string EquipmentLookup = "Equipment";

        /// <summary>
        /// Static, so one value is shared by every EquipmentList; CustomizeQuery fills it on first
        /// need and Initialize clears it so a newly initialized list resolves its own call.
        /// </summary>
        private static IReference _laborExpenseServiceCall;
        
        /// <summary>
        /// Resolved once per instance from the DefaultTaskStatus setup option, with "OPEN" passed
        /// as the default, and handed to every task that Assign creates.
        /// </summary>
        private readonly taskstatus _defaultTaskStatus;
        /// <summary>
        /// These three flags are set only in SetView, from the lookup target's entity name, and
        /// choose the branch taken in CustomizeQuery.
        /// </summary>
        private bool _isFromLaborExpense;
        private bool _isFromServiceCall;
        private bool _isFromConsumedInventory;

        /// <summary>
        /// Besides CustomizeQuery, this flag decides whether a lookup shows the barcode button.
        /// </summary>
        public bool IsFromSeviceCall
        {
            get { return _isFromServiceCall; } 
            set { _isFromServiceCall = value; }
        }

        public EquipmentList()
        {
            var setting = SetupOptionLookup.GetSetupOptionValue("DefaultTaskStatus", "OPEN");
            _defaultTaskStatus = taskstatus.GetTaskStatusByName(setting);
        }

        public override void Initialize(string entityName)
        {
            base.Initialize(entityName);
            // Drops the cached labor-expense service call, so the query does not reuse a call
            // found by an earlier list.
            _laborExpenseServiceCall = null;
        }

        public void RefreshList()
        {
            Reload(); 
        }
        
        protected override object LoadDataSource(IFilterListView view)
        {
            // A lookup that was not opened from a service call never shows the barcode button;
            // every other case follows the UseBarcoding option, which defaults to false.
            if (ListMode == ViewMode.Lookup && !_isFromServiceCall)
                ((Renvaren.UI.DalveRo.IWSListView)ListView).UseBarcodeButton = false;
            else
                // Barcoding
                ((Renvaren.UI.DalveRo.IWSListView)ListView).UseBarcodeButton = SetupOptionLookup.GetSetupOptionValue("UseBarcoding", false);

            // In barcode navigation the scan is resolved here before the normal fetch runs.
            if (NavigationUtil.Instance.BarcodeNavMode.IsActive)
            {
                // GetEquipmentByBarcode binds ListView.FilterText as its barcode parameter, so the
                // scanned code is placed in the filter text first.
                view.SetFilterText(NavigationUtil.Instance.BarcodeNavMode.Barcode, false);
                var result = GetEquipmentByBarcode();
                // Only null or an empty List<DynamicEntity>, which the sublocation path returns
                // when nothing matches, falls through to the base load.
                if (result != null && (result.GetType() != typeof (List<DynamicEntity>) || ((List<DynamicEntity>) result).Count > 0))
                    return result;
            }
            return base.LoadDataSource(view);
        }

        public override void SetView(ViewMode mode, IFilterListView listView)
        {
            base.SetView(mode, listView);
            if (LookupSource != null)
            {
                var source = LookupSource.Target as DynamicEntity;
                if (source != null)
                {
                    // Both sides are lowered, so "ServiceCall" and "servicecall" count as equal;
                    // when the target is not a DynamicEntity, the flags keep their earlier values.
                    _isFromServiceCall = (source.EntityName.ToLower() == "servicecall".ToLower());
                    _isFromLaborExpense = (source.EntityName.ToLower() == "laborexpense".ToLower());
                    _isFromConsumedInventory = (source.EntityName.ToLower() == "consumedinventory".ToLower());
                }
            }
        }

        protected override void SetupTemplates(IFilterListView listView)
        {
            // The unassigned view disables row clicks and gives each row More and Assign buttons;
            // other views keep each template's own buttons.
            var unassignedView = listView.Caption == ViewUnassigned;
            HandleRowClick = !unassignedView;

            foreach (ListTemplateManager.RowInfo row in RowTemplates)
            {
                if (unassignedView)
                    row.Buttons = new List<string> { "More", ASSIGN_BUTTON };
                ListTemplateManager.SetTemplate(listView, ControllerFactory.Instance.ListStyles, row, row.Buttons);
            }
        }

        protected override void SetupCommand()
        {
            // With a lookup target, the list and a service call are published for
            // RefreshEquipmentList; the target id is loaded as a servicecall whatever the target's
            // type.
            if (LookupSource != null && LookupSource.Target != null)
            {
                Globals.CurrentEquipmentList = this;
                Globals.CurrentServiceCall = DynamicEntity.LoadByPK<servicecall>(servicecall.EntityName, LookupSource.Target.Id);
                base.SetupCommand();
            }
            else
            {
                Globals.CurrentEquipmentList = null;
                Globals.CurrentServiceCall = null;
                // Without a lookup target the globals and the command are cleared together, so no
                // stale list or call stays published.
                Command = null;
            }
        }

        protected override void CustomizeQuery(string filterText, Fetch fetch)
        {
            // Tasks whose equipment id equals this localized pending marker do not count as having
            // equipment assigned.
            var pendingString = Localization.Get("PendingString");
            if (_isFromLaborExpense)
            {
                // The call is resolved once and cached in the static field, so later reloads skip
                // the laborexpense to appointment to service call walk.
                if (_laborExpenseServiceCall == null)
                    _laborExpenseServiceCall = GetSertviceCall(true);
                // A labor expense that leads to no service call leaves the query as the base builds it.
                if (_laborExpenseServiceCall == null)
                {
                    base.CustomizeQuery(filterText, fetch);
                    return;
                }

                // The cached reference is reloaded as a servicecall to read gpservicecallid, which
                // tasks use to point at their call.
                var sCall = DynamicEntity.LoadByPK<servicecall>(servicecall.EntityName, _laborExpenseServiceCall.Id);
                var taskFetch = new Fetch(task.EntityName);
                taskFetch.Entity.AddAttributes();
                taskFetch.Entity.Filter.Where(task.gpservicecallidSN, sCall.gpservicecallid);
                taskFetch.Entity.Filter.Where(task.gpequipmentidSN, "ne", pendingString);
                taskFetch.Entity.Filter.Where(task.gpequipmentidSN, "not-null", null);
                var tasks = DynamicRepository.ExecuteFetch<task>(taskFetch, false);
                // Example: tasks holding equipment A, A and B give [A, B], so only those two units
                // stay listed; with no such tasks, no id filter is added.
                var entities = tasks.Select(t => t.gpequipmentid).Distinct().ToList();
                if (entities.Any())
                    fetch.Entity.Filter.In(equipment.gpequipmentidSN, entities, false);
                // The lookup target is switched from the labor expense to its service call, so
                // later target checks see a servicecall.
                LookupSource.Target = _laborExpenseServiceCall;
            }
            else if (_isFromServiceCall || ListView.Form.Caption == Localization.Get(servicecall.EntityName))
            {
                if (LookupSource != null && LookupSource.Target.EntityName == servicecall.EntityName)
                    FilterByView(fetch);
            }
            else if (_isFromConsumedInventory)
            {
                // A target that is not a consumedinventory leaves the query exactly as the base
                // builds it.
                var consInv = LookupSource.Target as consumedinventory;
                if (consInv == null)
                {
                    base.CustomizeQuery(filterText, fetch);
                    return;
                }
                // The record is followed to its appointment and then to that appointment's service
                // call, whose tasks define the allowed equipment.
                var appointment = DynamicEntity.LoadByPK<MobileCrm.Model.appointment>(MobileCrm.Model.appointment.EntityName, consInv.appointmentid.Id);
                var sCall = DynamicEntity.LoadByPK<servicecall>(servicecall.EntityName, appointment.servicecallid.Id);
                var taskFetch = new Fetch(task.EntityName);
                taskFetch.Entity.AddAttributes();
                taskFetch.Entity.Filter.Where(task.gpservicecallidSN, sCall.gpservicecallid);
                taskFetch.Entity.Filter.Where(task.gpequipmentidSN, "ne", pendingString);
                taskFetch.Entity.Filter.Where(task.gpequipmentidSN, "not-null", null);
                var tasks = DynamicRepository.ExecuteFetch<task>(taskFetch, false);
                var entities = tasks.Select(t => t.gpequipmentid).Distinct().ToList();
                if (entities.Any())
                    fetch.Entity.Filter.In(equipment.gpequipmentidSN, entities, false);
                // As in the labor expense branch, the lookup target becomes the service call.
                LookupSource.Target = sCall;
            }
            // The base customization runs after this class's own filters in every branch that did
            // not return early.
            base.CustomizeQuery(filterText, fetch);
        }

        protected override void OnButtonClick(IListView view, string buttonName, DynamicEntity entity, int row)
        {
            if (buttonName == ASSIGN_BUTTON)
            {
                // Assign acts only when the lookup target is a service call; otherwise the click
                // does nothing.
                if (LookupSource != null && LookupSource.Target.EntityName == servicecall.EntityName)
                {
                    var serviceCall = DynamicEntity.LoadByPK<servicecall>(servicecall.EntityName, LookupSource.Target.Id);
                    var equip = DynamicEntity.LoadByPK<equipment>(MobileCrm.Model.equipment.EntityName, entity.Id);
                    if (equip == null || serviceCall == null)
                        throw new InvalidOperationException(string.Format("Could not load equipment id {0}. This should not happen.", entity.Id));
                    // The new task holds the status resolved in the constructor, and
                    // OnFilterChanged re-runs the query so FilterByView now treats the unit as
                    // assigned.
                    CreateDefaultTasks(serviceCall, equip, _defaultTaskStatus);
                    OnFilterChanged(ListView, null);
                }
            }
            else
            {
                base.OnButtonClick(view, buttonName, entity, row);
            }
        }

        /// <summary>
        /// Returns null when the list has neither a lookup target nor a relationship target, which
        /// makes LoadDataSource fall back to its normal load. A relationship to anything other than
        /// a location leaves both contexts null, so the query matches on the barcode alone.
        /// </summary>
        private object GetEquipmentByBarcode()
        {
            servicecall serviceCall = null;
            location location = null;
          
            if (LookupSource != null && LookupSource.Target != null)
            {
                if (LookupSource.Target.EntityName.Equals(servicecall.EntityName))
                {
                    serviceCall = DynamicEntity.LoadByPK<servicecall>(servicecall.EntityName, LookupSource.Target.Id);
                    if (serviceCall == null)
                    {
                        serviceCall = LookupSource.Target as servicecall;
                    }
                }
            }
            else if (Relationship != null && Relationship.Target != null)
            {
                if (Relationship.Target.EntityName.Equals(location.EntityName))
                {
                    location = DynamicEntity.LoadByPK<location>(location.EntityName, Relationship.Target.Id);
                }
            }
            else
            {
                return null;
            }

            // With sublocation validation, a unit matches by its own barcode or through the
            // barcode of its sublocation, combined with UNION.
            if (SetupOptionLookup.GetSetupOptionValue("UseSublocationValidation", false)) {

                // With a service call, tasks are joined on servicecallid "!=" in the unassigned
                // view and "=" otherwise; a location or service call context adds a locationid
                // condition. Placeholders are bound in the order they appear in the text.
                string query =
                    @"
                            /* EquipmentList-ByBarcode */
                            SELECT e.*
                            FROM equipment e " +
                    ((serviceCall != null) ? "JOIN task t ON t.equipmentid = e.id AND t.servicecallid " + (base.CurrentView.Equals(ViewUnassigned) ? "!=" : "=") + " ? " : "") + 
                    " WHERE " + ((location != null || serviceCall != null) ? " e.locationid = ? AND " : " ") + " e.barcode = ?" +
                    @"
                            UNION
                            SELECT e.*
                            FROM equipment e  
                            JOIN sublocation sl ON e.sublocationid = sl.id " +
                    ((serviceCall != null) ? "JOIN task t ON t.equipmentid = e.id AND t.servicecallid " + (base.CurrentView.Equals(ViewUnassigned) ? "!=" : "=") + " ? " : "") +
                    "WHERE sl.barcode = ?";

                IEnumerable<IDataRecord> res;
                // Example for a service call: task call id, location id, equipment barcode, task
                // call id again, sublocation barcode. The location id is taken from the
                // relationship target.
                if (serviceCall != null && Relationship != null)
                {
                    res = Database.Instance.ExecuteQuery(query, LookupSource.Target.Id, Relationship.Target.Id, ListView.FilterText, LookupSource.Target.Id, ListView.FilterText);
                }
                else if (location != null && Relationship != null)
                {
                    // Location context: location id, equipment barcode, sublocation barcode.
                    res = Database.Instance.ExecuteQuery(query, Relationship.Target.Id, ListView.FilterText, ListView.FilterText);
                }
                else
                {
                    // No context: only the two barcode placeholders remain.
                    res = Database.Instance.ExecuteQuery(query, ListView.FilterText, ListView.FilterText);
                }

                // The raw rows yield only ids; the equipment is reloaded through the list's own
                // fetch configuration.
                List<object> virtualEquipmentIds = res.Select(dataRecord => dataRecord["id"]).ToList();

                Fetch fetch1 = Fetch.Deserialize(m_repositoryConfig);
                // The filter operator is switched to OR before the id condition is added.
                fetch1.Entity.Filter.Operator = "OR";
                fetch1.Entity.Filter.Where("id", "in", virtualEquipmentIds);
                var repository = new DynamicRepository(fetch1, typeof (equipment), false);
                var equipments = repository.Execute<equipment>().ToList();
                // With exactly one match, the assigned view runs barcode navigation, the
                // unassigned view acts as if More were tapped on row 1, and any other view enters
                // the row.
                if (equipments.Count() == 1)
                {
                    if (CurrentView.Equals(ViewAssigned))
                    {
                        BarCodeUtil.BarcodeNavigationHook(equipment.EntityName, ListView.FilterText);
                    }
                    else if (CurrentView.Equals(ViewUnassigned))
                        OnButtonClick(ListView, "More", equipments.First(), 1);
                    else
                        ((Renvaren.UI.DalveRo.IWSListView)ListView).OnRowEntered();
                }

                // A new List<DynamicEntity> is returned, so an empty one lets LoadDataSource fall
                // back to the base load.
                return repository.Execute<DynamicEntity>().ToList();
            }
            else
            {
                string query = string.Empty;

               // Without sublocation validation, only the equipment's own barcode is matched.
               query = @"
                            /* EquipmentList-ByBarcode */
                            SELECT e.*
                            FROM equipment e " +
                        ((serviceCall != null) ? "JOIN task t ON t.equipmentid = e.id AND t.servicecallid " + (base.CurrentView.Equals(ViewUnassigned) ? "!=" : "=") + " ? " : "") + 
                       " WHERE " + ((location != null || serviceCall != null) ? " e.locationid = ? AND " : " ") + " e.barcode = ?";

                // The unassigned view replaces the query. It keeps units at the location that
                // carry the barcode but appear on no task of the service call, bound as call id,
                // barcode and location id.
                if (base.CurrentView.Equals(ViewUnassigned))
                {
                    query =
                        "SELECT e.* FROM equipment e JOIN location l ON e.locationid = l.id AND e.id NOT IN (SELECT equipmentid FROM task t WHERE t.servicecallid = ?) AND e.barcode = ? AND e.locationid = ? ";
                }
                IEnumerable<IDataRecord> res = null;
                if (base.CurrentView.Equals(ViewUnassigned) && serviceCall != null && Relationship != null)
                {
                    // The location comes from the service call itself rather than from the
                    // relationship target.
                    res = Database.Instance.ExecuteQuery(query, serviceCall.Id, ListView.FilterText, serviceCall.locationid.Id);
                }
                else if (serviceCall != null && Relationship != null)
                {
                    // Assigned or other view: task call id, location id from the relationship,
                    // barcode.
                    res = Database.Instance.ExecuteQuery(query, LookupSource.Target.Id, Relationship.Target.Id, ListView.FilterText);
                }
                else if (location != null && Relationship != null)
                {
                    // Location context: location id, then barcode.
                    res = Database.Instance.ExecuteQuery(query, Relationship.Target.Id, ListView.FilterText);
                }
                else
                {
                    res = Database.Instance.ExecuteQuery(query, ListView.FilterText);
                }

                List<object> virtualEquipmentIds = res.Select(dataRecord => dataRecord["id"]).ToList();

                Fetch fetch1 = Fetch.Deserialize(m_repositoryConfig);
                fetch1.Entity.Filter.Operator = "OR";
                fetch1.Entity.Filter.Where("id", "in", virtualEquipmentIds);

                var repository = new DynamicRepository(fetch1, typeof (equipment), true);
                var equipments = repository.Execute<equipment>().ToList();
                if (equipments.Count() == 1)
                {
                    if (CurrentView.Equals(ViewAssigned))
                    {
                        BarCodeUtil.BarcodeNavigationHook(equipment.EntityName, ListView.FilterText);
                    }
                    else if (CurrentView.Equals(ViewUnassigned))
                        OnButtonClick(ListView, "More", equipments.First(), 1);
                    else
                    {
                        // The single match is selected before the row is entered, so the row
                        // action applies to that unit.
                        SelectEntity(equipments.First());
                        ((Renvaren.UI.DalveRo.IWSListView)ListView).OnRowEntered();
                    }
                }

                return repository.Execute<equipment>();
            }
        }


        /// <summary>
        /// The query is split by caption. The unassigned view drops units already on the call's
        /// tasks and can limit results to a location. The assigned view keeps only units linked to
        /// a task of this call. An Equipment or empty caption can widen the location to all of the
        /// customer's locations.
        /// </summary>
        private void FilterByView(Fetch fetch)
        {
            var pendingString = Localization.Get("PendingString");

            var equipmentIds = GetEquipmentIds(pendingString);
            var serviceCall = DynamicEntity.LoadByPK<servicecall>(servicecall.EntityName, LookupSource.Target.Id);

            if (equipmentIds.Any())
            {
                // Example: assigned ids E1 and E2 give "ne E1", "ne E2" and "ne" the pending
                // marker, plus a location link when a location is known.
                if (ListView.Caption == ViewUnassigned)
                {

                    servicecall _serviceCall = null;
                    location _location = null;

                    if (LookupSource != null && LookupSource.Target != null)
                    {
                        if (LookupSource.Target.EntityName.Equals(servicecall.EntityName))
                        {
                            _serviceCall = DynamicEntity.LoadByPK<servicecall>(servicecall.EntityName, LookupSource.Target.Id);
                            if (_serviceCall == null)
                            {
                                _serviceCall = LookupSource.Target as servicecall;
                            }
                        }
                    }
                    else if (Relationship != null && Relationship.Target != null)
                    {
                        if (Relationship.Target.EntityName.Equals(location.EntityName))
                        {
                            _location = DynamicEntity.LoadByPK<location>(location.EntityName, Relationship.Target.Id);
                        }
                    }

                    var locLink = new LinkEntity
                    {
                        Alias = "locationLink",
                        Name = location.EntityName,
                        To = "locationid",
                        From = "id"
                    };
                    // Uses the relationship's location when present, otherwise the service call's
                    // location; a call without a location adds no location limit.
                    if (_location != null || _serviceCall.locationid != null)
                    {
                        locLink.Filter.Where("id", "eq", _location == null ? _serviceCall.locationid.Id : _location.Id);
                        fetch.Entity.Links.Add(locLink);
                    }

                    foreach (var equipmentId in equipmentIds)
                        fetch.Entity.Filter.Where(equipment.gpequipmentidSN, "ne", equipmentId);
                    fetch.Entity.Filter.Where(equipment.gpequipmentidSN, "ne", pendingString);
                }
                else if (ListView.Caption == ViewAssigned)
                {
                    // Links to tasks whose gpservicecallid equals the call's, so only units with a
                    // task on this call remain.
                    var link = new LinkEntity
                    {
                        Alias = "taskLink",
                        Name = task.EntityName,
                        To = "id",
                        From = "equipmentid"
                    };
                    link.Filter.Where("gpservicecallid", "eq", serviceCall.gpservicecallid);
                    fetch.Entity.Links.Add(link);
                }
            }
            else 
            {
                // The call has no assigned units, so the unassigned view only excludes the pending
                // marker, while the assigned view still adds the task link.
                switch (ListView.Caption)
                {
                    case ViewUnassigned:
                        fetch.Entity.Filter.Where(equipment.gpequipmentidSN,"ne",pendingString);
                        break;
                    case ViewAssigned:
                        fetch.Entity.AddAttributes();
                        var link = new LinkEntity
                        {
                            Alias = "taskLink",
                            Name = task.EntityName,
                            To = "id",
                            From = "equipmentid"
                        };
                        link.Filter.Where("gpservicecallid", "eq", serviceCall.gpservicecallid);
                        fetch.Entity.Links.Add(link);
                        break;
                    case EquipmentLookup:
                    case "":
                        // The cast throws an InvalidCastException when the lookup target is not a
                        // servicecall.
                        var _servicecall = (servicecall)LookupSource.Target;
                        if (_servicecall.locationid == null)
                        {
                            // When the call has no location, all locationid conditions are
                            // removed. If the call has a customer, an OR group is added: customer
                            // locations L1 and L2 give locationid = L1 OR locationid = L2. With no
                            // customer, no location limit is left.
                            fetch.Entity.Filter.Conditions.RemoveAll(c => c.Attribute == "locationid");
                            if (_servicecall.customerid != null)
                            {
                                var locations = customer.GetAllCustomersLocations(_servicecall.customerid.Id);
                                var filter = fetch.Entity.Filter.Or();
                                foreach (var _location in locations)
                                {
                                    filter.Where(equipment.locationidSN, _location.id);
                                }
                            }
                        }

                        break;
                }

            }
        }

        /// <summary>
        /// Returns the distinct equipment id strings on the lookup target's tasks, excluding nulls
        /// and the pending marker. Tasks are matched by servicecallid, which is the record id,
        /// rather than by gpservicecallid.
        /// </summary>
        private List<string> GetEquipmentIds(string pendingString)
        {
            var taskFetch = new Fetch(task.EntityName);
            taskFetch.Entity.AddAttribute(task.gpequipmentidSN, false);
            taskFetch.Entity.Filter.Where(task.servicecallidSN, "eq", LookupSource.Target.Id);
            taskFetch.Entity.Filter.Where(task.gpequipmentidSN, "ne", pendingString);
            taskFetch.Entity.Filter.Where(task.gpequipmentidSN, "not-null", string.Empty);
            
            var tasks = DynamicRepository.ExecuteFetch(taskFetch, true);
            var result = tasks.Select(eq => Convert.ToString(eq[equipment.gpequipmentidSN])).Distinct().ToList();

            return result;
        }

        /// <summary>
        /// A relationship to a service call wins. Otherwise, when asked to and the lookup target is
        /// a labor expense, compared case-insensitively, the method walks laborexpense to
        /// appointment to service call. It returns null as soon as a link is missing.
        /// </summary>
        private servicecall GetSertviceCall(bool fromLookupSource = false)
        {
            servicecall sCall = null;
            if (Relationship != null && Relationship.Target.EntityName == servicecall.EntityName)
            {
                sCall = DynamicEntity.LoadByPK<servicecall>(servicecall.EntityName, Relationship.Target.Id);
            }
            else if (fromLookupSource && (string.Equals(LookupSource.Target.EntityName, "laborexpense", StringComparison.CurrentCultureIgnoreCase)))
            {
                var appointmentRef = ((laborexpense) LookupSource.Target).appointmentid;
                appointment appointment = null;
                if (appointmentRef != null)
                {
                    appointment = DynamicEntity.LoadByPK<MobileCrm.Model.appointment>(MobileCrm.Model.appointment.EntityName, appointmentRef.Id);
                }
                if (appointment != null && appointment.servicecallid != null)
                {
                    sCall = DynamicEntity.LoadByPK<servicecall>(servicecall.EntityName, appointment.servicecallid.Id);
                }
            }
            return sCall;
        }

        /// <summary>
        /// Creates one DEFAULT task linking the equipment to the service call, then syncs the
        /// call's equipment id: blank when several units are assigned, the single unit's id when
        /// one is. A unit still holding the pending marker is not counted.
        /// </summary>
        public static void CreateDefaultTasks(servicecall serviceCall, equipment equipment, taskstatus taskStatus)
        {
            var task = DynamicEntity.CreateNew<MobileCrm.Model.task>();
            task.completiondate = null;
            task.name = "DEFAULT - DEFAULT TASK";
            task.gptasklevel = "Task: DEFAULT";
            task.description = "DEFAULT TASK";
            task.equipmentid = equipment;
            task.gpequipmentid = equipment.gpequipmentid;
            task.gpservicecallid = serviceCall.gpservicecallid;
            task.gpsublocationid = null;
            task.gpsubtaskcode = string.Empty;
            task.gpsubtasklinenumber = 0;
            task.gptaskcode = "DEFAULT";
            task.gptasklinenumber = 16384;
            task.recordlevel = 4;
            task.gptasklistid = string.Empty;
            task.servicecallid = serviceCall;
            task.gpservicecallid = serviceCall.gpservicecallid;
            task.taskstatusid = taskStatus;
            // The task is saved before the fetch below, so the newly assigned unit is counted.
            task.Save();
            // update the equipment assigned to this service call
            var taskFetch = new Fetch(MobileCrm.Model.task.EntityName);
            taskFetch.Entity.AddAttribute("id", false);
            taskFetch.Entity.AddAttribute(task.gpequipmentidSN, false);
            taskFetch.Entity.Filter.Where(task.gpservicecallidSN, serviceCall.gpservicecallid);
            taskFetch.Entity.Filter.Where(task.gpequipmentidSN, "not-null", null);
            taskFetch.Entity.Filter.Where(task.gpequipmentidSN, "ne", Localization.Get("PendingString"));
            var tasks = DynamicRepository.ExecuteFetch<MobileCrm.Model.task>(taskFetch, false);
            var entities = tasks.Select(t => t.gpequipmentid).Distinct().ToList();
            // Example: the call already has a task for A, and B is assigned, so the count is 2 and
            // the id is blanked. Assigning A to a call with no tasks gives a count of 1 and sets
            // A. A count of 0 leaves the call unsaved.
            int numberOfEquipment = entities.Count();
            if (numberOfEquipment > 1)
            {
                //multiple equipments are assinged to servicecall
                serviceCall.gpequipmentid = string.Empty;
                serviceCall.Save();
            }
            else if (numberOfEquipment == 1)
            {
                // set equipments equipmentid
                serviceCall.gpequipmentid = entities.First();
                serviceCall.Save();
            }
        }

        /// <summary>
        /// Reloads the list that SetupCommand last published; it does nothing when none is
        /// published.
        /// </summary>
        public static void RefreshEquipmentList()
        {
            var equipmentList = (EquipmentList)Globals.CurrentEquipmentList;
            if (equipmentList == null) 
				return;
            equipmentList.Reload();
        }
    }
}
