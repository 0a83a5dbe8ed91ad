using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using MobileCrm.Model;
using MobileCrm.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using Android.Content.Res;
using Renvaren.Controls;
using Renvaren.UI;
using MobileCrm.UI;
using MobileCrm.UI.Activities;
using IScanReceiver = Renvaren.Algorithm.IScanListener;
using Renvaren.Controls.OutlookControls;
using Renvaren.UI.AppFramework;
using MobileCrm.Web;
using MobileCrm.Web.Tools;
using Java.IO;
using Android.Util;
using Android.Locations;
using Android.Runtime;
using Java.Util;
using Java.Text;
using Renvaren.Controls.AdvancedComboBox;
using Renvaren.Controls.AdvancedListBox;
using Android.Provider;
using MobileCrm.Synchronization;
using MobileCrm.UI.Utils;
using MobileCrmApp;
using Renvaren.Controls.AssemblyResourceExplorer;

namespace MobileCrm.Controllers.DalveRo
{
    public class TimeLogForm : DynamicEntityForm<timelog>
    {
        readonly costcode _defaultCostCodeLabor;
        readonly paycode _defaultBilledHourlyPayCode, _defaultUnbilledHourlyPayCode;
        readonly int _roundingInterval;
        readonly bool _timeLogLockTimeInTimeOut = true, _timeLogAllowTimeOverlap, _timeLogLockLaborTime = true;
        bool _gpTimeInChanged, _gpTimeOutChanged, _laborHoursChanged;
        appointment _relatedAppointment = null;

        public TimeLogForm()
        {
            // In Jobs & Field Service, use the setup option to populate the 'Cost' and 'Pay' lookups
            string defaultCostCode = SetupOptionLookup.GetSetupOptionValue("DefaultCostCodeLabor", string.Empty);
            if (!string.IsNullOrEmpty(defaultCostCode))
            {
                _defaultCostCodeLabor = costcode.GetCostCodeByName(defaultCostCode);
            }
            string defaultBilledHourlyPayCode = SetupOptionLookup.GetSetupOptionValue("DefaultBilledHourlyPayCode", string.Empty);
            if (!string.IsNullOrEmpty(defaultBilledHourlyPayCode))
            {
                _defaultBilledHourlyPayCode = paycode.GetPayCodeByGPEmployeeAndPayCodeId(defaultBilledHourlyPayCode, AppSettings.Instance.GPEmployeeId);
            }
            string defaultUnbilledHourlyPayCode = SetupOptionLookup.GetSetupOptionValue("DefaultUnbilledHourlyPayCode", string.Empty);
            if (!string.IsNullOrEmpty(defaultUnbilledHourlyPayCode))
            {
                _defaultUnbilledHourlyPayCode = paycode.GetPayCodeByGPEmployeeAndPayCodeId(defaultUnbilledHourlyPayCode, AppSettings.Instance.GPEmployeeId);
            }

            _timeLogLockTimeInTimeOut = SetupOptionLookup.GetSetupOptionValue("TimeLogLockTimeInTimeOut", true);
            _timeLogLockLaborTime = SetupOptionLookup.GetSetupOptionValue("TimeLogLockLaborTime", true);
            /* Mobile setup option is inconsistent. We don't want users to be concerned if they finish 
             * work onsite early and can't clock in somewhere else */
            _timeLogAllowTimeOverlap = true;
            /* Rounding interval in Field Service is in minutes.
             * 0.25 hour = 15 minutes, 0.50 hour = 30 minutes, 0.75 hour = 45 minutes, 1.00 hour = 60 minutes */
            _roundingInterval = SetupOptionLookup.GetSetupOptionValue("TimeLogRoundingInterval", 15);
            // Clamps the interval to 1..1440 minutes (one minute to one day). This keeps the
            // divisions in RoundTimeToInterval and RoundHoursToInterval away from zero, and keeps
            // MinuteIncrement within a day.
            _roundingInterval = _roundingInterval < 1 ? 1 : _roundingInterval > 1440 ? 1440 : _roundingInterval;
        }

