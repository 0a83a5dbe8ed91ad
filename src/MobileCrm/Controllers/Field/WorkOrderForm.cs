/*
 * Edits a work order along with one of its schedule records, which is shown in an embedded
 * schedule form. Load picks the schedule named by the scheduleid option. For new work orders it
 * also fills the originating links, default fields and cases from a case template. Dirty state and
 * validation cover both the work order and the embedded schedule form. Save notes which schedules
 * are new and which records changed, and can link a source agreement job date to the order and
 * update its status. After saving, the form subscribes new schedules to Chatter and broadcasts the
 * changed records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MobileCrm.Controllers.Sales;
using MobileCrm.Data;
using MobileCrm.UI;
using MobileCrm.UI.Controllers;

namespace MobileCrm.Controllers.Field
{
    /// <summary>
    /// Controls editing of Work Order records.
    /// </summary>
    [View("WorkOrderForm")]
    public class WorkOrderForm : SalesEntityForm<WorkOrder, WorkOrderProduct>
    {
        /// <summary>
        /// Schedules that were new when Save began; OnSaveCompleted subscribes them to Chatter.
        /// </summary>
        private IList<DynamicEntity> m_newSchedules;
        /// <summary>
        /// Records dirty at the start of Save, namely the work order and its schedules; they are
        /// broadcast after the save and reset in Clear.
        /// </summary>
        private List<IReference> m_changedRecords;
        private WorkOrderScheduleForm m_scheduleForm;

        /// <summary>
        /// Agreement job date passed in the options of a new work order; when set, Save updates and
        /// saves it after the work order. Reset on each Load.
        /// </summary>
        private DynamicEntity m_agreementJobDate;

        protected override void InitializeCommand(string configuration)
        {
            if (configuration == null)
            {
                // A null configuration is replaced by this default command list; an empty string
                // is passed through unchanged.
                configuration = "CreateInvoice|||ChangeState||1;2";
            }

            base.InitializeCommand(configuration);
        }

        private WorkOrderIncidentList IncidentList
        {
            // First associated view of that type, or null when the form has none, so callers must
            // check.
            get { return AssociatedViews.OfType<WorkOrderIncidentList>().FirstOrDefault(); }
        }

        private WorkOrderScheduleList ScheduleList
        {
            get { return AssociatedViews.OfType<WorkOrderScheduleList>().FirstOrDefault(); }
        }

        protected override void OnDetailViewItemChanged(Renvaren.UI.IDetailItem item)
        {
            if (item.Name == "isamountsystemcalculated")
            {
                // totalamount can be edited only on an editable record whose system-calculated
                // flag is false; a null flag keeps it locked.
                bool isEnabled = Entity.IsEditable && ((bool?)false).Equals(item.Value);
                DetailViews.TrySetItemEnabled("totalamount", isEnabled);
            }
            else if (item.Name == "customerid")
            {
                // fill the service address from the customer address data
                if (IsLoaded || Entity.IsNew)
                {
                    // Only a full customer entity is copied; a bare reference copies nothing.
                    // Every address1_ field the customer holds overwrites the work order's value.
                    var customerEntity = item.Value as DynamicEntity;
                    if (customerEntity != null)
                    {
                        foreach (MetaProperty metaProperty in customerEntity.Meta.Properties)
                        {
                            if (metaProperty.Name.StartsWith("address1_"))
                            {
                                object customerValue;
                                if (customerEntity.TryGetValue(metaProperty.Name, out customerValue))
                                {
                                    Entity.TrySetValue(metaProperty.Name, customerValue);
                                }
                            }
                        }
                    }
                }
            }

            // Called after the local handling, so base logic sees the copied address values.
            base.OnDetailViewItemChanged(item);
        }

        protected override void Load(Dictionary<string, object> options)
        {
            base.Load(options);

            // Cleared so that an agreement job date from a previously loaded record is not carried
            // over.
            m_agreementJobDate = null;

            // load current schedule
            DynamicEntity schedule = null;
            // The schedule is looked up only among already loaded children. If none matches, or no
            // scheduleid is given, the schedule form is hidden.
            var scheduleId = GetOption(options, "scheduleid", (IReference)null);
            if (scheduleId != null)
            {
                schedule = Entity.GetChildrenCollection("fs_workorderschedule.workorderid")
                    ?.FirstOrDefault(s => s.Id == scheduleId.Id);
            }
            if (schedule != null)
            {
                m_scheduleForm.LoadForm(schedule);
            }
            m_scheduleForm.ShowForm(schedule != null);

            if (EntityInstance.IsNew)
            {
                // set the originating Case
                if (Relationship != null && Relationship.Target != null)
                {
                    if (Relationship.Target.EntityName == "incident")
                    {
                        // The relationship target becomes the originating case or the originating
                        // agreement job date, depending on its entity name; any other target is
                        // ignored.
                        EntityInstance.TrySetValue("originatingincidentid", Relationship.Target);
                    }
                    else if (Relationship.Target.EntityName == "fs_agreementjobdate")
                    {
                        EntityInstance.TrySetValue("originatingagreementjobdateid", Relationship.Target);
                    }
                }

                // apply defaults
                string[] properties = new string[] { "name", "customerid", "transactioncurrencyid", "pricelevelid" };
                foreach (var property in properties)
                {
                    InitProperty(options, property, false);
                }

                // load incident templates
                IReference templateId = GetOption(options, "incidenttemplateid", (IReference)null);
                if (templateId != null)
                {
                    WorkOrderIncidentList list = IncidentList;
                    if (list != null)
                    {
                        // Cases from the template are added only when the form has a case list.
                        list.AddFromIncidentTemplate(templateId);
                    }
                }

                object agreementJobDate;
                // Only a full DynamicEntity is accepted; its fs_agreementjobid becomes the
                // originating agreement.
                if (options != null && options.TryGetValue("agreementjobdate", out agreementJobDate) && agreementJobDate is DynamicEntity)
                {
                    m_agreementJobDate = (DynamicEntity)agreementJobDate;
                    EntityInstance.TrySetValue("originatingagreementid", m_agreementJobDate.TryGetValue<IReference>("fs_agreementjobid"));
                }
            }
        }

        protected override bool IsDirty
        {
            // Dirty if either the work order or the schedule form is dirty; setting the flag
            // applies it to both.
            get { return base.IsDirty || m_scheduleForm.IsFormDirty; }
            set
            {
                base.IsDirty = value;
                m_scheduleForm.IsFormDirty = value;
            }
        }

        protected override void Validate(Action<bool> continueWith)
        {
            if (m_scheduleForm != null && m_scheduleForm.EntityInstance != null)
            {
                // The schedule form is validated first and base validation runs only when it
                // passes, so continueWith gets exactly one result. Without a loaded schedule, only
                // base validation runs.
                m_scheduleForm.ValidateForm((bool r) =>
                {
                    if (r)
                    {
                        base.Validate(continueWith);
                    }
                    else
                    {
                        continueWith(false);
                    }
                });
            }
            else
            {
                base.Validate(continueWith);
            }
        }

        protected override void Save(Action continueWith)
        {
            m_newSchedules = null;
            // Taken before base.Save runs, while IsNew and IsDirty still describe the unsaved
            // state; OnSaveCompleted uses these lists afterwards.
            m_changedRecords = new List<IReference>();
            if (EntityInstance.IsDirty)
            {
                m_changedRecords.Add(EntityInstance);
            }

            var schedules = Entity.GetChildrenCollection("fs_workorderschedule.workorderid");
            if (schedules != null)
            {
                m_newSchedules = schedules.Where(s => s.IsNew).ToList();
                m_changedRecords.AddRange(schedules.Where(s => s.IsDirty));
            }

            Action onSaveCallback = continueWith;
            if (m_agreementJobDate != null)
            {
                // Replaces the callback. When base.Save invokes it, the job date is linked to the
                // work order, given status 2 and saved. continueWith runs only if that second save
                // succeeds; otherwise the error is shown and the chain stops.
                onSaveCallback = () =>
                {
                    m_agreementJobDate.TrySetValue("fs_workorderid", Entity);
                    m_agreementJobDate.TrySetValue("statuscode", 2);
                    DynamicRepository.SaveInstance(m_agreementJobDate, 
                        (ex) =>
                        {
                            if (ex != null)
                            {
                                Form.SayError(ex);
                            }
                            else
                            {
                                continueWith?.Invoke();
                            }
                        }, () => Form.ShowLocalizedWait("Msg.Saving"));
                };
            }

            base.Save(onSaveCallback);
        }

        protected override void OnSaveCompleted()
        {
            base.OnSaveCompleted();

            // subscribe to workorderschedule Chatter channels
            if (Metadata.IsChatterEnabled && m_newSchedules != null && m_newSchedules.Count > 0)
            {
                foreach (var schedule in m_newSchedules)
                {
                    ChatService.CreateAsync(schedule.TryGetValue<IReference>("targetid"), true, (svc, exc) =>
                    {
                        if (exc == null)
                        {
                            svc.SubscribeToEntityChannel(schedule, true, (exc2) => { });
                        }
                    });
                }
            }

            if (m_changedRecords != null && m_changedRecords.Count > 0)
            {
                m_changedRecords.ForEach(rec =>
                {
                    // Every changed record except the work order itself raises a Modified
                    // notification. The whole list, including the work order when it was dirty, is
                    // then sent as the WorkOrderChanged global event.
                    if (rec != EntityInstance)
                    {
                        DynamicEntity.OnModified(rec.EntityName, rec);
                    }                    
                });
                WebController.RaiseGlobalEvent("WorkOrderChanged", m_changedRecords);
            }
        }

        protected override void Clear()
        {
            m_changedRecords = null;

            // The schedule form is cleared before the base form.
            m_scheduleForm.ClearForm();
            base.Clear();
        }

        public void AskToSave(System.Action continueWith)
        {
            if (IsDirty)
            {
                // Button 0 is Save and saves through TrySave; any other choice discards the
                // changes and continues. A clean form continues at once.
                Form.MessageBox((index) =>
                {
                    if (index == 0)
                    {
                        TrySave(false, continueWith);
                    }
                    else
                    {
                        continueWith?.Invoke();
                    }
                }, Form.Caption, true, null, Localization.Get("Cmd.Save"), Localization.Get("Cmd.Discard"));
            }
            else
            {
                continueWith?.Invoke();
            }
        }
    }
}
