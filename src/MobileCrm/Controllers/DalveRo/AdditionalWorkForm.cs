/*
 * Drives the edit form for an additional-work record tied to a service call and an appointment.
 * Load sets up the fields and reads the company database version setup option to decide whether
 * attachments are allowed. OnDetailViewItemChanged keeps the service call and appointment fields
 * consistent with each other. For a new record, once both are chosen, it saves and shows the
 * attachment view. Save copies identifiers from the linked appointment and builds the record name
 * before calling the base save. The disableAttachment flag is set in Load and read by the change
 * handler, so Load must run before field changes are handled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renvaren.Controls.OutlookControls;
using Renvaren.UI;
using MobileCrm.Data;
using MobileCrm.Controllers;
using MobileCrm.Model;
using MobileCrm.UI;
using AppSettings = MobileCrm.AppSettings;

namespace MobileCrm.Controllers.DalveRo
{
    public class AdditionalWorkForm : MobileCrm.UI.DynamicEntityForm<MobileCrm.Model.additionalwork>
    {
        private bool disableAttachment;

        protected override void Initialize()
        {
            base.Initialize();
            IDetailItemTextBox description = (IDetailItemTextBox)DetailViews[0]["description"];
            description.MaxLength = 32767;
            description.NumberOfLines = 4;

            // Every numeric field on the first detail view steps by 0.25 with a spinner. All of
            // them except laboramount display as currency with two decimals, so 12.5 shows as
            // $12.50.
            for (int i = 0; i < DetailViews[0].Count; i++)
            {
                IDetailItemNumeric item = DetailViews[0][i] as IDetailItemNumeric;
                if (item != null)
                {
                    item.Increment = 0.25m;
                    item.UpDownVisible = true;
                    if (item.Name != "laboramount")
                    {
                        item.DisplayFormat = "${0:0.00}";
                    }
                }
            }
        }

        protected override void Save(Action continueWith)
        {
            // The appointment is loaded through the entity's appointmentid, so one must be set
            // before saving. Its service call and appointment identifiers are copied onto both the
            // record and the hidden field.
            MobileCrm.Model.appointment appointment = MobileCrm.Data.DynamicEntity.LoadByPK<MobileCrm.Model.appointment>("appointment", Entity.appointmentid.Id);
            DetailViews[0]["gpservicecallid"].Value = Entity.gpservicecallid = appointment.gpservicecallid;
            Entity.gpappointmentid = appointment.gpappointmentid;

            string name = string.Format("{0} - {1}", appointment.gpservicecallid, Entity.description);
            // The name is the service call id, a dash and the description, kept to its first 200
            // characters.
            if (name.Length > 200)
                name = name.Substring(0, 200);

            Entity.name = name;

            base.Save(continueWith);
        }

        protected override void ExecuteSaveCommand()
        {
            // A new record raises the state-change notification and closes the form only inside
            // the TrySave callback, after the save completes. An existing record goes through
            // SaveAndClose instead.
            if (EntityInstance.IsNew)
            {
                this.TrySave(true, () =>
                {
                    OnEntityStateChanged();
                    Form.Close();
                });
            }
            else
            {
                SaveAndClose(this.NeedSave(true));
            }
        }

        protected override void Load(Dictionary<string, object> options)
        {
            var companyDbVersion = Util.SetupOptionLookup.GetSetupOptionValue<string>("CompanyDatabaseVersion", "16");
            Version companyDbVer = new Version(companyDbVersion.Contains(".") ? companyDbVersion : companyDbVersion + ".0");
            disableAttachment = companyDbVer < new Version(16, 0, 2, 0);

            DetailViews[0]["gpservicecallid"].IsVisible = false;
            DetailViews[0]["gpservicecallid"].IsEnabled = false;
            DetailViews[0]["employeeid"].IsVisible = false;
            DetailViews[0]["employeeid"].IsEnabled = false;
            ((IDetailItemDateTime)DetailViews[0]["gptransactiondate"]).Parts = ItemDateTimeParts.Date;

            // For a new record the technician is set before base.Load and the transaction date
            // after it. IsDirty is then cleared so that these defaults alone do not count as
            // unsaved changes.
            if (Entity.IsNew)
            {
                // set current employee - technician
                var tech = MobileCrm.Model.employee.GetEmployeeByGpTechnicianId(AppSettings.Instance.GPTechnicianId);
                if (tech != null)
                {
                    Entity.employeeid = MobileCrm.Data.DynamicEntity.LoadByPK<employee>("employee", tech.id);
                    DetailViews[0]["employeeid"].Value = tech;
                }

                // default date
                base.Load(options);
                Entity["gptransactiondate"] = DateTime.Now;
                DetailViews[0]["gptransactiondate"].Value = DateTime.Now;
                IsDirty = false;

                // hide attachment view
                foreach (var item in AssociatedViews.Where(av => av.EntityName == "annotation"))
                {
                    // The annotation views stay hidden until both a service call and an
                    // appointment are chosen; the change handler then saves the record and shows
                    // them.
                    item.IsVisible = false;
                }

            }
            else
            {
                base.Load(options);
                // After base.Load these fields are explicitly enabled so an existing record can
                // still be edited.
                DetailViews[0]["servicecallid"].IsEnabled = true;
                DetailViews[0]["appointmentid"].IsEnabled = true;
                DetailViews[0]["gptransactiondate"].IsEnabled = true;
                DetailViews[0]["description"].IsEnabled = true;
                DetailViews[0]["contactname"].IsEnabled = true;
                DetailViews[0]["contactphone"].IsEnabled = true;
                DetailViews[0]["laboramount"].IsEnabled = true;
                DetailViews[0]["materialamount"].IsEnabled = true;
                DetailViews[0]["equipmentamount"].IsEnabled = true;
                DetailViews[0]["subcontractoramount"].IsEnabled = true;
                DetailViews[0]["otheramount"].IsEnabled = true;

                if (disableAttachment)
                {
                    // hide attachment view
                    foreach (var item in AssociatedViews.Where(av => av.EntityName == "annotation"))
                    {
                        item.IsVisible = false;
                    }
                }
            }
        }

        protected override void OnDetailViewItemChanged(IDetailItem item)
        {
            base.OnDetailViewItemChanged(item);

            if (item != null)
            {
                switch (item.Name)
                {
                    case "servicecallid":
                        // Clearing the service call leaves the appointment as it is.
                        if (item.Value == null)
                            break;
                        servicecall call = MobileCrm.Data.DynamicEntity.LoadByPK<MobileCrm.Model.servicecall>("servicecall", Entity.servicecallid.Id);

                        if (call == null)
                            break;

                        // For a new record, the appointment is filled in only when the service
                        // call has exactly one open appointment; otherwise it is cleared. For an
                        // existing record, the appointment is replaced the same way only when it
                        // belongs to a different service call.
                        if (Entity.IsNew)
                        {
                            List<MobileCrm.Model.appointment> appointments = MobileCrm.Model.appointment.OpenAppointmentsOnServiceCall(call.id);
                            IDetailItem i = DetailViews[0]["appointmentid"];
                            i.Value = appointments.Count == 1 ? appointments.First() : null;
                        }
                        else
                        {
                            if (DetailViews[0]["appointmentid"].Value != null)
                            {
                                MobileCrm.Model.appointment app = MobileCrm.Data.DynamicEntity.LoadByPK<MobileCrm.Model.appointment>("appointment", Entity.appointmentid.Id);
                                if (app != null && app.servicecallid.Id != call.id)
                                {
                                    List<MobileCrm.Model.appointment> appointments = MobileCrm.Model.appointment.OpenAppointmentsOnServiceCall(call.id);
                                    DetailViews[0]["appointmentid"].Value = appointments.Count == 1 ? appointments.First() : null;
                                }
                            }
                        }
                        break;
                    case "appointmentid":
                        if (item.Value != null)
                        {
                            // Choosing an appointment sets the service call field to the
                            // appointment's own service call.
                            appointment selected = MobileCrm.Data.DynamicEntity.LoadByPK<MobileCrm.Model.appointment>("appointment", Entity.appointmentid.Id);
                            if (selected != null)
                                DetailViews[0]["servicecallid"].Value = selected.servicecallid;
                        }

                        break;
                }
            }

            // This runs after every field change, not only the two handled above. Save is called
            // with a null continuation once for each annotation view, right before that view is
            // shown.
            if (Entity.IsNew && !disableAttachment && DetailViews[0]["servicecallid"].Value != null && DetailViews[0]["appointmentid"].Value != null)
            {
                // show attachment view
                foreach (BaseEntityList view in AssociatedViews.Where(av => av.EntityName == "annotation"))
                {
                    Save(null);
                    view.IsVisible = true;
                }
            }
        }

        protected override void OnSelectedViewChanged()
        {
            // The base handler runs only once an entity instance exists.
            if (EntityInstance != null)
            {
                base.OnSelectedViewChanged();
            }
        }
    }
}
