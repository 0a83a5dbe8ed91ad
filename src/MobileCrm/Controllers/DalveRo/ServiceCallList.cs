/*
 * Drives the service-call list. It can narrow the list by a scanned barcode, by equipment when
 * opened as a lookup from a refrigerant tracking record, and by free text matched against linked
 * location and call-type fields. SetView works out _filter before the base view is set up, and
 * CustomizeQuery later turns it into a task link. SetupTemplates installs a selector that picks
 * the row template and, as a side effect, sets ListButtons. OnRowClick checks ListButtons to
 * decide whether a click opens the record. When barcode navigation mode is active, LoadDataSource
 * swaps the normal query for a local SQL lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MobileCrm.UI;
using Renvaren.Controls.CommonControls;
using Renvaren.UI;
using MobileCrm.Data.FetchXml;
using MobileCrm.Data;
using MobileCrm.Model;
using MobileCrm.Data.WebService;
using MobileCrm.Data.WebService.Xrm;
using Renvaren.Data;
using MobileCrm.Util;
using Renvaren.UI.DalveRo;

namespace MobileCrm.Controllers.DalveRo
{
    public class ServiceCallList : DynamicEntityList<servicecall>
    {
        /// <summary>
        /// Button names shared by the selected-row template and ListButtons.
        /// </summary>
        private const string NEW_BUTTON = "New";
        private const string MORE_BUTTON = "More";

        private int _templateRow;
        private int _templateRowSelected;
        private int _templateRowSelectedI;
        /// <summary>
        /// Equipment id taken from a refrigerant tracking lookup source; it is reset on every
        /// SetView, and null means no equipment restriction.
        /// </summary>
        private Guid? _filter;

        protected override void OnCommand()
        {
            BaseEntityForm form;
            // A cached servicecall form is closed before the base command runs.
            FormManager.Instance.TryGetCachedForm("servicecall", true, out form);
            if (form != null)
                form.Form.Close();
            base.OnCommand();
        }

        protected override void SetupTemplates(IFilterListView listView)
        {
            base.SetupTemplates(listView);

            _templateRow = ListTemplateManager.AddTemplate(listView, ControllerFactory.Instance.ListStyles, RowTemplates[0]);
            _templateRowSelected = ListTemplateManager.AddSelectedTemplate(listView, ControllerFactory.Instance.ListStyles, RowTemplates[0], -1);
            _templateRowSelectedI = ListTemplateManager.AddSelectedTemplate(listView, ControllerFactory.Instance.ListStyles, RowTemplates[0], -1, new string[] { MORE_BUTTON, NEW_BUTTON });
            // Unselected rows get the plain template. Selected rows in barcode mode get the
            // template without buttons and ListButtons is cleared; otherwise they get the More/New
            // template and ListButtons is set to match.
            listView.TemplateSelector = (s, o, b, l) =>
            {
                if (!b)
                    return _templateRow;

                if (NavigationUtil.Instance.BarcodeNavMode.IsActive)
                {
                    this.ListButtons = null;
                    return _templateRowSelected;
                }

                this.ListButtons = new string[] { MORE_BUTTON, NEW_BUTTON };
                return _templateRowSelectedI;
            };
        }

        protected override void OnRowClick(object sender, EventArgs args)
        {
            // A row click opens the record only when no buttons are shown, as in barcode mode, and
            // a row is selected; in normal mode the buttons handle the actions.
            if (this.ListButtons == null && Selected != null)
            {
                base.OnRowClick(sender, args);
            }
        }

        protected override void OnButtonClick(IListView view, string buttonName, servicecall entity, int row)
        {
            // If CloseAll fails, the user is told about unsaved data and nothing else happens.
            if (FormManager.Instance.CloseAll(false))
            {
                var pickEntity = DynamicEntity.LoadByPK<servicecall>("servicecall", entity.Id);

                if (pickEntity != null)
                {
                    // Actions are allowed only for calls with an open appointment or whose name
                    // equals the localized pending text; any other call is reported as completed.
                    // For a pending call, New shows the sync alert and More runs the base
                    // handling.
                    if (appointment.AnyOpenAppointmentsOnServiceCall(entity.Id) || pickEntity.name == Localization.Get("servicecall.pending"))
                    {
                        if (buttonName == NEW_BUTTON)
                        {
                            if (pickEntity.name != Localization.Get("servicecall.pending"))
                            {
                                var appointmentList = ControllerFactory.Instance.GetListController(appointment.EntityName);
                                // The new appointment dialog gets a servicecallid relationship
                                // targeting this call, so the appointment is linked to it.
                                appointmentList.Relationship = new Relationship(nameof(appointment.servicecallid)) { Target = entity };
                                FormManager.Instance.ShowNewDialog(appointment.EntityName, appointmentList.Relationship);
                            }
                            else
                            {
                                // Show info to user that service call have to be synchronized first
                                SayText(false, Localization.Get("Alert.SyncAddAppointment"));
                            }
                        }
                        else
                        {
                            base.OnButtonClick(view, buttonName, entity, row);

                            // After the base handling, the barcode hook receives the current
                            // filter text and the picked call.
                            BarCodeUtil.BarcodeNavigationHook(servicecall.EntityName, base.ListView.FilterText, pickEntity);
                        }
                    }
                    else
                    {
                        ListView.Form.SayText(Localization.Get("Alert.CallCompleted"));
                    }
                }
            }
            else
            {
                ListView.Form.SayText(Localization.Get("Alert.UnsavedData"));
            }
        }

        public override void SetView(ViewMode mode, IFilterListView listView)
        {
            this._filter = null;
            // Only when looking up from refrigeranttracking: the equipmentid reference, if present
            // and non-null, becomes the filter.
            if (this.LookupSource != null && this.LookupSource.Target.EntityName.Equals(refrigeranttracking.EntityName))
            {
                var target = this.LookupSource.Target as DynamicEntity;
                object equipmentRef;
                if (target != null && target.TryGetValue(nameof(refrigeranttracking.equipmentid), out equipmentRef) && equipmentRef != null)
                {
                    _filter = ((IReference)equipmentRef).Id;
                }
            }
            base.SetView(mode, listView);
        }

        protected override object LoadDataSource(IFilterListView view)
        {
            ((IWSListView)ListView).UseBarcodeButton = SetupOptionLookup.GetSetupOptionValue("UseBarcoding", false) && ListMode != ViewMode.Lookup;
            // The barcode button appears only when the UseBarcoding option is on and the list is
            // not a lookup. In barcode mode the rows come from GetServiceCallByBarcode instead of
            // the base query.
            if (NavigationUtil.Instance.BarcodeNavMode.IsActive)
            {
                return GetServiceCallByBarcode();
            }
            else
            {
                return base.LoadDataSource(view);
            }
        }

        private object GetServiceCallByBarcode()
        {
            BarCodeUtil.BarcodeNavigationHook(servicecall.EntityName, base.ListView.FilterText);

            // Matches service calls that have a task on equipment at the call's location whose
            // barcode equals the filter text.
            var equipmentQuery = @"
                        /* ServiceCallList-ByBarcode */
                        SELECT DISTINCT s.id AS id
                        FROM servicecall s
                        JOIN equipment e ON s.locationid = e.locationid
                        JOIN task t ON t.equipmentid = e.id AND t.servicecallid = s.id
                        WHERE e.barcode = ?";

            List<object> serviceCallIds;
            // With sublocation validation, a UNION adds calls with tasks on equipment in a
            // sublocation carrying the barcode. The filter text is passed twice, once for each ?
            // placeholder.
            if (SetupOptionLookup.GetSetupOptionValue("UseSublocationValidation", false))
            {
                equipmentQuery +=
                    @"
                        UNION
                        SELECT s.id AS id
                        FROM servicecall s
                        JOIN sublocation sl ON s.locationid = sl.locationid
                        JOIN equipment e ON e.sublocationid = sl.id
                        JOIN task t ON t.equipmentid = e.id AND t.servicecallid = s.id
                        WHERE sl.barcode = ?";
                serviceCallIds = Database.Instance.ExecuteQuery(equipmentQuery, ListView.FilterText, ListView.FilterText).Select(dataRecord => dataRecord["id"]).ToList();
            }
            else
            {
                serviceCallIds = Database.Instance.ExecuteQuery(equipmentQuery, ListView.FilterText).Select(dataRecord => dataRecord["id"]).ToList();
            }

            // The configured fetch is reused, but its filter is replaced by an id-in condition, so
            // other filters no longer apply. A barcode matching two calls yields a fetch for
            // exactly those two ids.
            var fetch = Fetch.Deserialize(m_repositoryConfig);
            fetch.Entity.Filter = new Filter();
            fetch.Entity.Filter.Where("id", "in", serviceCallIds);

            var repository = new DynamicRepository(fetch, typeof(servicecall), true);
            return repository.Execute<DynamicEntity>();
        }

        protected override void CustomizeQuery(string filterText, Fetch fetch)
        {
            // Adds an ordering on dateofcall and extra conditions, then hands the fetch to the
            // base class last.
            CreateAliases(fetch.Entity, new HashSet<string>(), null);

            fetch.Entity.OrderBy("dateofcall", true);
            var lnk = fetch.Entity.Links.FirstOrDefault(l => l.Name == appointment.EntityName);
            if (lnk != null)
            {
                // The appointment link becomes an outer join, and a condition on its
                // appointmentstatusid excludes the COMPLETE status.
                lnk.LinkType = "outer";

                fetch.Entity.Filter.AddCondition(lnk.Alias, "ne", appointmentstatus.GetAppointmentStatusIdByName("COMPLETE"), "appointmentstatusid");
            }

            if (_filter != null)
            {
                // Joins tasks by servicecallid and keeps only those on the _filter equipment, so
                // the list shows calls with work on that equipment.
                var lnkTask = new LinkEntity { Name = task.EntityName, To = "id", From = "servicecallid", };
                lnkTask.Filter.Where(task.equipmentidSN, _filter.Value);
                fetch.Entity.Links.Add(lnkTask);
            }

            var lnkLocation = fetch.Entity.Links.FirstOrDefault(l => l.Name == location.EntityName);
            if (lnkLocation != null)
            {
                // These conditions go into the first nested filter, which must already exist. The
                // "@@filter@@" placeholder lets typed text also match the location's city, name,
                // zip and state.
                fetch.Entity.Filter.Filters[0].AddCondition(lnkLocation.Alias, "like", "@@filter@@", "city");
                fetch.Entity.Filter.Filters[0].AddCondition(lnkLocation.Alias, "like", "@@filter@@", "name");
                fetch.Entity.Filter.Filters[0].AddCondition(lnkLocation.Alias, "like", "@@filter@@", "zip");
                fetch.Entity.Filter.Filters[0].AddCondition(lnkLocation.Alias, "like", "@@filter@@", "state");
            }

            var lnkCallType = fetch.Entity.Links.FirstOrDefault(l => l.Name == calltype.EntityName);
            if (lnkCallType != null)
            {
                // Typed text also matches the call type name.
                fetch.Entity.Filter.Filters[0].AddCondition(lnkCallType.Alias, "like", "@@filter@@", "name");
            }

            base.CustomizeQuery(filterText, fetch);
        }

    }
}