        protected override void Initialize()
        {
            base.Initialize();
            IDetailItemTextBox iDetailItemTextBox = (IDetailItemTextBox)DetailViews[0]["description"];
            iDetailItemTextBox.NumberOfLines = 3;
            iDetailItemTextBox.MaxLength = Int16.MaxValue;

            IDetailItemNumeric iDetailItemNumeric = (IDetailItemNumeric)DetailViews[0]["laborhours"];
            iDetailItemNumeric.DecimalPlaces = 2;
            // The numeric spinner steps in hours, so a 15-minute interval gives 15 / 60 = 0.25.
            // After the clamp the interval is always at least 1, so the 0.25 fallback is never
            // reached.
            iDetailItemNumeric.Increment = _roundingInterval > 0 ? Convert.ToDecimal(_roundingInterval) / 60 : 0.25m;
            iDetailItemNumeric.UpDownVisible = true;
            iDetailItemNumeric.Minimum = decimal.Zero;
            iDetailItemNumeric.Maximum = 24;

            IDetailItem iDetailItemGpTimeIn = (IDetailItem)(IDetailItemDateTime)DetailViews[0]["gptimein"];
            iDetailItemGpTimeIn.ItemStyle.MinuteIncrement = _roundingInterval;
            IDetailItem iDetailItemGpTimeOut = (IDetailItem)(IDetailItemDateTime)DetailViews[0]["gptimeout"];
            iDetailItemGpTimeOut.ItemStyle.MinuteIncrement = _roundingInterval;

            // The "Related To" field should always be disabled, since the user cannot change the relation (only the parent form)
            DetailViews[0]["appointmentid"].IsEnabled = false;
        }

        protected override void Load(Dictionary<string, object> options)
        {
            // find the related appointment record
            _relatedAppointment = GetRelatedAppointment();

            // Time-in
            if (Globals.TimeLogState == Globals.TimeState.TimeIn)
            {
                Form.Caption = Localization.Get("timelog.gptimein");
                // copy the appointment type from the related appointment
                Entity["appointmenttype"] = _relatedAppointment == null ? (int)TimeLogEnums.ApppointmentTypes.Service : _relatedAppointment.gpappointmenttype;
                // default employeeid to the current technician
                employee currentEmployee = employee.GetEmployeeByGpTechnicianId(AppSettings.Instance.GPTechnicianId);
                if (currentEmployee != null)
                {
                    Entity["employeeid"] = currentEmployee;
                }
                // set the pane defaults
                DateTime now = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, DateTime.Now.Hour, DateTime.Now.Minute, 0);
                if (_timeLogAllowTimeOverlap)
                {
                    Entity["gptimein"] = now;
                }
                else
                {
                    // 1/1/1900 is the "not set" marker that TrySave, TimeLogOverlap and
                    // OnFormClosing test for. It is only reached if overlap is disallowed.
                    Entity["gptimein"] = new DateTime(1900, 01, 01, 00, 00, 00);
                }
                DetailViews[0]["gptimein"].IsEnabled = !_timeLogLockTimeInTimeOut;
                DetailViews[0]["gptimeout"].IsEnabled = !_timeLogLockTimeInTimeOut;
                DetailViews[0]["laborhours"].IsEnabled = !_timeLogLockLaborTime;
                DetailViews[0]["gptimeout"].IsVisible = false;
                DetailViews[0]["laborhours"].IsVisible = false;

                // if we don't know what this time log is for (service, job, or activity), don't show cost or pay
                DetailViews[0]["costcodeid"].IsVisible = false;
                DetailViews[0]["costcodeid"].ErrorMessage = null;
                DetailViews[0]["costcodeid"].Validate = false;
                DetailViews[0]["paycodeid"].IsVisible = false;
                DetailViews[0]["paycodeid"].ErrorMessage = null;
                DetailViews[0]["paycodeid"].Validate = false;
                DetailViews[0]["description"].IsVisible = false;

                // hide and un-require job cost code lookup
                DetailViews[0]["jobcostcodeid"].IsVisible = false;
                DetailViews[0]["jobcostcodeid"].MakeFieldNotRequired();

                // IsDirty is cleared here, but the line after base.Load recalculates it from
                // Entity.IsDirty anyway.
                IsDirty = false;
            }
            //Time-out
            else
            {
                Form.Caption = Localization.Get("timelog.gptimeout");

                // Update the appointment type if it has changed (when using a work order)
                if (_relatedAppointment?.gpappointmenttype == (int)TimeLogEnums.ApppointmentTypes.Activity)
                {
                    employee currentEmployee = employee.GetEmployeeByGpTechnicianId(AppSettings.Instance.GPTechnicianId);
                    if (currentEmployee != null)
                    {
                        Entity["employeeid"] = currentEmployee;
                    }
                    Entity["appointmenttype"] = _relatedAppointment.gpappointmenttype;
                }

                // try to set the default cost code labor
                if (Entity["costcodeid"] == null && _defaultCostCodeLabor != null)
                {
                    Entity["costcodeid"] = _defaultCostCodeLabor;
                }
                // set the default pay code
                if (_relatedAppointment?.gpappointmenttype != (int)TimeLogEnums.ApppointmentTypes.Activity)
                {
                    if (Entity["paycodeid"] == null && _defaultBilledHourlyPayCode != null)
                    {
                        Entity["paycodeid"] = _defaultBilledHourlyPayCode;
                    }
                }
                else
                {
                    if (Entity["paycodeid"] == null && _defaultUnbilledHourlyPayCode != null)
                    {
                        Entity["paycodeid"] = _defaultUnbilledHourlyPayCode;
                    }
                }

                // set the read-only time-in related to this time log
                Entity["gptimein"] = Globals.TimeIn;

                // set the time-out time to the current time
                DateTime now = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, DateTime.Now.Hour, DateTime.Now.Minute, 0);
                if (_timeLogAllowTimeOverlap)
                {
                    Entity["gptimeout"] = now;
                }
                else
                {
                    Entity["gptimeout"] = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0);
                }
                DetailViews[0]["gptimein"].IsEnabled = !_timeLogLockTimeInTimeOut;
                DetailViews[0]["gptimeout"].IsEnabled = !_timeLogLockTimeInTimeOut;
                DetailViews[0]["laborhours"].IsEnabled = !_timeLogLockLaborTime;
                DetailViews[0]["gptimeout"].IsVisible = true;
                DetailViews[0]["laborhours"].IsVisible = true;

