/*
 * Drives the edit form for one laborexpense record, which is a Labor, Travel or Expense line tied
 * either to a service or job appointment or to a timesheet entry with no billing appointment. Load
 * works out whether the record is a timesheet and which cost type it holds, then calls Init, which
 * re-enables every field and then hides, disables and fills fields for that mode and type before
 * base.Load runs. The instance fields hold the mode flags, setup options and default codes, and
 * later handlers read them. OnDetailViewItemChanged keeps related fields and errors in step as the
 * user edits, and reruns Init when the cost type changes. Closing, the Action menu, Save and
 * ExecuteSaveCommand then validate, save, delete or fan the record out to work crew members.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MobileCrm.UI;
using MobileCrm.Model;
using MobileCrm.Data;
using Renvaren.UI;
using MobileCrm.Data.FetchXml;
using MobileCrm.Util;
using System.ComponentModel;

namespace MobileCrm.Controllers.DalveRo
{
    /// <summary>
    /// Also serves as the click handler and value formatter for the cost-type link item that
    /// Initialize inserts at the top of the first detail view.
    /// </summary>
    public class LaborExpenseForm : DynamicEntityForm<laborexpense>, IDetailViewItemDelegate
    {
        /// <summary>
        /// Pay code that SetDefaultPayCodes resolves for the current cost type and billed or
        /// unbilled prefix. New records copy it into paycodeid. Despite the name, it also holds the
        /// unbilled code when the prefix is "Unbilled".
        /// </summary>
        paycode _defaultBilledPayCode;
        /// <summary>
        /// Default cost code looked up by name from a setup option for Expense and Labor. The
        /// Travel branch of SetDefaultPayCodes leaves it unchanged.
        /// </summary>
        costcode _defaultCostCode;
        /// <summary>
        /// Set by Init when the related appointment, or for a processed record its transaction
        /// type, marks the line as job cost. It picks the job view and controls the work crew
        /// action.
        /// </summary>
        bool _isJobCost = false;
        /// <summary>
        /// Service counterpart of _isJobCost. Init resets both to false before deciding, so they
        /// never come from an earlier run.
        /// </summary>
        bool _isService = false;
        /// <summary>
        /// Read from a setup option only in the Travel branch of SetDefaultPayCodes. It stays false
        /// until that branch runs, and it governs whether zero labor hours are flagged.
        /// </summary>
        bool _showZeroLaborHoursOverride;
        /// <summary>
        /// Setup option that controls whether the employee field can be edited.
        /// </summary>
        bool _useTechnicianHelper;
        /// <summary>
        /// Together with _isJobCost and Entity.IsNew, this decides whether SelectAction offers the
        /// work crew button.
        /// </summary>
        bool _useWorkCrewJobCost;
        /// <summary>
        /// Service counterpart of _useWorkCrewJobCost.
        /// </summary>
        bool _useWorkCrewService;
        /// <summary>
        /// Cost-type switches from setup options. For a new, non-timesheet record, Load picks the
        /// first enabled type in the order Labor, Travel, Expense.
        /// </summary>
        bool _useLabor;
        bool _useTravel;
        bool _useExpense;
        /// <summary>
        /// Appointment that timesheet logic, completion locking and Save look at. Load,
        /// LoadUnbilledView and the type change handler fill it, and it stays null for records with
        /// no appointment.
        /// </summary>
        appointment _relatedAppointment = null;

        /// <summary>
        /// Current cost type. Load sets it from costtype for existing records or from the setup
        /// defaults for new ones, and the picker changes it.
        /// </summary>
        public LaborExpenseCostType LaborExpenseType { get; set; }

        /// <summary>
        /// True for unbilled entries, including tech activities on Travel appointments. It switches
        /// Init to LoadUnbilledView and adds the "Billed " or "Unbilled " prefix to the type label.
        /// </summary>
        public bool IsTimesheet { get; set; }

        public void OnClick(object value, bool textClick)
        {
            // The picker opens only while the type item is enabled. Init disables it for existing
            // records and enables it again only for new ones, so a saved line keeps its cost type.
            if (DetailViews[0]["laborexpensetype"].IsEnabled)
                LaborExpenseTypeList.Show(
                    LaborExpenseType,
                    IsTimesheet,
                    GetPrefix(),
                    new Action<LaborExpenseCostType>((type) =>
                    {
                        // The callback stores the chosen type and rewrites the label text. Syncing
                        // Entity.costtype and rerunning Init happens in OnDetailViewItemChanged
                        // under the "laborexpensetype" case.
                        LaborExpenseType = type;
                        SetLaborExpenseTypeDetail();
                    }));
        }

        /// <summary>
        /// Display text for the link item's value: null shows as an empty string, and anything else
        /// uses ToString.
        /// </summary>
        public string FormatValue(object value)
        {
            if (value != null)
            {
                return value.ToString();
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Outside timesheets the prefix is empty. Inside them, only an exact Unbilled transaction
        /// type gives "Unbilled "; empty or any other value gives "Billed ". The trailing space
        /// separates the prefix from the type name.
        /// </summary>
        private string GetPrefix()
        {
            if (IsTimesheet)
            {
                string transType = Convert.ToString(DetailViews[0]["transactiontype"].Value);

                return (!string.IsNullOrEmpty(transType) && transType == TransactionType.Unbilled) ? "Unbilled " : "Billed ";
            }
            return string.Empty;
        }

        private void SetLaborExpenseTypeDetail()
        {
            // For example, an unbilled timesheet Labor line shows "Unbilled Labor" and a service
            // line shows just "Labor". SetDefaultPayCodes trims the same prefix to compare it with
            // "Unbilled".
            DetailViews[0]["laborexpensetype"].Value = GetPrefix() + LaborExpenseType;
        }

        protected override void Initialize()
        {
            base.Initialize();

            // Builds the cost-type link item in code and puts it at index 0 so it heads the first
            // detail view. Handler = this sends its clicks to OnClick and its formatting to
            // FormatValue.
            IDetailItemLink laborExpenseType = DetailViews[0].CreateItem<IDetailItemLink>();
            laborExpenseType.Name = "laborexpensetype";
            laborExpenseType.Label = Localization.Get("laborexpense.type");
            laborExpenseType.Handler = this;

            DetailViewItemStyle normalStyle;
            // If no "Normal" style is registered, TryGetValue leaves normalStyle at its default
            // and the item is inserted with that.
            ControllerFactory.Instance.DetailStyles.TryGetValue("Normal", out normalStyle);
            this.DetailViews[0].InsertItem(0, laborExpenseType, normalStyle);

            IDetailItemTextBox description = DetailViews[0]["description"] as IDetailItemTextBox;
            // Eight lines is only the starting size; each Init call resets it to 5 for timesheets
            // or 3 otherwise.
            description.NumberOfLines = 8;
            description.MaxLength = 32767; // allow pasting of large text
        }

        void Init()
        {
            // Falls back to the app settings technician id when the global one is empty. The
            // employee id is then taken from the current system user only when a technician id
            // exists and no employee id is set yet.
            if (String.IsNullOrEmpty(Globals.GPTechnicianId))
            {
                Globals.GPTechnicianId = AppSettings.Instance.GPTechnicianId;
            }

            if (string.IsNullOrEmpty(Globals.GPEmployeeId) && !string.IsNullOrEmpty(Globals.GPTechnicianId))
            {
                var user = SystemUserUtil.GetCurrentSystemUser();
                if (user != null)
                    Globals.GPEmployeeId = user.gpemployeeid;
            }

            // Init runs again on every cost type change. Re-enabling and showing every item first
            // means one type's hidden or disabled fields do not carry over into the next type's
            // layout.
            for (int i = 0; i < DetailViews[0].Count; i++)
            {
                DetailViews[0][i].IsEnabled = true;
                DetailViews[0][i].IsVisible = true;
            }
            DetailViews[0]["AppointmentName"].IsVisible = false;
            // Setup option lookups with their fallbacks: the helper defaults to on, and both work
            // crew options default to off.
            _useTechnicianHelper = MobileCrm.Util.SetupOptionLookup.GetSetupOptionValue<bool>("UseTechnicianHelper", true);
            _useWorkCrewJobCost = MobileCrm.Util.SetupOptionLookup.GetSetupOptionValue<bool>("UseWorkCrewJobCost", false);
            _useWorkCrewService = MobileCrm.Util.SetupOptionLookup.GetSetupOptionValue<bool>("UseWorkCrewService", false);

            //Don't show helper if user is not service technician
            if (!_useTechnicianHelper)
            {
                // When the helper option is off, the employee stays whatever the defaults set.
                // LoadUnbilledView sets this flag again at its end from the same option.
                DetailViews[0]["employeeid"].IsEnabled = false;
            }
            else
            {
                DetailViews[0]["employeeid"].IsEnabled = true;
            }

            //set default paycode and cost Code before everything else
            SetDefaultPayCodes();

            //hide read only fields
            DetailViews[0]["gpequipmentid"].IsVisible = false;
            DetailViews[0]["costcodealias"].IsVisible = false;
            DetailViews[0]["appointmentid"].IsEnabled = false;
            DetailViews[0]["workcrewid"].IsVisible = false;
            DetailViews[0]["workcrewid"].IsEnabled = false;

            IDetailItemDateTime transactionDate = DetailViews[0]["transactiondate"] as IDetailItemDateTime;
            // The rounding interval is clamped to 1 through 1440 minutes: 0 becomes 1, 2000
            // becomes 1440, and the default 15 stays 15. Only the date part is shown, and the
            // selectable range comes from the week limits in StartEndWeekDates.
            var minuteIncrement = MobileCrm.Util.SetupOptionLookup.GetSetupOptionValue<int>("TimeLogRoundingInterval", 15);
            minuteIncrement = minuteIncrement < 1 ? 1 : minuteIncrement > 1440 ? 1440 : minuteIncrement;
            transactionDate.ItemStyle.MinuteIncrement = minuteIncrement < 1 ? 1 : minuteIncrement;
            transactionDate.Parts = ItemDateTimeParts.Date;
            StartEndWeekDates.Instance.SetMinMaxDate(transactionDate);

            // Each cost type shows its own numeric fields. Expense uses quantity and cost, Labor
            // uses hoursunits only, and Travel uses quantity labelled as units.
            if (LaborExpenseType == LaborExpenseCostType.Expense)
            {
                Form.Caption = Localization.Get("laborexpense.expensecaption");
                IDetailItemNumeric quantity = DetailViews[0]["quantity"] as IDetailItemNumeric;
                quantity.Increment = 1;
                quantity.UpDownVisible = true;
                quantity.Validate = true;
                // Setting Minimum to minus Maximum makes the range symmetric around zero. For
                // example, a Maximum of 999 allows -999 through 999, so negative correcting
                // entries are possible.
                quantity.Minimum = -1 * quantity.Maximum;
                quantity.Label = Localization.Get("laborexpense.quantity");
                IDetailItemNumeric cost = DetailViews[0]["cost"] as IDetailItemNumeric;
                cost.Increment = 0.25M;
                cost.UpDownVisible = true;
                cost.Validate = true;

                DetailViews[0]["hoursunits"].IsEnabled = false;
                DetailViews[0]["hoursunits"].IsVisible = false;
            }
            else if (LaborExpenseType == LaborExpenseCostType.Labor)
            {
                Form.Caption = Localization.Get("laborexpense.laborcaption");
                DetailViews[0]["quantity"].IsEnabled = false;
                DetailViews[0]["quantity"].IsVisible = false;
                DetailViews[0]["cost"].IsEnabled = false;
                DetailViews[0]["cost"].IsVisible = false;

                IDetailItemNumeric hoursUnits = DetailViews[0]["hoursunits"] as IDetailItemNumeric;
                hoursUnits.Increment = 0.25M;
                hoursUnits.UpDownVisible = true;
                hoursUnits.Minimum = -1 * hoursUnits.Maximum;
                hoursUnits.DecimalPlaces = 2;
                // Whether zero or empty hours are flagged here follows
                // _showZeroLaborHoursOverride. The hoursunits change handler turns Validate on
                // whenever the rounded value is zero and that flag is off.
                hoursUnits.Validate = _showZeroLaborHoursOverride;
            }
            else if (LaborExpenseType == LaborExpenseCostType.Travel)
            {
                Form.Caption = Localization.Get("laborexpense.travelcaption");
                // Travel lines keep the cost code disabled and drop equipment and cost. New travel
                // lines get their cost code assigned further down.
                DetailViews[0]["costcodeid"].IsEnabled = false;
                DetailViews[0]["equipmentid"].IsEnabled = false;
                DetailViews[0]["equipmentid"].IsVisible = false;
                DetailViews[0]["cost"].IsEnabled = false;
                DetailViews[0]["cost"].IsVisible = false;

                IDetailItemNumeric quantity = DetailViews[0]["quantity"] as IDetailItemNumeric;
                quantity.Increment = 0.25M;
                quantity.UpDownVisible = true;
                quantity.Label = Localization.Get("laborexpense.units");
                quantity.Minimum = -1 * quantity.Maximum;
                DetailViews[0]["hoursunits"].IsEnabled = false;
                DetailViews[0]["hoursunits"].IsVisible = false;
            }

            IDetailItemTextBox description = DetailViews[0]["description"] as IDetailItemTextBox;
            description.NumberOfLines = (IsTimesheet) ? 5 : 3;

            DetailViews[0]["transactiontype"].IsVisible = false;

            // Reset before each decision because Init can run more than once on the same form.
            _isJobCost = false;
            _isService = false;

            if (IsTimesheet)
            {
                // Loads view for entering Unbilled time (timesheet entry)
                LoadUnbilledView();
            }
            else
            {
                appointment appointment = null;

                // The appointment type decides service or job. If the linked appointment can no
                // longer be loaded, a processed record falls back to its stored transaction type
                // and shows the stored appointment name instead of the lookup.
                if (Entity.appointmentid != null)
                {
                    appointment = DynamicEntity.LoadByPK<appointment>("appointment", Entity.appointmentid.Id);
                    if (appointment != null)
                    {
                        if (appointment.gpappointmenttype == (int)AppointmentType.ServiceAppointment)
                            _isService = true;

                        else if (appointment.gpappointmenttype == (int)AppointmentType.JobAppointment)
                            _isJobCost = true;
                    }
                    else if (Entity.isprocessed)
                    {
                        _isService = (Entity.transactiontype == TransactionType.Service);
                        // Any processed transaction type other than Service counts as job cost.
                        _isJobCost = (!_isService);
                        DetailViews[0]["AppointmentName"].IsVisible = true;
                        DetailViews[0]["appointmentid"].IsVisible = false;
                    }
                }
                else if (Entity.isprocessed)
                {
                    // Processed Time Log and Labor Expense are tied to the transaction type since Appointment can be deleted.
                    _isService = (Entity.transactiontype == TransactionType.Service);
                    _isJobCost = (!_isService);
                    DetailViews[0]["AppointmentName"].IsVisible = true;
                    DetailViews[0]["appointmentid"].IsVisible = false;
                }

                SetLaborExpenseTypeDetail();
                // Disabled here for existing records; the new-record branch below enables it again
                // so the type can still be chosen before the first save.
                DetailViews[0]["laborexpensetype"].IsEnabled = false;

                if (Entity.IsNew)
                {
                    // Defaults applied only to unsaved records: not processed, the resolved pay
                    // code, and no job cost code until one is derived from the appointment.
                    Entity["isprocessed"] = false;

                    // Auto load active Pay Code
                    Entity["paycodeid"] = _defaultBilledPayCode;

                    Entity["jobcostcodeid"] = null;

                    if (_isJobCost && Entity.appointmentid != null)
                    {
                        // For a new job cost Labor line, the appointment's cost code alias and job
                        // number find a matching job cost code so the user does not have to pick
                        // it.
                        appointment = DynamicEntity.LoadByPK<appointment>("appointment", Entity.appointmentid.Id);

                        // auto fill Cost Code for created labor expense.
                        if (!String.IsNullOrEmpty(appointment.gpcostcodealias)
                            && (LaborExpenseType == LaborExpenseCostType.Labor))
                        {
                            jobcostcode jobCostCode = jobcostcode.GetJobCostCodeByAliasAndJobNumber(appointment.gpcostcodealias, appointment.gpjobnumber);
                            Entity["jobcostcodeid"] = jobCostCode;
                        }
                    }

                    DetailViews[0]["laborexpensetype"].IsEnabled = true;

                    // automatically Set the cost code for travel so other users can enter travel.
                    if (LaborExpenseType == LaborExpenseCostType.Travel)
                        Entity["costcodeid"] = costcode.GetCostCodeByCode(5);

                    // The employee defaults to the one matching the configured technician id. The
                    // field is required only if that lookup also gives nothing.
                    if (Entity["employeeid"] == null)
                    {
                        Entity["employeeid"] = employee.GetEmployeeByGpTechnicianId(AppSettings.Instance.GPTechnicianId);
                    }

                    if (Entity["employeeid"] == null)
                    {
                        DetailViews[0]["employeeid"].MakeFieldRequired();
                    }
                    else
                    {
                        DetailViews[0]["employeeid"].MakeFieldNotRequired();
                    }

                    // Stores the enum's integer value. Load casts costtype back to
                    // LaborExpenseCostType for existing records.
                    Entity["costtype"] = (int)LaborExpenseType;

                    //Set GPAppointmentId so that UpLoad can process it
                    if (appointment != null)
                    {
                        Entity["gpappointmentid"] = appointment.gpappointmentid;
                    }

                    // A new Labor line starts at 0 hours when the HideTaskEstimateHours option is
                    // on. Otherwise it takes the appointment's estimate hours, or keeps its
                    // current value when there is no appointment.
                    if (LaborExpenseType == LaborExpenseCostType.Labor)
                    {
                        if (SetupOptionLookup.GetSetupOptionValue<bool>("HideTaskEstimateHours", false))
                            Entity["hoursunits"] = 0;
                        else
                            Entity["hoursunits"] = appointment != null
                                               ? appointment.estimatehours
                                               : Entity.hoursunits;
                    }
                }

                // Only service lines get the service layout; every other appointment-based record,
                // including one with no resolved type, gets the job cost layout.
                if (_isService)
                {
                    InitServiceLaborTransactionView(appointment);
                }
                else
                {
                    InitJobLaborTransactionView(appointment);
                }

                DetailViews[0]["workcrewid"].IsVisible = false;
            }

            // A processed record's whole first view becomes read-only after all the per-field
            // settings above.
            DetailViews[0].IsEnabled = !Entity.isprocessed;
        }

        /// <summary>
        /// When the Form is for Entering Unbilled Time.
        /// </summary>
        private void LoadUnbilledView()
        {
            DetailViews[0]["appointmentid"].IsEnabled = false;
            DetailViews[0]["appointmentid"].IsVisible = false;
            DetailViews[0]["costcodeid"].IsEnabled = false;
            DetailViews[0]["costcodeid"].IsVisible = false;
            DetailViews[0]["jobcostcodeid"].IsEnabled = false;
            DetailViews[0]["jobcostcodeid"].IsVisible = false;
            // Raw stored values, captured before any changes in this method, and compared further
            // down to decide whether equipment is shown.
            var transtype = Entity["transactiontype"];
            var costtype = Entity["costtype"];
            DetailViews[0]["equipmentid"].IsVisible = false;

            SetLaborExpenseTypeDetail();
            DetailViews[0]["laborexpensetype"].IsEnabled = false;

            // A new entry with no related appointment is a plain unbilled timesheet line. It gets
            // a fixed name and the current technician's employee, Unbilled is forced on both the
            // entity and the hidden item, and name and cost code checks are cleared.
            if (Entity.IsNew && _relatedAppointment == null)
            {
                Entity.name = "UNBILLED";
                DetailViews[0]["laborexpensetype"].IsEnabled = true;
                employee _myEmployee = employee.GetEmployeeByGpTechnicianId(Globals.GPTechnicianId);
                if (_myEmployee != null)
                    if (Globals.GPTechnicianId != null)
                        Entity.TrySetValue("employeeid", _myEmployee);
                if (DetailViews[0]["name"] != null)
                {
                    DetailViews[0]["name"].IsVisible = false;
                    DetailViews[0]["name"].ErrorMessage = null;
                }
                DetailViews[0]["costcodeid"].ErrorMessage = null;
                DetailViews[0]["costcodeid"].Validate = false;

                if (DetailViews[0]["transactiontype"] != null)
                {
                    Entity.TrySetValue("transactiontype", TransactionType.Unbilled);
                    DetailViews[0]["transactiontype"].Value = TransactionType.Unbilled;
                    DetailViews[0]["transactiontype"].IsVisible = false;
                }

                // Starts hours at 0 rather than null, so the empty-field error from
                // UpdateItemError does not show right away.
                if (DetailViews[0]["hoursunits"].Value == null)
                    DetailViews[0]["hoursunits"].Value = (decimal)0.0;
                Entity["paycodeid"] = _defaultBilledPayCode;
            }
            else
            {
                // Existing or appointment-linked entries show their transaction type. The related
                // appointment is loaded only while the record is unprocessed.
                DetailViews[0]["transactiontype"].IsVisible = true;
                if (!Convert.ToBoolean(Entity.isprocessed) && Entity.appointmentid != null)
                {
                    _relatedAppointment = DynamicEntity.LoadByPK<appointment>("appointment", Entity.appointmentid.Id);
                }
                // Equipment, hidden above, is shown again only for a Service transaction whose
                // costtype is not 3 and that has an appointment. The service call must also have
                // at least one task whose equipment id is set and is not the localized pending
                // text.
                if (transtype.Equals(TransactionType.Service) && !costtype.Equals(3) && Entity.appointmentid != null)
                {
                    // Hide or show Equipment
                    appointment _relatedAppointment = DynamicEntity.LoadByPK<appointment>("appointment", Entity.appointmentid.Id);
                    if (_relatedAppointment != null)
                    {
                        servicecall servicecall = DynamicEntity.LoadByPK<servicecall>("servicecall", _relatedAppointment.servicecallid.Id);

                        string pendingString = Localization.Get("PendingString");
                        Fetch fetch = new Fetch("task");
                        fetch.Entity.AddAttribute("id");
                        fetch.Entity.Filter.Where("gpservicecallid", servicecall.gpservicecallid);
                        fetch.Entity.Filter.Where("gpequipmentid", "ne", pendingString);
                        fetch.Entity.Filter.Where("gpequipmentid", "not-null", null);

                        IEnumerable<task> tasks = MobileCrm.Data.DynamicRepository.ExecuteFetch<task>(fetch);
                        if (tasks.Any())
                        {
                            this.DetailViews[0]["equipmentid"].IsVisible = true;
                        }
                    }
                }
                else
                {
                    this.DetailViews[0]["equipmentid"].IsVisible = false;
                }

                if (DetailViews[0]["name"] != null)
                {
                    DetailViews[0]["name"].IsVisible = false;
                    DetailViews[0]["name"].ErrorMessage = null;
                }

                // Make Cost Code field not required as Unbilled Labor Expense may not have Cost Code
                DetailViews[0]["costcodeid"].MakeFieldNotRequired();

                // Sets type-specific visibility and per-field enabling from the completion and
                // time log lock rules. It also hides name and transaction type again.
                SetReadOnlyFields(DetailViews[0]);

                // An existing unbilled record with no pay code is flagged dirty, so OnFormClosing
                // handles it as having unsaved changes.
                if (DetailViews[0]["paycodeid"].Value == null)
                    IsDirty = true;
            }

            // Runs for both branches, so the helper setup option has the final say over whether
            // the employee can be edited.
            DetailViews[0]["employeeid"].IsEnabled = _useTechnicianHelper;

        }

        /// <summary>
        /// Resolves _defaultCostCode and _defaultBilledPayCode for the current cost type. For each
        /// type the pay code id comes from AppSettings first, then from the matching setup option
        /// if that is blank. It is then looked up for the global employee id, and an empty id gives
        /// null.
        /// </summary>
        private void SetDefaultPayCodes()
        {
            // Trimmed so "Unbilled " compares equal to "Unbilled". Outside timesheets the prefix
            // is empty, so the billed settings are used.
            string prefix = GetPrefix().Trim();
            if (LaborExpenseType == LaborExpenseCostType.Expense)
            {
                string defCostCode = MobileCrm.Util.SetupOptionLookup.GetSetupOptionValue<string>("DefaultCostCodeExpense", string.Empty);
                if (!string.IsNullOrEmpty(defCostCode))
                {
                    _defaultCostCode = costcode.GetCostCodeByName(defCostCode);
                }
                else
                {
                    _defaultCostCode = null;
                }
                // For example, an unbilled Expense with a blank AppSettings value uses the
                // DefaultUnbilledExpensePayCode setup option. If that is also empty, the default
                // pay code is null.
                var payCodeId = prefix == "Unbilled" ? AppSettings.Instance.DefaultUnbilledExpensePayCode : AppSettings.Instance.DefaultBilledExpensePayCode;
                if (string.IsNullOrWhiteSpace(payCodeId))
                {
                    payCodeId = prefix == "Unbilled"
                        ? MobileCrm.Util.SetupOptionLookup.GetSetupOptionValue<string>("DefaultUnbilledExpensePayCode", string.Empty)
                        : MobileCrm.Util.SetupOptionLookup.GetSetupOptionValue<string>("DefaultBilledExpensePayCode", string.Empty);
                }

                if (!string.IsNullOrEmpty(payCodeId))
                {
                    _defaultBilledPayCode = paycode.GetPayCodeByGPEmployeeAndPayCodeId(payCodeId, Globals.GPEmployeeId);
                }
                else
                {
                    _defaultBilledPayCode = null;
                }
            }
            else if (LaborExpenseType == LaborExpenseCostType.Labor)
            {
                string defCostCode = MobileCrm.Util.SetupOptionLookup.GetSetupOptionValue<string>("DefaultCostCodeLabor", string.Empty);
                if (!string.IsNullOrEmpty(defCostCode))
                {
                    _defaultCostCode = costcode.GetCostCodeByName(defCostCode);
                }
                else
                {
                    _defaultCostCode = null;
                }

                var payCodeId = prefix == "Unbilled" ? AppSettings.Instance.DefaultUnbilledHourlyPayCode : AppSettings.Instance.DefaultBilledHourlyPayCode;
                if (string.IsNullOrWhiteSpace(payCodeId))
                {
                    payCodeId = prefix == "Unbilled"
                        ? MobileCrm.Util.SetupOptionLookup.GetSetupOptionValue<string>("DefaultUnbilledHourlyPayCode", string.Empty)
                        : MobileCrm.Util.SetupOptionLookup.GetSetupOptionValue<string>("DefaultBilledHourlyPayCode", string.Empty);
                }

                if (!string.IsNullOrEmpty(payCodeId))
                {
                    _defaultBilledPayCode = paycode.GetPayCodeByGPEmployeeAndPayCodeId(payCodeId, Globals.GPEmployeeId);
                }
                else
                {
                    _defaultBilledPayCode = null;
                }
            }
            else if (LaborExpenseType == LaborExpenseCostType.Travel)
            {
                // Only Travel refreshes the zero-hours override flag, and Travel sets no default
                // cost code. Init assigns a travel cost code directly to new travel lines.
                _showZeroLaborHoursOverride = MobileCrm.Util.SetupOptionLookup.GetSetupOptionValue<bool>("ShowZeroLaborHoursOverride", false);

                var payCodeId = prefix == "Unbilled" ? AppSettings.Instance.DefaultUnbilledTravelPayCode : AppSettings.Instance.DefaultBilledTravelPayCode;
                if (string.IsNullOrWhiteSpace(payCodeId))
                {
                    payCodeId = prefix == "Unbilled"
                        ? MobileCrm.Util.SetupOptionLookup.GetSetupOptionValue<string>("DefaultUnbilledTravelPayCode", string.Empty)
                        : MobileCrm.Util.SetupOptionLookup.GetSetupOptionValue<string>("DefaultBilledTravelPayCode", string.Empty);
                }

                if (!string.IsNullOrEmpty(payCodeId))
                {
                    _defaultBilledPayCode = paycode.GetPayCodeByGPEmployeeAndPayCodeId(payCodeId, Globals.GPEmployeeId);
                }
                else
                {
                    _defaultBilledPayCode = null;
                }
            }
        }

        /// <summary>
        /// Used for existing or appointment-linked unbilled entries. For Service transactions it
        /// first sets which quantity, cost and hours fields are visible per cost type, then decides
        /// for every visible item whether it can be edited.
        /// </summary>
        void SetReadOnlyFields(IDetailView detailView)
        {
            if (detailView["transactiontype"].Value != null 
                && detailView["transactiontype"].Value.ToString() == TransactionType.Service)
            {
                if (LaborExpenseType == LaborExpenseCostType.Labor)
                {
                    detailView["cost"].IsVisible = false;
                    detailView["quantity"].IsVisible = false;
                    detailView["hoursunits"].IsVisible = true;
                    detailView["hoursunits"].Label = Localization.Get("LaborExpense.HoursUnits");
                }
                else if (LaborExpenseType == LaborExpenseCostType.Expense)
                {
                    detailView["cost"].IsVisible = true;
                    detailView["quantity"].IsVisible = true;
                    detailView["hoursunits"].IsVisible = false;
                    detailView["hoursunits"].Label = Localization.Get("LaborExpense.HoursUnits");
                    detailView["quantity"].Label = Localization.Get("LaborExpense.Quantity");
                }
                else if (LaborExpenseType == LaborExpenseCostType.Travel)
                {
                    detailView["cost"].IsVisible = false;
                    detailView["quantity"].IsVisible = true;
                    detailView["hoursunits"].IsVisible = false;
                    detailView["quantity"].Label = Localization.Get("LaborExpense.Quantity");
                }
            }

            // Time log lock options, both off by default. They only affect records whose primary
            // name equals the localized new time log name.
            var isLockedIn = SetupOptionLookup.GetSetupOptionValue<bool>("TimeLogLockTimeInTimeOut", false);
            var isLockedLabor = SetupOptionLookup.GetSetupOptionValue<bool>("TimeLogLockLaborTime", false);

            for (int i = 0; i < detailView.Count; i++)
            {
                if (detailView[i].IsVisible)
                {
                    // When the related appointment is COMPLETE, every visible item is locked. The
                    // one exception is an empty pay code on an unprocessed record, which stays
                    // editable so it can still be filled in.
                    var appointmentComplete = appointmentstatus.GetAppointmentStatusByName("COMPLETE");
                    if (appointmentComplete != null
                        && _relatedAppointment != null
                        && _relatedAppointment.appointmentstatusid.Id == appointmentComplete.Id)
                    {
                        if (!Entity.isprocessed
                            && detailView[i].Name == "paycodeid"
                            && detailView[i].Value == null)
                        {
                            detailView[i].IsEnabled = true;
                        }
                        else
                        {
                            detailView[i].IsEnabled = false;
                        }
                    }
                    else
                    {
                        switch (detailView[i].Name)
                        {
                            // The type item is left as Init set it, and the reference fields that
                            // identify the appointment, job and cost type are always read-only.
                            case "laborexpensetype":
                            case "LaborExpenseType":
                                break;
                            case "gpappointmentid":
                            case "gpjobnumber":
                            case "costtype":
                                detailView[i].IsEnabled = false;
                                break;
                            case "description":
                                // Both parts of the condition need the record to be unprocessed,
                                // so the result is simply editable while unprocessed.
                                detailView[i].IsEnabled = !Entity.isprocessed || (Entity.PrimaryName == Localization.Get("LaborExpense.NewTimeLog") && !Entity.isprocessed) ? true : false;
                                break;
                            default:
                                // For a new-time-log record that is unprocessed: locked if time
                                // in/out is locked, otherwise locked if labor time is locked,
                                // otherwise editable. For example, isLockedIn false and
                                // isLockedLabor true gives disabled. Any other record is editable
                                // while unprocessed.
                                detailView[i].IsEnabled = Entity.PrimaryName == Localization.Get("LaborExpense.NewTimeLog") && !Entity.isprocessed ?
                                      (isLockedIn ? false : !isLockedLabor) : !Entity.isprocessed;
                                break;
                        }
                    }

                    if (detailView[i].Name == "name" || detailView[i].Name == "transactiontype")
                        detailView[i].IsVisible = false;
                }
            }

            // Employee stays fixed for entries on Travel appointments, whatever the helper option
            // says.
            if (_relatedAppointment != null && _relatedAppointment.gpappointmenttype == (int)AppointmentType.Travel)
            {
                DetailViews[0]["employeeid"].IsEnabled = false;
            }
        }

        /// <summary>
        /// Processed records are never editable and are disposed when closed. Records whose related
        /// appointment is COMPLETE are also read-only. The same status check in SetReadOnlyFields
        /// decides per-field enabling.
        /// </summary>
        protected override bool CanEdit()
        {
            if (Entity.isprocessed)
            {
                DisposeOnClose = true;
                return false;
            }

            // The status is looked up by name each time, and a missing COMPLETE status turns this
            // check off.
            var appointmentComplete = appointmentstatus.GetAppointmentStatusByName("COMPLETE");
            // Make Form read only if appointment is completed.
            if (appointmentComplete != null
                && _relatedAppointment != null
                && _relatedAppointment.appointmentstatusid.Id == appointmentComplete.Id)
            {
                return false;
            }

            return base.CanEdit();
        }

        void SelectWorkCrew()
        {
            // Refreshes every field's error state first so Validate sees current errors before the
            // crew lookup opens.
            for (int i = 0; i < DetailViews[0].Count; i++)
            {
                UpdateItemError(DetailViews[0][i]);
            }

            Validate(() =>
            {
                
                // The lookup is limited to the workcrew entity, and the selection goes to
                // OnWorkCrewValueSelected.
                LookupForm.SelectEntityDialog(null, OnWorkCrewValueSelected, false, new[] { "workcrew" });
            
            });

        }

        /// <summary>
        /// Stores the chosen crew on the form. For a new record it also opens a multi-select of
        /// that crew's employees; the list given to the dialog is the same one the callback reads.
        /// </summary>
        void OnWorkCrewValueSelected(IReference value)
        {
            if (value != null && Entity != null)
            {
                DetailViews[0]["workcrewid"].Value = value;
                var fullWorkCrew = DynamicEntity.LoadByPK<workcrew>("workcrew", value.Id);
                if (Entity.IsNew && fullWorkCrew != null)
                {
                    var relationship = new Relationship("workcrew");
                    relationship.Target = fullWorkCrew;
                    var selectedWorkCrewEmployees = new List<IReference>();
                    
                    MobileCrm.UI.DalveRo.WSMultiLookupForm.ShowDialog(relationship, "", selectedWorkCrewEmployees, (response) =>
                    {
                        CreateWorkCrewLaborExpense(response, selectedWorkCrewEmployees);
                    }, allowedViews: null, names: new string[] { "workcrewemployee", "PARAM-SelectAll"});
                }
            }
        }

        /// <summary>
        /// Runs only when the dialog returns true. Each selected member without an error message
        /// gets a copy of the current entity with a new id, that member's employee and crew, and a
        /// dirty flag, and the copy is saved at once.
        /// </summary>
        void CreateWorkCrewLaborExpense (bool response, IEnumerable<IReference> selectedWorkCrewEmployees)
        {
            if(response)
            {
                bool controlData = false;
                foreach (var workCrewEmployee in selectedWorkCrewEmployees.Cast<MobileCrm.Model.workcrewemployee>())
                {
                    if (string.IsNullOrWhiteSpace(workCrewEmployee.ErrorMessage))
                    {
                        var newLaborExpense = new laborexpense();

                        newLaborExpense.Copy(Entity);
                        newLaborExpense.id = Guid.NewGuid();
                        newLaborExpense.employeeid = workCrewEmployee.employeeid;
                        newLaborExpense.workcrewid = workCrewEmployee.workcrewid;
                        newLaborExpense.IsDirty = true;

                        newLaborExpense.Save();

                        controlData = true;
                    }
                }
                // The original form entity is saved and the form closed only if at least one copy
                // was saved. If every member had an error, the form stays open.
                if (controlData)
                {
                    SaveAndClose(true);
                    IsDirty = false;
                    Form.Close();
                }
            }
        }

        /// <summary>
        /// Works out the mode before Init runs. A line with no appointment and an empty or Unbilled
        /// transaction type is a timesheet, and so is a line on a Travel appointment. A processed
        /// line with no appointment reaches the last branch only when its transaction type is set
        /// and is not Unbilled.
        /// </summary>
        protected override void Load(Dictionary<string, object> options)
        {
            IsTimesheet = false;

            if (Entity.appointmentid == null
                && (Entity.transactiontype == null || Entity.transactiontype == TransactionType.Unbilled))
            {
                IsTimesheet = true;
            }
            else if (Entity.appointmentid != null)
            {
                var appointment = DynamicEntity.LoadByPK<appointment>("appointment", Entity.appointmentid.Id);
                if (appointment != null)
                {
                    // A new line on a Travel appointment is a tech activity. It is prefilled from
                    // the appointment (name, estimate hours, start date as transaction date,
                    // description, employee) and gets the unbilled hourly pay code, Unbilled type
                    // and costtype 1.
                    if (appointment.gpappointmenttype == (int)AppointmentType.Travel)
                    {
                        IsTimesheet = true;
                        if (Entity.IsNew)
                        {
                            Entity.name = Localization.Format("TimeSheet.TechActivityName", appointment.gpappointmentid);
                            Entity.hoursunits = appointment.estimatehours;

                            string defaultPayCode = MobileCrm.Util.SetupOptionLookup.GetSetupOptionValue<string>("DefaultUnbilledHourlyPayCode", string.Empty);

                            if (!string.IsNullOrEmpty(defaultPayCode))
                            {
                                Entity.paycodeid = paycode.GetPayCodeByGPEmployeeAndPayCodeId(defaultPayCode, AppSettings.Instance.GPEmployeeId);
                            }
                            // Keeps the appointment so that the dirty flag after base.Load,
                            // OnFormClosing and Save can act on it.
                            _relatedAppointment = DynamicEntity.LoadByPK<appointment>("appointment", Entity.appointmentid.Id);
                            Entity.transactiontype = TransactionType.Unbilled;
                            Entity.costtype = 1;
                            Entity.transactiondate = appointment.startdate;
                            Entity.modifiedon = DateTime.Now;
                            Entity.description = appointment.description;
                            Entity.employeeid = DynamicEntity.LoadByPK<employee>("employee", appointment.employeeid.Id);
                            Entity.isprocessed = false;
                        }
                    }
                }
            }
            else if (Entity.appointmentid == null && Entity.isprocessed)
            {
                DetailViews[0]["appointmentid"].IsVisible = false;
                DetailViews[0]["equipmentid"].IsVisible = false;
                IsTimesheet = (Entity.transactiontype == TransactionType.Unbilled);
            }

            _useLabor = MobileCrm.Util.SetupOptionLookup.GetSetupOptionValue<bool>("UseLabor", true);
            _useTravel = MobileCrm.Util.SetupOptionLookup.GetSetupOptionValue<bool>("UseTravel", true);
            _useExpense = MobileCrm.Util.SetupOptionLookup.GetSetupOptionValue<bool>("UseExpense", true);

            if (Entity.IsNew)
            {
                // Timesheet entries always start as Labor. Other new lines take the first enabled
                // type, and if all three are off no form layout fits, so loading stops with an
                // exception.
                if (IsTimesheet)
                    LaborExpenseType = LaborExpenseCostType.Labor;
                else if (_useLabor)
                    LaborExpenseType = LaborExpenseCostType.Labor;
                else if (_useTravel)
                    LaborExpenseType = LaborExpenseCostType.Travel;
                else if (_useExpense)
                    LaborExpenseType = LaborExpenseCostType.Expense;
                else
                    throw new InvalidOperationException("All labor expense cost types are disabled in setup options.\r\nYou should not be able to see this form.");

                Entity.transactiondate = DateTime.Now;
            }
            else
            {
                // Existing records keep the stored type; the picker is disabled for them in Init.
                LaborExpenseType = (LaborExpenseCostType)Entity["costtype"];
            }

            // Init must run before base.Load because it uses the IsTimesheet flag and cost type
            // set above to configure the fields.
            Init();

            base.Load(options);

            if (Entity.IsNew && _relatedAppointment != null)
            {
                if (_relatedAppointment.gpappointmenttype == (int)AppointmentType.Travel)
                {
                    // A new tech activity starts dirty, so closing without saving goes through the
                    // tech activity branch in OnFormClosing.
                    IsDirty = true;
                }
            }
        }

        /// <summary>
        /// Service layout. New lines are named "SERVICE : " plus the service call id and take the
        /// default cost code (except Travel), the service call id as job number and the Service
        /// transaction type. Job cost code is hidden and its checks are cleared.
        /// </summary>
        void InitServiceLaborTransactionView(appointment appointment)
        {
            if (Entity.IsNew)
            {
                Entity.name = String.Format("SERVICE : {0}", appointment.gpservicecallid);
                if (LaborExpenseType != LaborExpenseCostType.Travel)
                {
                    Entity["costcodeid"] = _defaultCostCode;
                }
                Entity["gpjobnumber"] = appointment.gpservicecallid;
                Entity["transactiontype"] = TransactionType.Service;
            }

            if (LaborExpenseType != LaborExpenseCostType.Travel)
            {
                DetailViews[0]["costcodeid"].IsEnabled = true;
            }
            DetailViews[0]["costcodeid"].Validate = true;
            DetailViews[0]["jobcostcodeid"].IsVisible = false; // hide job cost code for service line items.
            DetailViews[0]["jobcostcodeid"].IsEnabled = false;
            DetailViews[0]["jobcostcodeid"].Validate = false;
            DetailViews[0]["jobcostcodeid"].ErrorMessage = null;
            
            // Equipment is shown only when the service call has at least one task with an
            // equipment id that is set and is not the localized pending text. Travel lines skip
            // the query.
            if (LaborExpenseType != LaborExpenseCostType.Travel && appointment != null)
            {
                servicecall servicecall = DynamicEntity.LoadByPK<servicecall>("servicecall", appointment.servicecallid.Id);
                string pendingString = Localization.Get("PendingString");

                Fetch fetch = new Fetch("task");
                fetch.Entity.AddAttribute("id");
                fetch.Entity.Filter.Where("gpservicecallid", servicecall.gpservicecallid);
                fetch.Entity.Filter.Where("gpequipmentid", "ne", pendingString);
                fetch.Entity.Filter.Where("gpequipmentid", "not-null", null);
                
                IEnumerable<task> tasks = MobileCrm.Data.DynamicRepository.ExecuteFetch<task>(fetch);

                DetailViews[0]["equipmentid"].IsVisible = tasks.Any();
            }
           
            // Last word on whether cost code and pay code can be edited: editable until processed,
            // whatever the earlier lines set.
            if (Entity.isprocessed)
            {
                DetailViews[0]["costcodeid"].IsEnabled = false;
                DetailViews[0]["paycodeid"].IsEnabled = false;
            }
            else
            {
                DetailViews[0]["costcodeid"].IsEnabled = true;
                DetailViews[0]["paycodeid"].IsEnabled = true;
            }
        }

        /// <summary>
        /// Job cost layout. New lines are named "JOB : " plus the job number, store that number and
        /// get the JobCost transaction type. Job cost code replaces cost code and equipment, and it
        /// is required only while the record is unprocessed.
        /// </summary>
        void InitJobLaborTransactionView(appointment appointment)
        {
            if (Entity.IsNew)
            {
                Entity.name = String.Format("JOB : {0}", appointment.gpjobnumber);
                Entity["gpjobnumber"] = appointment.gpjobnumber;
                Entity["transactiontype"] = TransactionType.JobCost;
            }

            DetailViews[0]["jobcostcodeid"].IsVisible = true;
            DetailViews[0]["equipmentid"].IsVisible = false; // hide equipment for job cost line items.
            DetailViews[0]["costcodeid"].IsVisible = false;

            // Make Cost Code field not required as Job Cost will mostly use Job Cost Code field in mobile
            DetailViews[0]["costcodeid"].MakeFieldNotRequired();

            if (Entity.isprocessed)
            {
                DetailViews[0]["jobcostcodeid"].IsEnabled = false;
                DetailViews[0]["jobcostcodeid"].MakeFieldNotRequired();
                DetailViews[0]["paycodeid"].IsEnabled = false;
                DetailViews[0]["jobcostcodeid"].Validate = false;
                DetailViews[0]["jobcostcodeid"].ErrorMessage = null;
            }
            else
            {
                DetailViews[0]["jobcostcodeid"].IsEnabled = true;
                DetailViews[0]["jobcostcodeid"].MakeFieldRequired();
                DetailViews[0]["jobcostcodeid"].Validate = true;
                DetailViews[0]["paycodeid"].IsEnabled = true;
            }
        }

        /// <summary>
        /// Recomputes one item's error. Only visible, enabled items with Validate on are checked:
        /// null gives the not-empty message, and a decimal zero gives the not-zero message. The
        /// label is then shown in bold with a different color while an error is present.
        /// </summary>
        void UpdateItemError(IDetailItem item)
        {
            string error = null;

            if (item.IsVisible && item.IsEnabled && item.Validate && item.Value == null)
                error = Localization.Format("Alert.FmtFieldNotEmpty", item.Label);

            // Checked after the null test, so a zero decimal gets the not-zero message. A
            // non-decimal zero (for example an int) is not caught here.
            if (item.IsVisible && item.IsEnabled && item.Validate && item.Value is decimal && (decimal)item.Value == (decimal)0.0)
                error = Localization.Format("Alert.FmtFieldNotZero", item.Label);

            item.ErrorMessage = error;

            item.ItemStyle.LabelForegroundColor = (error != null) ? 0xffe80007 : 0xff000000;
            item.ItemStyle.LabelFontWeight = (error != null) ? FontWeight.Bold : FontWeight.Regular;
            // Assigning the style back to the item passes the changed color and weight through the
            // ItemStyle setter.
            item.ItemStyle = item.ItemStyle;
        }

        /// <summary>
        /// Runs after the base handler for every changed item. It handles the item-specific rules,
        /// then always refreshes that item's error state at the end.
        /// </summary>
        protected override void OnDetailViewItemChanged(IDetailItem item)
        {
            base.OnDetailViewItemChanged(item);
            if (item != null)
            {
                switch (item.Name)
                {
                    case "laborexpensetype":
                        // Any type other than Labor or Expense is stored as Travel.
                        Entity.costtype = LaborExpenseType == LaborExpenseCostType.Labor
                                          ? (int)LaborExpenseCostType.Labor
                                          : LaborExpenseType == LaborExpenseCostType.Expense
                                          ? (int)LaborExpenseCostType.Expense
                                          : (int)LaborExpenseCostType.Travel;
                        // In a timesheet, when the selected employee is the current user, the pay
                        // code switches to the unbilled default for the new type. Other employees
                        // keep their pay code.
                        if (IsTimesheet)
                        {
                            string defaultPayCode = string.Empty;
                            var employee = DetailViews[0]["employeeid"].Value as employee;
                            if (employee != null
                                && employee.gpemployeeid == Globals.GPEmployeeId)
                            {
                                if (LaborExpenseType == LaborExpenseCostType.Labor)
                                    defaultPayCode = MobileCrm.Util.SetupOptionLookup.GetSetupOptionValue<string>("DefaultUnbilledHourlyPayCode", string.Empty);
                                else if (LaborExpenseType == LaborExpenseCostType.Expense)
                                    defaultPayCode = MobileCrm.Util.SetupOptionLookup.GetSetupOptionValue<string>("DefaultUnbilledExpensePayCode", string.Empty);
                                else if (LaborExpenseType == LaborExpenseCostType.Travel)
                                    defaultPayCode = MobileCrm.Util.SetupOptionLookup.GetSetupOptionValue<string>("DefaultUnbilledTravelPayCode", string.Empty);

                                paycode _defaultPayCode = paycode.GetPayCodeByGPEmployeeAndPayCodeId(defaultPayCode,
                                                                Globals.GPEmployeeId);

                                DetailViews[0]["paycodeid"].Value = _defaultPayCode;
                            }
                        }
                        // Rebuilds the whole layout for the new type. Init also re-resolves the
                        // default pay code and cost code.
                        Init();

                        // A new record drops the old type's amounts: cost and quantity go to 0,
                        // description is cleared, and hours come from the appointment estimate or
                        // 0.
                        if (Entity.IsNew)
                        {
                            DetailViews[0]["cost"].Value = 0;
                            UpdateItemError(DetailViews[0]["cost"]);

                            DetailViews[0]["quantity"].Value = 0;
                            UpdateItemError(DetailViews[0]["quantity"]);

                            DetailViews[0]["description"].Value = null;

                            if (Entity.appointmentid != null)
                            {
                                _relatedAppointment = DynamicEntity.LoadByPK<appointment>("appointment", Entity.appointmentid.Id);

                                if (_relatedAppointment != null)
                                {
                                    DetailViews[0]["hoursunits"].Value = _relatedAppointment.estimatehours;
                                }
                            }
                            if (DetailViews[0]["hoursunits"].Value == null)
                                DetailViews[0]["hoursunits"].Value = 0;
                        }

                        break;

                    // Keeps the same pay code for a new employee. It reads the current pay code's
                    // gppaycodeid and looks it up for the new employee's id. For example, changing
                    // the employee on a line with code X picks that employee's X record, and a
                    // missing employee or pay code clears it.
                    case "employeeid":
                        {
                            string gpEmployeeId = string.Empty;
                            IReference employeeReference = item.Value as IReference;
                            if (employeeReference != null)
                            {
                                var employee = DynamicEntity.LoadByPK<employee>("employee", employeeReference.Id);
                                gpEmployeeId = employee != null ? employee.gpemployeeid : string.Empty;
                            }

                            string gppaycodeid = string.Empty;
                            if (Entity["paycodeid"] != null)
                            {
                                var payCode = DynamicEntity.LoadByPK<paycode>("paycode", ((IReference)Entity["paycodeid"]).Id);
                                if (payCode != null)
                                {
                                    gppaycodeid = payCode.gppaycodeid;
                                }
                            }

                            if (!string.IsNullOrEmpty(gpEmployeeId) && !string.IsNullOrEmpty(gppaycodeid))
                            {
                                var payCode = paycode.GetPayCodeByGPEmployeeAndPayCodeId(gppaycodeid, gpEmployeeId);

                                DetailViews[0]["paycodeid"].Value = payCode;
                            }
                            else
                            {
                                DetailViews[0]["paycodeid"].Value = null;
                            }
                        }
                        break;
                    
                    case "cost":
                        // A zero cost makes the cost field required, and any other value clears
                        // that requirement.
                        if (Convert.ToDecimal(item.Value) == 0)
                            DetailViews[0]["cost"].MakeFieldRequired();
                        else
                            DetailViews[0]["cost"].MakeFieldNotRequired();
                        break;

                    case "hoursunits":
                        // Hours are rounded to two decimals, e.g. 3.456 becomes 3.46. Zero makes
                        // the field required unless the override is on. Unprocessed Labor is
                        // capped at 24, so 25.678 ends as 24.
                        decimal hrValue = decimal.Round(Convert.ToDecimal(item.Value), 2);
                        item.Value = hrValue;
                        if (!_showZeroLaborHoursOverride && hrValue == (decimal)0.0)
                        {
                            item.Validate = true;
                            DetailViews[0]["hoursunits"].MakeFieldRequired();
                        }

                        if (!Entity.isprocessed && LaborExpenseType == LaborExpenseCostType.Labor && hrValue > 24)
                        {
                            item.Value = 24;
                        }
                        break;


                    case "quantity":
                        // Zero quantity turns validation on and sets an empty-field message.
                        // UpdateItemError then runs on the item at the end of this handler.
                        if (Convert.ToDecimal(item.Value) == (decimal)0.0)
                        {
                            item.Validate = true;
                            DetailViews[0]["quantity"].ErrorMessage = string.Format(Localization.Get("Alert.FmtFieldNotEmpty"),
                                DetailViews[0]["quantity"].Label);
                        }
                        break;

                    case "transactiondate":
                        if (item.Value != null)
                        {
                            // While the entity is dirty, a date after the current week's end or
                            // before the previous week's start triggers the InvalidDate message,
                            // and ValidateDates replaces it. Otherwise the time part is set to
                            // noon, e.g. 3:45 PM becomes 12:00. A cleared date becomes now.
                            if (Entity.IsDirty && (((DateTime)item.Value).Date > StartEndWeekDates.Instance.CurrentWeekEndDate.Date ||
                                ((DateTime)item.Value).Date < StartEndWeekDates.Instance.PreviousWeekStartDate.Date))
                            {
                                Form.SayLocalizedText("InvalidDate");
                                item.Value = StartEndWeekDates.Instance.ValidateDates((DateTime)item.Value);
                            }
                            else
                            {
                                var tempdatetime = Convert.ToDateTime(item.Value);
                                item.Value = new DateTime(tempdatetime.Year, tempdatetime.Month, tempdatetime.Day, 12, 0, 0);
                            }
                        }
                        else
                            item.Value = DateTime.Now;
                        break;
                    case "equipmentid":
                        {
                            equipment currEquipment = null;
                            IReference equipmentReference = item.Value as IReference;
                            // Copies the equipment's id text onto the entity. If the reference
                            // cannot be loaded on a processed service line, the lookup is swapped
                            // for the plain gpequipmentid text field.
                            if (equipmentReference != null)
                            {
                                currEquipment = DynamicEntity.LoadByPK<equipment>("equipment", equipmentReference.Id);
                            }

                            if (currEquipment != null)
                            {
                                Entity["gpequipmentid"] = currEquipment.gpequipmentid;
                            }
                            else
                            {
                                if (Entity.isprocessed)
                                {
                                    if (_isService)
                                    {
                                        if (item.Value != null)
                                        {
                                            DetailViews[0]["gpequipmentid"].IsVisible = true;
                                            DetailViews[0]["equipmentid"].IsVisible = false;
                                        }
                                    }
                                }
                            }
                        }
                        break;

                    case "jobcostcodeid":
                        {
                            jobcostcode jobcostcode = null;
                            IReference jobcostcodeReference = item.Value as IReference;
                            if (jobcostcodeReference != null)
                            {
                                jobcostcode = DynamicEntity.LoadByPK<jobcostcode>("jobcostcode", jobcostcodeReference.Id);
                            }

                            // Copies the alias so it can still be shown if the appointment, and
                            // with it the job cost code lookup, later goes away.
                            if (jobcostcode != null)
                            {
                                Entity["costcodealias"] = jobcostcode.costcodealias;
                            }

                            if (Entity.isprocessed
                                && Entity.appointmentid == null
                                && _isJobCost) // when appointment was deleted. hide Job Cost Code, show Cost Code alias value for job cost
                            {
                                DetailViews[0]["jobcostcodeid"].IsVisible = false;
                                DetailViews[0]["costcodealias"].IsVisible = true;
                            }
                        }
                        break;
                }

                UpdateItemError(item);
            }
        }

        protected override void OnFormClosing(object sender, CancelEventArgs args)
        {
            // Every field's error is refreshed before closing, so the save checks below see
            // current errors.
            for (int i = 0; i < DetailViews[0].Count; i++)
            {
                UpdateItemError(DetailViews[0][i]);
            }

            // A dirty tech activity that still needs saving asks the user first and cancels this
            // close; TechSaveAndClose closes the form once the answer is handled. Answer 0 means
            // save.
            if (IsDirty && IsTimesheet && IsTechActivity())
            {
                if(NeedSave(false))
                {
                Form.AskSave((r) => TechSaveAndClose(r == 0));
                args.Cancel = true;
                }
            }
            else if (IsTimesheet)
            {
                base.OnFormClosing(sender, args);
            }
            else
            {
                base.OnFormClosing(sender, args);
             }
        }

        /// <summary>
        /// True only when the linked appointment exists and is of Travel type.
        /// </summary>
        protected bool IsTechActivity()
        {
            if (Entity.appointmentid == null)
            {
                return false;
            }
            var appointment = MobileCrm.Model.appointment.GetAppointmentData(Entity.appointmentid.Id);
            if (appointment == null)
            {
                return false;
            }
            if (appointment.gpappointmenttype == (int)AppointmentType.Travel)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Always returns false; the form is closed inside. Saving uses TrySave, which closes on
        /// success. Declining shows a notice and sets the appointment to UNASSIGNED. If that fails,
        /// the error is shown and the form closes without saving.
        /// </summary>
        protected bool TechSaveAndClose(bool save)
        {
            if (save)
            {
                TrySave(true, new Action(Form.Close));
                return false;
            }

            Form.MessageBox(null, "Appointment Status will be set to UNASSIGNED", false, Localization.Get("Cmd.Ok"));
            try
            {
                var unassigned = appointmentstatus.GetAppointmentStatusReference("UNASSIGNED");
                var appointment = MobileCrm.Model.appointment.GetAppointmentData(Entity.appointmentid.Id);

                appointment.appointmentstatusid = unassigned;
                appointment.Save();
                IsDirty = false;

                Form.Close();
                return false;
            }
            catch (Exception e)
            {
                Form.MessageBox(null, e.Message, true, null, Localization.Get("Cmd.Ok"));
                IsDirty = false;
                Form.Close();
                return false;
            }
        }

        /// <summary>
        /// The secondary command depends on processing: unprocessed records get the Action menu,
        /// processed ones just Close.
        /// </summary>
        protected override void OnSelectedViewChanged()
        {
            if (this.EntityInstance != null)
            {
                base.OnSelectedViewChanged();
            }
            if (Entity != null && !Entity.isprocessed)
            {
                SecondaryCommand = CommandFactory.Create(this, Localization.Get("Cmd.Action"), Localization.Get("Cmd.Action"), form => form.SelectAction());
            }
            else if (Entity != null && Entity.isprocessed)
            {
                SecondaryCommand = CommandFactory.Create(this, Localization.Get("Cmd.Close"), Localization.Get("Cmd.Close"), form => form.Form.Close());
            }
        }

        void SelectAction()
        {
            // The work crew button is added only for new records on service or job lines whose
            // matching crew setup option is on.
            if (((_isService && _useWorkCrewService)
                || (_isJobCost && _useWorkCrewJobCost))
                && Entity.IsNew)
            {
                Form.MessageBox(OnActionSelected, Localization.Get("Cmd.SelectAction"), true, Localization.Get("Cmd.Cancel"), Localization.Get("Cmd.Save"), Localization.Get("Cmd.Delete"), Localization.Get("Cmd.WorkCrew"));
            }
            else
            {
                Form.MessageBox(OnActionSelected, Localization.Get("Cmd.SelectAction"), true, Localization.Get("Cmd.Cancel"), Localization.Get("Cmd.Save"), Localization.Get("Cmd.Delete"));
            }
        }

        void OnActionSelected(int action)
        {
            switch (action)
            {
                // 0, 1 and 2 are the Save, Delete and WorkCrew buttons, in the order they follow
                // Cancel in SelectAction. Save refreshes every error before SaveAndClose.
                case 0:
                    for (int i = 0; i < DetailViews[0].Count; i++)
                    {
                        UpdateItemError(DetailViews[0][i]);
                    }
                    SaveAndClose(true);
                    break;
                case 1:
                    DeleteLaborExpense();
                    break;
                case 2:
                    SelectWorkCrew();
                    break;
            }
        }

        /// <summary>
        /// A saved, unprocessed record is reloaded and deleted before the form closes, and a
        /// processed one only shows an alert. A new record is never stored: both dirty flags are
        /// cleared so closing does not ask to save.
        /// </summary>
        void DeleteLaborExpense()
        {
            if (!Entity.IsNew)
            {
                if (!Convert.ToBoolean(Entity["isprocessed"]))
                {
                    var curLine = DynamicEntity.LoadByPK<laborexpense>("laborexpense", Entity.Id);
                    if (curLine != null)
                    {
                        curLine.Delete();
                    }
                    Form.Close();
                }
                else
                    Form.MessageBox(null, Localization.Get("Alert.DeleteProcessedLaborExpense"), true, null, Localization.Get("Cmd.Ok"));
            }
            else
            {
                Entity.IsDirty = false;
                IsDirty = false;
                Form.Close();
            }
        }

        /// <summary>
        /// For a tech activity (timesheet on a Travel appointment), saving also completes the
        /// appointment. It gets COMPLETE status, the entered hours as actual hours, the transaction
        /// date as completion date and the description, and all of this happens before the record
        /// itself is saved.
        /// </summary>
        protected override void Save(Action continuewWith)
        {
            if (IsTimesheet)
            {
                if (_relatedAppointment != null)
                {
                    if (_relatedAppointment.gpappointmenttype == (int)AppointmentType.Travel)
                    {
                        _relatedAppointment.appointmentstatusid = appointmentstatus.GetAppointmentStatusByName("COMPLETE");
                        _relatedAppointment.actualhours = Convert.ToDecimal(DetailViews[0]["hoursunits"].Value);
                        _relatedAppointment.completiondate = Convert.ToDateTime(DetailViews[0]["transactiondate"].Value);
                        _relatedAppointment.description = Convert.ToString(DetailViews[0]["description"].Value);
                        _relatedAppointment.Save();
                    }
                }
            }
            base.Save(continuewWith);
        }

        /// <summary>
        /// New records go through TrySave, which then signals the state change and closes the form.
        /// Existing ones close through SaveAndClose, saving only if NeedSave says so.
        /// </summary>
        protected override void ExecuteSaveCommand()
        {
            if (this.EntityInstance != null && this.EntityInstance.IsNew)
            {
                TrySave(true, delegate { OnEntityStateChanged(); Form.Close(); });
            }
            else
            {
                SaveAndClose(NeedSave(true));
            }
        }
    }
}
