/*
 * Drives a labor-expense list screen: it picks a row template per record, builds the query with
 * week filters and search conditions, shows the technician's summed hours in the caption, and
 * saves timesheet report requests. CustomizeQuery writes the list caption, and the three report
 * builders later read it back with StartsWith to choose the week, so the caption text and the
 * report period must stay in step. OnCommand reads three setup options into fields, and
 * OnActionSelected uses them to match the button indexes it offered. When "All Timesheet Entries"
 * is chosen, a second request for the previous week is also saved. Deleting asks for confirmation,
 * closes any cached form showing the deleted record, and reloads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using MobileCrm.Model;
using MobileCrm.UI;
using MobileCrm.Util;
using Renvaren.UI;

namespace MobileCrm.Controllers.DalveRo
{
    public class LaborExpenseList : DynamicEntityList
    {
        #region Fields

        /// <summary>
        /// Filled from setup options in OnCommand and read again in OnActionSelected, so they only
        /// hold valid values after a command prompt has been shown.
        /// </summary>
        bool _useTechnicainHelper;
        bool _useWorkCrewJobCost;
        bool _useWorkCrewService;

        /// <summary>
        /// Filter values compared with the selected value of the first filter in CustomizeQuery;
        /// the filter group must supply exactly these strings for a week range to apply.
        /// </summary>
        public static string AllTimeSheetEntries = "All Timesheet Entries";
        public static string CurrentWorkWeek = "Current Week";
        public static string PreviousWorkWeek = "Previous Week";

        /// <summary>
        /// Recomputed from the "ShowTechnicianTotalLaborHours" setup option on every CustomizeQuery
        /// call, with a case-insensitive comparison to "True".
        /// </summary>
        bool _ShowTechnicianTotalLaborHours;

        #endregion

        public LaborExpenseList()
        {
    		// Sets a one-entry ListButtons array holding the literal "placeholder".
    		this.ListButtons = new[] { "placeholder" };
        }

        #region Overriden Methods
        
        public override void Reload()
        {
            // After the base reload, the form manager is sent an application event of kind Close.
            base.Reload();
            ApplicationEvent appEvent = new ApplicationEvent { Kind = ApplicationEventKind.Close };
            FormManager.Instance.OnApplicationEvent(appEvent);
        }
        
        #region DynamicEntityList
        
        /// <summary>
        /// Template indexes returned by SetupTemplates; MyTemplateSelector depends on each selected
        /// index being its unselected index plus one.
        /// </summary>
        int _unselectedRowI;
        int _selectedRowI;
        int _unselectedRowII;
        int _selectedRowII;
        
        protected override void SetupTemplates(IFilterListView listView)
        {
            base.SetupTemplates(listView);
            // Clears any templates the base registered, so the four added below are the only ones
            // the selector can return.
            ListView.ClearTemplates();
            _unselectedRowI = ListTemplateManager.AddTemplate(listView, ControllerFactory.Instance.ListStyles, RowTemplates[0]);
            // Each selected template is registered right after its unselected partner, with "More"
            // and "Delete" buttons that OnButtonClick handles.
            _selectedRowI = ListTemplateManager.AddSelectedTemplate(listView, ControllerFactory.Instance.ListStyles, RowTemplates[0], -1, new[] { "More", "Delete" });
            
            _unselectedRowII = ListTemplateManager.AddTemplate(listView, ControllerFactory.Instance.ListStyles, RowTemplates[1]);
            _selectedRowII = ListTemplateManager.AddSelectedTemplate(listView, ControllerFactory.Instance.ListStyles, RowTemplates[1], -1, new[] { "More", "Delete" });
            
            listView.TemplateSelector = MyTemplateSelector;
            // Row clicks are turned off; rows act only through their More and Delete buttons.
            HandleRowClick = false;
        }
        
        /// <summary>
        /// Reloads the labor expense by the row's id for every row it draws; cost type 1 uses the
        /// first template pair and anything else, including a missing record or a row that is not a
        /// DynamicEntity, uses the second pair.
        /// </summary>
        int MyTemplateSelector(object sender, object rowData, bool isSelectedRow, IList<ListViewCell> list)
        {
        	int template;
        	var r = rowData as DynamicEntity;
        	// A non-DynamicEntity row is looked up with Guid.Empty, which in practice yields no
        	// record and falls through to the second template.
        	var expense = DynamicEntity.LoadByPK<laborexpense>("laborexpense", r != null ? r.Id: Guid.Empty);
        	if (expense != null && expense.costtype == 1)
        		template = _unselectedRowI;
        	else 
        		template = _unselectedRowII;
            // Adding one turns the unselected index into the selected one, for example 4 becomes
            // 5, so the AddTemplate calls above must stay in pairs.
            if (isSelectedRow) 
            	template++;
            return template;
        }

        protected override void CustomizeQuery(string filterText, Fetch fetch)
        {
            #region Display Technician Total Labor Hours
            _ShowTechnicianTotalLaborHours = SetupOptionLookup.GetSetupOptionValue("ShowTechnicianTotalLaborHours", string.Empty).Equals("True", StringComparison.InvariantCultureIgnoreCase);

            // Under a related record, for example an appointment, the week filter group is removed
            // and the caption shows only that appointment's hours, or nothing.
            if (Relationship != null)
            {
                if (_ShowTechnicianTotalLaborHours)
                {
                    var hoursFetch = new Fetch("laborexpense");
                    hoursFetch.Entity.AddAttribute("hoursunits", false);
                    hoursFetch.Entity.AddAttribute("transactiondate", false);
                    hoursFetch.Entity.AddAttribute("costtype", false);
                    hoursFetch.Entity.AddAttribute("employeeid", false);
                    hoursFetch.Entity.Filter.Where("costtype", "eq", 1);
                    hoursFetch.Entity.Filter.Where("appointmentid", "eq", Relationship.Target.Id);
                    // Hours count only cost type 1 entries on this appointment that belong to the
                    // employee mapped from the device's GP technician id.
                    hoursFetch.Entity.Filter.Where("employeeid", "eq", employee.GetEmployeeByGpTechnicianId(AppSettings.Instance.GPTechnicianId).id);

                    // Sums hoursunits over the matching rows; with no rows the sum is zero, so the
                    // caption still shows a value.
                    var hours = DynamicRepository.ExecuteFetch<laborexpense>(hoursFetch).Sum(e => e.hoursunits);
                    
                    ListView.FilterGroup = null;
                    ListView.Caption = String.Format(Localization.Get("laborexpense.currentappointmentlaborhours"));
                    ListView.Caption += String.Format(Localization.Get("laborexpense.myhours"), hours);
                }
                else
                {
                    ListView.FilterGroup = null;
                    ListView.Caption = string.Empty;
                }
                
            }
            else if (ListView.FilterGroup != null)
            {
                // currentweek becomes the caption prefix, which LoadReport, LoadReportAll and
                // LoadReport(string) later match with StartsWith.
                var currentweek = string.Empty;
                var hoursFetch = new Fetch("laborexpense");
                if (_ShowTechnicianTotalLaborHours)
                {
                    ListView.Caption = string.Empty;

                    hoursFetch.Entity.AddAttribute("hoursunits", false);
                    hoursFetch.Entity.AddAttribute("transactiondate", false);
                    hoursFetch.Entity.AddAttribute("costtype", false);
                    hoursFetch.Entity.AddAttribute("employeeid", false);                    
                }

                // Only the first filter's selected value is checked; a value outside the three
                // known strings adds no date condition and leaves the caption empty.
                if ((string)ListView.FilterGroup.Filters.First().SelectedValue == CurrentWorkWeek)
                {
                    fetch.Entity.Filter.Where("transactiondate", "ge", StartEndWeekDates.Instance.CurrentWeekStartDate);
                    currentweek = Localization.Get("laborexpense.currentweek");
                    if (_ShowTechnicianTotalLaborHours)
                    {
                        hoursFetch.Entity.Filter.Where("transactiondate", "ge", StartEndWeekDates.Instance.CurrentWeekStartDate);
                        hoursFetch.Entity.Filter.Where("costtype", "eq", 1);
                        hoursFetch.Entity.Filter.Where("employeeid", "eq", employee.GetEmployeeByGpTechnicianId(AppSettings.Instance.GPTechnicianId).id);
                    }
                }

                else if ((string)ListView.FilterGroup.Filters.First().SelectedValue == PreviousWorkWeek)
                {
                    fetch.Entity.Filter.Where("transactiondate", "ge", StartEndWeekDates.Instance.PreviousWeekStartDate);
                    fetch.Entity.Filter.Where("transactiondate", "le", StartEndWeekDates.Instance.PreviousWeekEndDate);
                    currentweek = Localization.Get("laborexpense.previousweek");
                    if (_ShowTechnicianTotalLaborHours)
                    {
                        hoursFetch.Entity.Filter.Where("transactiondate", "ge", StartEndWeekDates.Instance.PreviousWeekStartDate);
                        hoursFetch.Entity.Filter.Where("transactiondate", "le", StartEndWeekDates.Instance.PreviousWeekEndDate);
                        hoursFetch.Entity.Filter.Where("costtype", "eq", 1);
                        hoursFetch.Entity.Filter.Where("employeeid", "eq", employee.GetEmployeeByGpTechnicianId(AppSettings.Instance.GPTechnicianId).id);
                    }
                }
                else if ((string)ListView.FilterGroup.Filters.First().SelectedValue == AllTimeSheetEntries)
                {
                    // "All" still spans only two weeks, from the previous week's start to the
                    // current week's end.
                    fetch.Entity.Filter.Where("transactiondate", "ge", StartEndWeekDates.Instance.PreviousWeekStartDate);
                    fetch.Entity.Filter.Where("transactiondate", "le", StartEndWeekDates.Instance.CurrentWeekEndDate);
                    currentweek = Localization.Get("laborexpense.alltimesheetentries");
                    // Setting hoursFetch to null skips the hours query, so for all entries the
                    // caption holds just the label.
                    if (_ShowTechnicianTotalLaborHours)
                        hoursFetch = null;
                }

                // Only one hours fetch runs, with the same date bounds as the list: for the
                // previous week, for example, costtype 1 entries between that week's start and end
                // for this technician.
                if (_ShowTechnicianTotalLaborHours && hoursFetch != null)
                {                    
                    var hours = DynamicRepository.ExecuteFetch<laborexpense>(hoursFetch).Sum(e => e.hoursunits);
                    ListView.Caption = currentweek;
                    ListView.Caption += String.Format(Localization.Get("laborexpense.myhours"), hours);
                }
                else
                {
                    ListView.Caption = currentweek;
                }
            }

            // Aliases must exist before the link walk below, because each added condition
            // addresses a linked entity by its Alias.
            CreateAliases(fetch.Entity, new HashSet<string>(), null);

            // Adds like-conditions with the @@filter@@ value to the first filter group, so search
            // text also matches the service call description, customer names, and location name
            // and address fields reached through the appointment's links.
            if (fetch.Entity.Links != null && fetch.Entity.Filter != null)
            {
                var appointmentLink = fetch.Entity.Links.FirstOrDefault(l => l.Name == "appointment");
                if (appointmentLink != null)
                {
                    var serviceLink = appointmentLink.Links.FirstOrDefault(l => l.Name == "servicecall");
                    if (serviceLink != null)
                    {
                        // This writes to Filters[0] directly, so the base query must already
                        // contain at least one nested filter when an appointment/servicecall link
                        // is present.
                        fetch.Entity.Filter.Filters[0].AddCondition(serviceLink.Alias, "like", "@@filter@@", "description");
                        var customerLink = serviceLink.Links.FirstOrDefault(l => l.Name == "customer");
                        if (customerLink != null)
                        {
                            fetch.Entity.Filter.Filters[0].AddCondition(customerLink.Alias, "like", "@@filter@@", "name");
                            fetch.Entity.Filter.Filters[0].AddCondition(customerLink.Alias, "like", "@@filter@@", "customername");
                        }
                        var locationLink = serviceLink.Links.FirstOrDefault(lo => lo.Name == "location");
                        if (locationLink != null)
                        {
                            fetch.Entity.Filter.Filters[0].AddCondition(locationLink.Alias, "like", "@@filter@@", "name");
                            fetch.Entity.Filter.Filters[0].AddCondition(locationLink.Alias, "like", "@@filter@@", "locationname");
                            fetch.Entity.Filter.Filters[0].AddCondition(locationLink.Alias, "like", "@@filter@@", "address1");
                            fetch.Entity.Filter.Filters[0].AddCondition(locationLink.Alias, "like", "@@filter@@", "address2");
                            fetch.Entity.Filter.Filters[0].AddCondition(locationLink.Alias, "like", "@@filter@@", "city");
                            fetch.Entity.Filter.Filters[0].AddCondition(locationLink.Alias, "like", "@@filter@@", "state");
                            fetch.Entity.Filter.Filters[0].AddCondition(locationLink.Alias, "like", "@@filter@@", "zip");
                        }
                    }
                    // Job locations get the same address conditions as service call locations, so
                    // either kind of appointment can be found by address.
                    var jobLink = appointmentLink.Links.FirstOrDefault(l => l.Name == "job");
                    if (jobLink != null)
                    {
                        var locationLink = jobLink.Links.FirstOrDefault(l => l.Name == "location");
                        if (locationLink != null)
                        {
                            fetch.Entity.Filter.Filters[0].AddCondition(locationLink.Alias, "like", "@@filter@@", "name");
                            fetch.Entity.Filter.Filters[0].AddCondition(locationLink.Alias, "like", "@@filter@@", "locationname");
                            fetch.Entity.Filter.Filters[0].AddCondition(locationLink.Alias, "like", "@@filter@@", "address1");
                            fetch.Entity.Filter.Filters[0].AddCondition(locationLink.Alias, "like", "@@filter@@", "address2");
                            fetch.Entity.Filter.Filters[0].AddCondition(locationLink.Alias, "like", "@@filter@@", "city");
                            fetch.Entity.Filter.Filters[0].AddCondition(locationLink.Alias, "like", "@@filter@@", "state");
                            fetch.Entity.Filter.Filters[0].AddCondition(locationLink.Alias, "like", "@@filter@@", "zip");
                        }
                    }
                }                
            }
            
            #endregion
            
            // The base runs last, after the date conditions and linked search conditions are in
            // place.
            base.CustomizeQuery(filterText, fetch);
        }
        
        #endregion

        #endregion

        #region Protected Methods
    
        protected override void SetupCommand()
        {
            base.SetupCommand();
            // Under an appointment the command adds a labor expense directly; elsewhere it opens
            // the action menu built in OnCommand.
            if (Relationship != null && Relationship.Target.EntityName == "appointment")
                Command = CommandFactory.Create(this, "New", "Add " + Localization.Get("laborexpense"), form => form.OnCommand());
            else
                Command = CommandFactory.Create(this, Localization.Get("Cmd.Action"), Localization.Get("Cmd.Action"), form => form.OnCommand());
        }

        protected override void OnCommand()
        {
            // Matches SetupCommand: under an appointment there is no menu, just a new-record form
            // tied to the relationship.
            if (Relationship != null && Relationship.Target.EntityName == "appointment")
            {
                ShowEditDialog(null);
            }
            else
            {
                // These options are compared to "True" with an exact, case-sensitive match.
                _useTechnicainHelper = SetupOptionLookup.GetSetupOptionValue("UseTechnicianHelper", string.Empty) == "True";
                _useWorkCrewJobCost = SetupOptionLookup.GetSetupOptionValue("UseWorkCrewJobCost", string.Empty) == "True";
                _useWorkCrewService = SetupOptionLookup.GetSetupOptionValue("UseWorkCrewService", string.Empty) == "True";

                if (_useTechnicainHelper || _useWorkCrewJobCost || _useWorkCrewService)
                {
                    // The button order fixes the indexes OnActionSelected receives: 0 add, 1
                    // report for all employees, 2 pick an employee.
                    ListView.Form.MessageBox(
                        (int action) => { OnActionSelected(action); },
                        Localization.Get("Cmd.SelectAction"),
                        true,
                        Localization.Get("Cmd.Cancel"),
                        new[] { Localization.Get("TimeSheet.Add"), Localization.Get("TimeSheet.ReportAll"), Localization.Get("TimeSheet.Select") }
                        );
                }
                else
                {
                    // With no helper or crew option only indexes 0 and 1 can come back, and 1
                    // means a report for the current user alone.
                    ListView.Form.MessageBox(
                        (int action) => { OnActionSelected(action); },
                        Localization.Get("Cmd.SelectAction"),
                        true,
                        Localization.Get("Cmd.Cancel"),
                        new[] {
                            Localization.Get("TimeSheet.Add"),
                            Localization.Get("TimeSheet.Report")
                        });
                }
            }
        }
        
        /// <summary>
        /// Receives the index of the button pressed in the menu from OnCommand and reads the option
        /// fields that OnCommand set just before.
        /// </summary>
        void OnActionSelected(int action)
        {
            switch (action) 
            {
                case 0:
                    ShowEditDialog(null);
                    break;
                case 1:
                    // The same option test as in OnCommand, so index 1 gets the report that
                    // matches the label shown.
                    if (_useWorkCrewJobCost || _useTechnicainHelper || _useWorkCrewService)
                    {
                        BuildTimeSheetReportForm(LoadReportAll());
                    }
                    else
                    {
                        BuildTimeSheetReportForm(LoadReport());
                    }
                    break;
                case 2:                                        
                    if (_useTechnicainHelper || _useWorkCrewJobCost || _useWorkCrewService)
                    {                        
                        // Opens an employee picker tied to labor expenses; the picked reference
                        // goes to LoadEmployeeReport.
                        LookupForm.SelectEntityDialog(new Relationship("laborexpense"), Selected, LoadEmployeeReport, null, false, "employee");
                    }
                    break;
            }
        }

        void LoadEmployeeReport(IReference employee)
        {
            // Carries on only when an employee was picked and every open form agreed to close.
            if (employee != null && FormManager.Instance.CloseAll(true))
            {
                var emp = DynamicEntity.LoadByPK<MobileCrm.Model.employee>("employee", employee.Id);
                
                // The report is keyed by the employee's gpemployeeid, not by the record id.
                var report = LoadReport(emp.gpemployeeid);
                BuildTimeSheetReportForm(report);
            }                
        }

        void BuildTimeSheetReportForm(timesheetreportrequest report)
        {
            FormManager.Instance.ShowEditDialog(report, Relationship);
        }

        /// <summary>
        /// Builds and saves a report request for the current user whose end date follows the
        /// caption prefix; for the all-entries caption it also saves a previous-week request first.
        /// </summary>
        timesheetreportrequest LoadReport()
        {
            var report = DynamicEntity.CreateNew<timesheetreportrequest>();

            // No prefix matches when the list is under an appointment, because the caption then
            // starts with the appointment label, so transactionenddate is left as CreateNew gave
            // it.
            if (ListView.Caption.StartsWith(Localization.Get("laborexpense.previousweek"), StringComparison.OrdinalIgnoreCase))
                report.transactionenddate = StartEndWeekDates.Instance.PreviousWeekEndDate;
            else if (ListView.Caption.StartsWith(Localization.Get("laborexpense.currentweek"), StringComparison.OrdinalIgnoreCase))
                report.transactionenddate = StartEndWeekDates.Instance.CurrentWeekEndDate;
            else if (ListView.Caption.StartsWith(Localization.Get("laborexpense.alltimesheetentries"), StringComparison.OrdinalIgnoreCase))
            {
                report.transactionenddate = StartEndWeekDates.Instance.CurrentWeekEndDate;
                LoadPreviousWeekReport(LoadReportFor.CurrentUser);
            }

            // Every request covers job cost, service and unbilled entries as one comma-joined
            // string.
            report.transactiontype = string.Join(",", new[] { TransactionType.JobCost, TransactionType.Service, TransactionType.Unbilled });
            report.gpappointmentid = String.Empty;
            report.gpjobnumber = String.Empty;
            report.gpcostcodealias = String.Empty;
            report.signature = String.Empty;
            report.isattachment = false;
            report.gptechnicianid = AppSettings.Instance.GPTechnicianId;
            report.employeelist = AppSettings.Instance.GPEmployeeId;
            report.modifiedon = DateTime.Now;

            // The request is saved before the edit form opens, so it exists even if that form is
            // cancelled.
            report.Save();
            return report;
        }

        /// <summary>
        /// Like LoadReport, but employeelist names everyone who has labor expenses in the chosen
        /// range, falling back to the current user.
        /// </summary>
        timesheetreportrequest LoadReportAll()
        {
            var report = DynamicEntity.CreateNew<timesheetreportrequest>();
            // Defaults stand for the current week when no caption prefix matches.
            var startDate = StartEndWeekDates.Instance.CurrentWeekStartDate;
            report.transactionenddate = StartEndWeekDates.Instance.PreviousWeekEndDate;
            report.transactionenddate = StartEndWeekDates.Instance.CurrentWeekEndDate;

            if (ListView.Caption.StartsWith(Localization.Get("laborexpense.previousweek"), StringComparison.OrdinalIgnoreCase))
            {
                startDate = StartEndWeekDates.Instance.PreviousWeekStartDate;
                report.transactionenddate = StartEndWeekDates.Instance.PreviousWeekEndDate;
            }
            else if (ListView.Caption.StartsWith(Localization.Get("laborexpense.currentweek"), StringComparison.OrdinalIgnoreCase))
            {
                startDate = StartEndWeekDates.Instance.CurrentWeekStartDate;
                report.transactionenddate = StartEndWeekDates.Instance.CurrentWeekEndDate;
            }
            else if (ListView.Caption.StartsWith(Localization.Get("laborexpense.alltimesheetentries"), StringComparison.OrdinalIgnoreCase))
            {
                // For all entries the range covers both weeks, and a separate previous-week
                // request for all employees is saved as well.
                startDate = StartEndWeekDates.Instance.PreviousWeekStartDate;
                report.transactionenddate = StartEndWeekDates.Instance.CurrentWeekEndDate;
                LoadPreviousWeekReport(LoadReportFor.All);
            }

            var fetch = new Fetch("employee");
            fetch.Entity.AddAttributes();
            // The inner link keeps only employees that have at least one labor expense in the date
            // range set on the link.
            fetch.Entity.AddLink("laborexpense", "employeeid", "id", "inner");
            fetch.Entity.Links[0].Filter.Where("transactiondate", "ge", startDate);
            fetch.Entity.Links[0].Filter.Where("transactiondate", "le", report.transactionenddate);

            // Ids are joined with "~"; two employees E1 and E2 give "E1~E2".
            var employees = DynamicRepository.ExecuteFetch<employee>(fetch).Select(e => e.gpemployeeid);
            var employeesnames = string.Join("~", employees);

            report.transactiontype = string.Join(",", new[] { TransactionType.JobCost, TransactionType.Service, TransactionType.Unbilled });
            report.gpappointmentid = String.Empty;
            report.gpjobnumber = String.Empty;
            report.gpcostcodealias = String.Empty;
            report.signature = String.Empty;
            report.isattachment = false;
            report.gptechnicianid = AppSettings.Instance.GPTechnicianId;
            // An empty join, when no one has entries in range, falls back to the device's own GP
            // employee id.
            report.employeelist = string.IsNullOrEmpty(employeesnames) ? AppSettings.Instance.GPEmployeeId : employeesnames;
            report.modifiedon = DateTime.Now;

            report.Save();
            return report;
        }

        /// <summary>
        /// Same as LoadReport, but for the employee picked in the lookup; the all-entries case
        /// saves a previous-week request for that employee too.
        /// </summary>
        timesheetreportrequest LoadReport(string employeeName)
        {            
            var report = DynamicEntity.CreateNew<timesheetreportrequest>();

            if (ListView.Caption.StartsWith(Localization.Get("laborexpense.previousweek"), StringComparison.OrdinalIgnoreCase))
                report.transactionenddate = StartEndWeekDates.Instance.PreviousWeekEndDate;
            else if (ListView.Caption.StartsWith(Localization.Get("laborexpense.currentweek"), StringComparison.OrdinalIgnoreCase))
                report.transactionenddate = StartEndWeekDates.Instance.CurrentWeekEndDate;
            else if (ListView.Caption.StartsWith(Localization.Get("laborexpense.alltimesheetentries"), StringComparison.OrdinalIgnoreCase))
            {
                report.transactionenddate = StartEndWeekDates.Instance.CurrentWeekEndDate;
                LoadPreviousWeekReport(LoadReportFor.SelectedEmployee, employeeName);
            }

            report.transactiontype = string.Join(",", new[] { TransactionType.JobCost, TransactionType.Service, TransactionType.Unbilled });
            report.gpappointmentid = String.Empty;
            report.gpjobnumber = String.Empty;
            report.gpcostcodealias = String.Empty;
            report.signature = String.Empty;
            report.isattachment = false;
            report.gptechnicianid = AppSettings.Instance.GPTechnicianId;
            // employeeName is the picked employee's gpemployeeid passed in from
            // LoadEmployeeReport.
            report.employeelist = employeeName;
            report.modifiedon = DateTime.Now;

            report.Save();
            return report;
        }
        /// <summary>
        /// Saves an extra request for the previous week alone; it is never returned or shown, only
        /// stored.
        /// </summary>
        void LoadPreviousWeekReport(LoadReportFor loadReportFor, string employeeName = "")
        {
            var report = DynamicEntity.CreateNew<timesheetreportrequest>();

            switch (loadReportFor)
            {
                // Employees with any labor expense in the previous week, joined with "~"; unlike
                // LoadReportAll, an empty result leaves employeelist empty.
                case LoadReportFor.All: 
                    var fetch = new Fetch("employee");
                    fetch.Entity.AddAttributes();
                    fetch.Entity.AddLink("laborexpense", "employeeid", "id", "inner");
                    fetch.Entity.Links[0].Filter.Where("transactiondate", "ge", StartEndWeekDates.Instance.PreviousWeekStartDate);
                    fetch.Entity.Links[0].Filter.Where("transactiondate", "le", StartEndWeekDates.Instance.PreviousWeekEndDate);
                    var employees = DynamicRepository.ExecuteFetch<employee>(fetch).Select(e => e.gpemployeeid);
                    employeeName = string.Join("~", employees);
	            	break;
                // The caller's employeeName is used unchanged.
                case LoadReportFor.SelectedEmployee:
	            	break;
                // Any employeeName passed in is replaced by the device's own GP employee id.
                case LoadReportFor.CurrentUser:
                    employeeName = AppSettings.Instance.GPEmployeeId;
	            	break;
            }

            // The end date is always the previous week's end, whatever the list filter is.
            report.transactionenddate = StartEndWeekDates.Instance.PreviousWeekEndDate;
            report.transactiontype = string.Join(",", new[] { TransactionType.JobCost, TransactionType.Service, TransactionType.Unbilled });
            report.gpappointmentid = String.Empty;
            report.gpjobnumber = String.Empty;
            report.gpcostcodealias = String.Empty;
            report.signature = String.Empty;
            report.isattachment = false;
            report.gptechnicianid = AppSettings.Instance.GPTechnicianId;
            report.employeelist = employeeName;
            report.modifiedon = DateTime.Now;

            report.Save();
        }

        /// <summary>
        /// Handles the row buttons registered in SetupTemplates; any other button name is ignored.
        /// </summary>
        protected override void OnButtonClick(IListView view, string buttonName, MobileCrm.Data.DynamicEntity entity, int row)
        {
            switch (buttonName)
            {
                case "Delete":
                    // Checks the Selected record rather than the entity argument; processed
                    // expenses are never deleted, only announced.
                    if (Convert.ToBoolean(DynamicEntity.LoadByPK<laborexpense>("laborexpense", Selected.Id).isprocessed))
                        SayText(true, "Alert.DeleteProcessedLaborExpense");
                    else
                        ListView.Form.MessageBox(response => DeleteResponse(response == 0), Localization.Get("Alert.ConfirmDelete"), true, null, new[] { Localization.Get("Cmd.Yes"), Localization.Get("Cmd.No") });
                    break;
                // More is passed to the base handler unchanged.
                case "More":
                    base.OnButtonClick(view, buttonName, entity, row);
                    break;
                default:
                    return;
            }
        }

        /// <summary>
        /// Runs after the confirmation box, with true only for "Yes".
        /// </summary>
        void DeleteResponse(bool delete)
        {
            if (!delete)
                return;
            // Reloads by Selected.Id, and a record that no longer exists is skipped, though the
            // list still reloads.
            var entity = DynamicEntity.LoadByPK<laborexpense>("laborexpense", Selected.Id);
            if (entity != null)
            {
                entity.Delete();
                // If a cached labor-expense form is showing the deleted record, all forms are
                // closed without prompting, so the deleted record is not left open.
                BaseEntityForm found;
                FormManager.Instance.TryGetCachedForm("laborexpense", false, out found);
                if (found != null)
                {
                    var cached = found.EntityInstance as laborexpense;
                    if (cached != null && entity.Id == cached.Id)
                        FormManager.Instance.CloseAll(false);
                }
            }
            // Reload runs for every confirmed delete, and through Reload the Close application
            // event is raised as well.
            Reload();
        }

        /// <summary>
        /// A null selection opens a new labor-expense form; anything else opens that record for
        /// editing, in both cases with the list's relationship.
        /// </summary>
        void ShowEditDialog(DynamicEntity selected)
        {
            if (selected != null)
                FormManager.Instance.ShowEditDialog(selected, Relationship);
            else
                FormManager.Instance.ShowNewDialog("laborexpense", Relationship);
        }
        #endregion
    }
}