                // if this is a service order, show cost code, else (job cost or activity) hide it
                if (string.IsNullOrEmpty(_relatedAppointment?.gpjobnumber))
                {
                    DetailViews[0]["costcodeid"].IsVisible = (_relatedAppointment?.gpappointmenttype == (int)TimeLogEnums.ApppointmentTypes.Service);
                    if (DetailViews[0]["costcodeid"].IsVisible)
                    {
                        DetailViews[0]["costcodeid"].MakeFieldRequired();
                    }
                    else
                    {
                        DetailViews[0]["costcodeid"].MakeFieldNotRequired();
                    }

                    // ensure job cost code lookup is hidden and un-required
                    DetailViews[0]["jobcostcodeid"].IsVisible = false;
                    DetailViews[0]["jobcostcodeid"].MakeFieldNotRequired();
                }
                else
                {
                    // ensure cost code is hidden and un-required if jobcode is populated
                    DetailViews[0]["costcodeid"].IsVisible = false;
                    DetailViews[0]["costcodeid"].MakeFieldNotRequired();

                    // show and make required job cost code if the job cost code is populated
                    DetailViews[0]["jobcostcodeid"].IsVisible = true;
                    DetailViews[0]["jobcostcodeid"].MakeFieldRequired();

                    // look up the job cost code using the cost code alias and set it to the lookup
                    if (!string.IsNullOrEmpty(_relatedAppointment.gpcostcodealias))
                    {
                        jobcostcode tempJobCostCode = jobcostcode.GetJobCostCodeByAliasAndJobNumber(_relatedAppointment.gpcostcodealias, _relatedAppointment.gpjobnumber);
                        Entity["jobcostcodeid"] = tempJobCostCode;
                    }
                }

                // show and require paycode regardless of type
                DetailViews[0]["paycodeid"].IsVisible = true;
                DetailViews[0]["paycodeid"].MakeFieldRequired();

                // show comments regardless of type
                DetailViews[0]["description"].IsVisible = true;

                // time-out needs some fancy time math since we don't have a time-out textbox
                DateTime gpTimeInTemp = Convert.ToDateTime(Entity["gptimein"]);
                DateTime gpTimeOutTemp = Convert.ToDateTime(Entity["gptimeout"]);
                // Uses the unrounded seconds of Globals.TimeIn, unlike the change handlers. With
                // any whole-minute interval the result is whole minutes, so TotalHours is a
                // multiple of interval/60.
                TimeSpan totalTime = RoundTimeToInterval(gpTimeOutTemp - gpTimeInTemp, _roundingInterval);
                if (totalTime.TotalHours > 0)
                {
                    // Any span over a day is capped at 24, which matches the spinner Maximum set
                    // in Initialize.
                    if (totalTime.TotalHours > 24)
                    {
                        // fail safe in case somebody clocks in "01:58 PM 24-Apr-16" and clocks out "02:03 PM 27-Oct-16"
                        Entity["laborhours"] = 24;
                    }
                    else
                    {
                        Entity["laborhours"] = totalTime.TotalHours;
                    }
                }
                else
                {
                    Entity["laborhours"] = 0;
                }
            }

            // this updates all the time pane validation stuff
            base.Load(options);

            // HACK: some things in Load() set IsDirty to true above, so call again to get it right 
            IsDirty = Entity.IsDirty;

            // Runs after IsDirty is reset from Entity.IsDirty, so a computed non-zero duration
            // still leaves Save enabled on time-out.
            if (Convert.ToDouble(Entity["laborhours"]) > 0)
            {
                // make sure the Save button is available if the laborhours are non-zero
                IsDirty = true;
            }
        }

        appointment GetRelatedAppointment()
        {
            // Refresh the information for appointment on Time-In to get any changes that were synced with GP and then act the same as Time-Out
            if (Globals.TimeLogState == Globals.TimeState.TimeIn || Entity.IsNew)
            {
                // The Entity doesn't know what it's been instantiated with, and all its parents are probably Phantoms
                if (Entity["appointmentid"] is DynamicEntity dynamicEntity)
                {
                    // Let's find the appointment record manually (based on appointmentid)
                    var relatedAppointment = DynamicEntity.LoadByPK<appointment>("appointment", dynamicEntity.Id);
                    if (relatedAppointment == null)
                    {
                        Form.SayText("Appointment does not exist");
                    }
                    return relatedAppointment;
                }
            }
            //Time-out use related appointment to get the details of relation
            else if (Entity["appointmentid"] is IReference appt_ID)
            {
                var relatedAppointment = DynamicEntity.LoadByPK<appointment>("appointment", appt_ID.Id);
                if (relatedAppointment == null)
                {
                    Form.SayText("Appointment does not exist");
                }
                return relatedAppointment;
            }
            return null;
        }

        protected override void OnDetailViewItemChanged(IDetailItem item)
        {
            base.OnDetailViewItemChanged(item);
            if (item == null)
                return;

            switch (item.Name)
            {
                case "gptimein":
                    // when gptimein changes, set labor hours only if gptimeout is populated, else set gptimeout to gptimein
                    if (item.Value != null && Convert.ToDateTime(Entity["gptimeout"]) != new DateTime(1, 1, 1, 0, 0, 0) && !_gpTimeOutChanged && !_laborHoursChanged)
                    {
                        // The flag must be set before the laborhours value is written, so the
                        // nested "laborhours" event sees it and returns without moving gptimeout.
                        _gpTimeInChanged = true;
                        DateTime gpTimeInTemp = Convert.ToDateTime(Entity["gptimein"]);
                        DateTime gpTimeOutTemp = Convert.ToDateTime(Entity["gptimeout"]);
                        // Seconds are dropped from both ends before subtracting, so 09:00:59 to
                        // 09:15:00 counts as 15 minutes, not 14.
                        DateTime gpTimeInRoundedTemp = new DateTime(gpTimeInTemp.Year, gpTimeInTemp.Month, gpTimeInTemp.Day, gpTimeInTemp.Hour, gpTimeInTemp.Minute, 0);
                        DateTime gpTimeOutRoundedTemp = new DateTime(gpTimeOutTemp.Year, gpTimeOutTemp.Month, gpTimeOutTemp.Day, gpTimeOutTemp.Hour, gpTimeOutTemp.Minute, 0);
                        TimeSpan totalTime = gpTimeOutRoundedTemp - gpTimeInRoundedTemp;
                        TimeSpan totalTimeRounded = RoundTimeToInterval(totalTime, _roundingInterval);
                        if (totalTimeRounded.TotalHours > 24)
                        {
                            // fail safe in case somebody clocks in "01:58 PM 24-Apr-16" and clocks out "02:03 PM 27-Oct-16"
                            Entity["laborhours"] = 24;
                            DetailViews[0]["laborhours"].Value = 24;
                        }
                        else
                        {
                            // A time-out earlier than the time-in would give negative hours, so
                            // these are stored as 0.
                            Entity["laborhours"] = totalTimeRounded.TotalHours > 0 ? totalTimeRounded.TotalHours : 0;
                            DetailViews[0]["laborhours"].Value = totalTimeRounded.TotalHours > 0 ? totalTimeRounded.TotalHours : 0;
                        }
                        _gpTimeInChanged = false;
                    }
                    break;
                case "gptimeout":
                    // when gptimeout changes, set labor hours only if gptimein is populated, else return
                    if (item.Value != null && !_gpTimeInChanged && !_laborHoursChanged)
                    {
                        // This suppresses the nested "laborhours" event raised by the writes
                        // below, so that event does not recompute gptimeout from the rounded
                        // hours.
                        _gpTimeOutChanged = true;
                        DateTime gpTimeInTemp = Convert.ToDateTime(Entity["gptimein"]);
                        DateTime gpTimeOutTemp = Convert.ToDateTime(Entity["gptimeout"]);
                        DateTime gpTimeInRoundedTemp = new DateTime(gpTimeInTemp.Year, gpTimeInTemp.Month, gpTimeInTemp.Day, gpTimeInTemp.Hour, gpTimeInTemp.Minute, 0);
                        DateTime gpTimeOutRoundedTemp = new DateTime(gpTimeOutTemp.Year, gpTimeOutTemp.Month, gpTimeOutTemp.Day, gpTimeOutTemp.Hour, gpTimeOutTemp.Minute, 0);
                        TimeSpan totalTime = gpTimeOutRoundedTemp - gpTimeInRoundedTemp;
                        TimeSpan totalTimeRounded = RoundTimeToInterval(totalTime, _roundingInterval);
                        if (totalTimeRounded.TotalHours > 24)
                        {
                            // fail safe in case somebody clocks in "01:58 PM 24-Apr-16" and clocks out "02:03 PM 27-Oct-16"
                            Entity["laborhours"] = 24;
                            DetailViews[0]["laborhours"].Value = 24;
                        }
                        else
                        {
                            Entity["laborhours"] = totalTimeRounded.TotalHours > 0 ? totalTimeRounded.TotalHours : 0;
                            DetailViews[0]["laborhours"].Value = totalTimeRounded.TotalHours > 0 ? totalTimeRounded.TotalHours : 0;
                        }
                        _gpTimeOutChanged = false;
                    }
                    break;
                case "laborhours":
                    // when gplabourhours changes, set gptimeout only if gptimein is populated, else return
                    if (item.Value != null && !_gpTimeInChanged && !_gpTimeOutChanged)
                    {
                        // This suppresses the nested "gptimeout" event, so the time-out computed
                        // here does not feed back into laborhours.
                        _laborHoursChanged = true;
                        decimal laborHours = Convert.ToDecimal(item.Value);
                        if (_roundingInterval > 0)
                        {
                            // For example: a time interval of 15 minutes = 0.25 hour:
                            // expecting one of these values: 0, 0.25, 0.50, 0.75, 1.00, 1.25, 1.50, 1.75, etc..
                            laborHours = RoundHoursToInterval(laborHours, Convert.ToDecimal(_roundingInterval) / 60);
                            // The ±24 clamp only runs inside the rounding branch, and that branch
                            // always runs because the interval is at least 1. The -24 lower bound
                            // allows a time-out earlier than the time-in here, even though the
                            // spinner minimum is 0.
                            if (laborHours > 24) { laborHours = 24; }
                            if (laborHours < -24) { laborHours = -24; }
                        }
                        // The rounded value is written back to the control, so a typed 1.1 at a
                        // 15-minute interval shows as 1.00.
                        item.Value = laborHours;
                        DateTime gpTimeIn = Convert.ToDateTime(Entity["gptimein"]);
                        // Time-out is always derived from time-in plus the hours, so 08:00 with
                        // 1.25 hours gives 09:15.
                        DateTime gpTimeOut = gpTimeIn.AddHours(Convert.ToDouble(laborHours));
                        Entity["gptimeout"] = gpTimeOut;
                        DetailViews[0]["gptimeout"].Value = gpTimeOut;
                        _laborHoursChanged = false;
                    }
                    break;
                case "appointmentid":
                    // when appointmentid changes, add the appointment record (as "related to") and gpservicecallid to the timelog (this field is used by timelogbarcodehandler so needs to be on the form!)
                    if (item.Value != null)
                    {
                        var appointmentRecord = DynamicEntity.LoadByPK<appointment>("appointment", ((IReference)item.Value).Id);
                        if (appointmentRecord != null)
                        {
                            ((timelog)Entity).gpservicecallid = GetAppointmentType(appointmentRecord);
                            ((timelog)Entity).gpappointmentid = appointmentRecord.gpappointmentid;
                        }
                    }
                    break;
                case "jobcostcodeid":
                    // when jobcostcodeid changes, pass the jobcodealias to the timelog costcodealias
                    if (item.Value != null)
                    {
                        Fetch timeLogQuery = new Fetch("jobcostcode");
                        timeLogQuery.Entity.AddAttribute("costcodealias", false);
                        timeLogQuery.Entity.Filter.Where("id", ((IReference)item.Value).Id);
                        List<jobcostcode> jobCostCodeRecords = DynamicRepository.ExecuteFetch<jobcostcode>(timeLogQuery).ToList();
                        ((timelog)Entity).costcodealias = jobCostCodeRecords.Any() ? jobCostCodeRecords.First().costcodealias : string.Empty;
                    }
                    break;
            }
        }

        protected override void ExecuteSaveCommand()
        {
            // Phantom, the lookup is not saved without it
            if (EntityInstance.IsNew)
                TrySave(true, () => { IsDirty = false; OnEntityStateChanged(); Form.Close(); });
            else
                SaveAndClose(NeedSave(true));
        }

        protected override void OnFormClosing(object sender, System.ComponentModel.CancelEventArgs args)
        {
            base.OnFormClosing(sender, args);

            // create laborexpense if time out and no change needing to be saved
            if (Globals.TimeOut.Year > 1900 && !Entity.IsDirty)
            {
                if (_relatedAppointment == null)
                {
                    _relatedAppointment = GetRelatedAppointment();
                }
                laborexpense tempLaborExp = DynamicEntity.CreateNew<laborexpense>();
                tempLaborExp.appointmentid = _relatedAppointment;
                tempLaborExp.gpappointmentid = Convert.ToString(Entity["gpappointmentid"]);
                tempLaborExp.employeeid = (IReference)Entity["employeeid"];
                // The transaction date is the clock-in day at noon, so an hour shift from a time
                // zone conversion keeps it on the same calendar day.
                tempLaborExp.transactiondate = new DateTime(Globals.TimeIn.Year, Globals.TimeIn.Month, Globals.TimeIn.Day, 12, 0, 0);
                tempLaborExp.costtype = (int)TimeLogEnums.CostType.Hourly;

                // Appointment types other than Service, Job and Activity leave the name, job
                // number, transaction type and cost code alias unset.
                switch (_relatedAppointment.gpappointmenttype)
                {
                    case (int)TimeLogEnums.ApppointmentTypes.Service:
                        tempLaborExp.name = string.Format("SERVICE : {0}", _relatedAppointment.gpservicecallid);
                        tempLaborExp.gpjobnumber = _relatedAppointment.gpservicecallid;
                        tempLaborExp.transactiontype = TransactionType.Service.ToUpper();
                        tempLaborExp.costcodeid = ((timelog)Entity).costcodeid;
                        tempLaborExp.costcodealias = string.Empty;
                        break;
                    case (int)TimeLogEnums.ApppointmentTypes.Job:
                        tempLaborExp.name = string.Format("JOB : {0}", _relatedAppointment.gpjobnumber);
                        tempLaborExp.gpjobnumber = _relatedAppointment.gpjobnumber;

                        // The alias comes from the timelog's costcodealias, which is filled when
                        // jobcostcodeid changes. If no alias match is found, jobcostcodeid stays
                        // unset but the alias is still stored.
                        jobcostcode tempJobCostCode = jobcostcode.GetJobCostCodeByAliasAndJobNumber(Convert.ToString(Entity["costcodealias"]), _relatedAppointment.gpjobnumber);

                        tempLaborExp.transactiontype = TransactionType.JobCost.ToUpper();
                        tempLaborExp.costcodeid = null;
                        if (tempJobCostCode != null)
                        {
                            tempLaborExp.jobcostcodeid = tempJobCostCode;
                        }
                        tempLaborExp.costcodealias = Convert.ToString(Entity["costcodealias"]);
                        tempLaborExp.gpjobnumber = _relatedAppointment.gpjobnumber;
                        break;
                    case (int)TimeLogEnums.ApppointmentTypes.Activity:
                        tempLaborExp.name = "UNBILLED";
                        tempLaborExp.gpjobnumber = _relatedAppointment.gpactivityid;
                        tempLaborExp.costcodeid = null;
                        tempLaborExp.transactiontype = TransactionType.Unbilled.ToUpper();
                        tempLaborExp.costcodealias = string.Empty;
                        break;
                }

                tempLaborExp.paycodeid = ((timelog)Entity).paycodeid;
                tempLaborExp.description = Convert.ToString(Entity["description"]);
                tempLaborExp.gpequipmentid = string.Empty;
                tempLaborExp.userdefine1 = string.Empty;

                tempLaborExp.gptimein = Convert.ToDateTime(Entity["gptimein"]);
                tempLaborExp.gptimeout = Convert.ToDateTime(Entity["gptimeout"]);
                tempLaborExp.hoursunits = Convert.ToDecimal(Entity["laborhours"]);

                tempLaborExp.Save();
                // When an expense is written on time-out, the appointment status update below is
                // skipped.
                return;
            }

            // update appointment status if no change needing to be saved
            if (!Entity.IsDirty)
            {
                bool timeLogUpdateStatus = SetupOptionLookup.GetSetupOptionValue("UseTimeLog", false);
                string timeLogStatusUpdate = SetupOptionLookup.GetSetupOptionValue("TimeLogStatusUpdate", string.Empty);

                // if time status update is active and is not an empty string (do not update if status becomes empty string)
                if (timeLogUpdateStatus && !String.IsNullOrWhiteSpace(timeLogStatusUpdate))
                {
                    appointmentstatus _newStatus = appointmentstatus.GetAppointmentStatusByName(timeLogStatusUpdate);
                    if (_newStatus != null && _relatedAppointment != null)
                    {
                        // Set appointment status and save
                        _relatedAppointment.appointmentstatusid = _newStatus;
                        _relatedAppointment.Save();

                        // Use consistency between calendar and work order tables
                        Fetch statusTimestampQuery = new Fetch("appointmentstatustimestamp");
                        statusTimestampQuery.Entity.AddAttributes();
                        statusTimestampQuery.Entity.Filter.Where("gpservicecallid", _relatedAppointment.gpservicecallid);
                        statusTimestampQuery.Entity.Filter.Where("gpappointmentid", _relatedAppointment.gpappointmentid);
                        statusTimestampQuery.Entity.Filter.Where("appointmentstatus", _newStatus.name);

                        // Reuses the timestamp row for this service call, appointment and status
                        // if one exists, so repeated closes update one row instead of adding
                        // duplicates.
                        var result = DynamicRepository.ExecuteFetch<appointmentstatustimestamp>(statusTimestampQuery).FirstOrDefault()
                                     ?? DynamicEntity.CreateNew<appointmentstatustimestamp>();
                        result.appointmentid = _relatedAppointment;
                        result.gpservicecallid = _relatedAppointment.gpservicecallid;
                        result.gpappointmentid = _relatedAppointment.gpappointmentid;
                        result.appointmentstatus = _newStatus.name;
                        result.name = _newStatus.name;
                        // The status date is the clock-in time set by the last TrySave, not the
                        // moment the form closes.
                        result.appointmentstatusdate = Globals.TimeIn;
                        result.Save();
                    }
                }
            }
        }

        protected override void TrySave(bool willClose, Action continueWith)
        {
            // ensure related to is populated (the user can clear it using the "Backspace" key)
            IReference appt_ID = (IReference)((IDetailView)DetailViews[0])["appointmentid"].Value;
            var relatedAppoinement = DynamicEntity.LoadByPK<appointment>("appointment", appt_ID.Id);

            if (Entity["employeeid"] == null)
            {
                Form.SayLocalizedText("TimeLogEmptyEmployee");
                return;
            }
            // Exact zero gets its own message before the general non-positive check below, so
            // negative hours only reach the second check.
            if (Convert.ToDecimal(DetailViews[0]["laborhours"].Value) == 0M && Globals.TimeLogState == Globals.TimeState.TimeOut)
            {
                Form.SayLocalizedText("ZeroLaborHours");
                return;
            }
            if (Convert.ToDecimal(DetailViews[0]["laborhours"].Value) <= 0M && Globals.TimeLogState == Globals.TimeState.TimeOut)
            {
                Form.SayLocalizedText("InvalidTimeOut");
                return;
            }

            // add "TimeLog: " prefix to name
            Entity["name"] = "TimeLog: " + Entity["gptimein"];

            // set the icons appropriately since statuses aren't saved in personal calendar (well not exposed, anyway)
            if (Convert.ToDateTime(Entity["gptimeout"]) == new DateTime(1900, 01, 01, 00, 00, 00) || Entity["gptimeout"] == null)
            {
                // warn the user and don't save if timein overlaps another timein without timeout, but if they allow timein overlap, set the calendar to "clock" icon
                if (!_timeLogAllowTimeOverlap)
                {
                    if (TimeLogOverlap(Convert.ToDateTime(Entity["gptimein"])))
                    {
                        Form.SayLocalizedText("TimeLogOverlap");
                        return;
                    }
                    else
                    {
                        if (relatedAppoinement != null)
                        {
                            relatedAppoinement.name = string.Format("⏰ {0} : {1}", GetAppointmentType(relatedAppoinement), relatedAppoinement.gpappointmentid);
                            relatedAppoinement.Save();
                        }
                    }
                }
                else
                {
                    if (relatedAppoinement != null)
                    {
                        relatedAppoinement.name = string.Format("⏰ {0} : {1}", GetAppointmentType(relatedAppoinement), relatedAppoinement.gpappointmentid);
                        relatedAppoinement.Save();
                    }
                }
            }
            else
            {
                if (relatedAppoinement != null)
                {
                    relatedAppoinement.name = string.Format("{0} : {1}", GetAppointmentType(relatedAppoinement), relatedAppoinement.gpappointmentid);
                    relatedAppoinement.Save();
                }
            }

            // set the time log state globally for Time-In or Time-Out
            // another trusty Renvaren method
            base.TrySave(willClose, () =>
            {
                Globals.TimeLogState = Globals.TimeLogState == Globals.TimeState.TimeIn ? Globals.TimeState.TimeOut : Globals.TimeState.TimeIn;
                Globals.TimeIn = Convert.ToDateTime(Entity["gptimein"]);
                Globals.TimeOut = Convert.ToDateTime(Entity["gptimeout"]);
                continueWith?.Invoke();
            });
        }

        /// <summary>
        /// Codes 1, 2 and 3 pick the service call id, the activity id and the job number. Any other
        /// code gives an empty string, which leaves the calendar name with only " : id".
        /// </summary>
        string GetAppointmentType(appointment appt)
        {
            switch (appt.gpappointmenttype)
            {
                case 1: return appt.gpservicecallid;
                case 2: return appt.gpactivityid;
                case 3: return appt.gpjobnumber;
                default: return string.Empty;
            }
        }

        /// <summary>
        /// The time-in is truncated to the minute, and both bounds are inclusive, so a time-in
        /// equal to another log's time-out counts as an overlap.
        /// </summary>
        bool TimeLogOverlap(DateTime gpTimeIn)
        {
            DateTime gpTimeInTemp = new DateTime(gpTimeIn.Year, gpTimeIn.Month, gpTimeIn.Day, gpTimeIn.Hour, gpTimeIn.Minute, 0);

            // where your timein is after a previous timein and before a previous timeout
            Fetch timeLogOverlapQuery = new Fetch("timelog");
            timeLogOverlapQuery.Entity.AddAttributes();
            timeLogOverlapQuery.Entity.Filter.Where("gptimein", "le", gpTimeInTemp);
            timeLogOverlapQuery.Entity.Filter.Where("gptimeout", "ge", gpTimeInTemp);
            bool result1 = DynamicRepository.ExecuteFetch<timelog>(timeLogOverlapQuery).Any();

            // where your timein is after a previous timein and no timeout exists
            timeLogOverlapQuery.Entity.Filter.Conditions.Clear();
            timeLogOverlapQuery.Entity.Filter.Where("gptimein", "le", gpTimeInTemp);
            timeLogOverlapQuery.Entity.Filter.Where("gptimeout", new DateTime(1900, 01, 01, 00, 00, 00));
            bool result2 = DynamicRepository.ExecuteFetch<timelog>(timeLogOverlapQuery).Any();

            return result1 || result2;
        }

        TimeSpan RoundTimeToInterval(TimeSpan totalTime, int interval)
        {
            // Rounds half up to the nearest multiple of interval minutes, e.g. 67 minutes at 15
            // gives floor(4.47 + 0.5) = 4, so 60 minutes; 68 minutes gives floor(5.03) = 5, so 75.
            // Negative spans round toward the later multiple, so -7 minutes at 15 gives 0. The
            // interval must be non-zero, which the constructor's clamp to 1..1440 guarantees.
            int roundedMinutes = ((int)Math.Floor(totalTime.TotalMinutes / interval + 0.5)) * interval;
            return new TimeSpan(0, roundedMinutes, 0);
        }

        decimal RoundHoursToInterval(decimal laborHours, decimal interval)
        {
            // Math.Round on decimal rounds ties to even, so 0.375 hours at 0.25 gives 1.5
            // intervals, rounded to 2, which is 0.50; 0.125 hours gives 0.5, rounded to 0, which
            // is 0. This is not the same half-up rule as RoundTimeToInterval. The int cast throws
            // OverflowException if the ratio exceeds int range.
            return (((int)(Math.Round((laborHours / interval)))) * interval);
        }
    }
}
