/*
 * Lists the schedule entries of a work order and handles the add command. Adding either opens a
 * resource picker or sends the user to a scheduling planner. If planner configurations fit this
 * parent and this list, the user picks one of them or the plain form. Choosing the form opens the
 * resource picker. The picked resource becomes a new schedule entry that is linked to the work
 * order. Closing the planner reloads the parent form so that its schedules show any changes made
 * there.
 */
using System;
using System.Linq;
using MobileCrm.Data;
using Renvaren.UI;
using MobileCrm.UI;
using MobileCrm.Controllers.Sales;
using MobileCrm.Controllers.Field;
using MobileCrm.Controllers.Activity;

namespace MobileCrm.Controllers.Field
{
    public class WorkOrderScheduleList : ChildEntityList<WorkOrderSchedule>
    {
        /// <summary>
        /// The parent entity cast to WorkOrder. The cast fails if the parent is some other type.
        /// </summary>
        public WorkOrder Entity { get { return (WorkOrder)base.Entity; } }
        
        /// <summary>
        /// Needs to be set by the owning form before OnCommand runs with a parent work order. It
        /// supplies the entity name and handles save prompts and reloading.
        /// </summary>
        public WorkOrderForm ParentForm;

        protected override void OnCommand()
        {
            // Without a parent work order, this adds a schedule entry through the ordinary
            // new-entity flow.
            if (Entity == null)
            {
                CreateNewEntity("fs_workorderschedule");
            }
            else
            {
                var configs = PlannerForm.GetAppropriateConfigurations(ParentForm.EntityName, null, EntityName);
                if (configs.Length == 0)
                {
                    LookupForm.SelectEntityDialog(null, AddResource, false, "fs_resource");
                }
                else
                {
                    // Puts the "use form" label in front, so index 0 means the resource picker and
                    // index N means planner configuration N.
                    configs = new[] { Localization.Get("ScheduleBoardRedirect.UseForm") }.Concat(configs)
                        .ToArray();
                    ShowConfigSelector(configs, configIndex =>
                    {
                        // The selector returns -1 when nothing fits. That is not above 0, so it
                        // also falls through to the resource picker.
                        if (configIndex > 0)
                        {
                            // The planner works on the saved work order, so the user is asked to
                            // save first.
                            ParentForm.AskToSave(() =>
                            {
                                // With no parent entity, the planner gets a null id.
                                var planner = new PlannerForm(ParentForm.Entity?.Id.ToString(), "/Scheduler/index.html")
                                    {
                                        DisposeOnClose = true, Configuration = configs[configIndex],
                                    };
                                // The handler reloads the parent form so that schedules changed in
                                // the planner appear there.
                                planner.Form.FormClosed += OnPlannerFormClosed;
                                // It is shown on top of a maximized form and needs to be maximized too to be on top and not disabled
                                planner.Form.IsMaximized = true;
                                planner.Show();
                            });
                        }
                        else
                        {
                            LookupForm.SelectEntityDialog(null, AddResource, false, "fs_resource");
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Zero options show a notice and then report -1, and one option is picked without asking.
        /// With several options, the user chooses and the chosen index is passed on.
        /// </summary>
        private void ShowConfigSelector(string[] configs, Action<int> continueWith)
        {
            if (configs.Length == 0)
            {
                Form.MessageBox(_ => continueWith?.Invoke(-1),
                    Localization.Get("ScheduleBoardRedirect.NoSuitableConfiguration"), true, null,
                    Localization.Get("Cmd.Ok"));
            }
            else if (configs.Length == 1)
            {
                continueWith?.Invoke(0);
            }
            else
            {
                Form.MessageBox(index => continueWith?.Invoke(index),
                    Localization.Get("ScheduleBoardRedirect.ChooseConfigurationOrUseForm"), true, null, configs);
            }
        }

        private IForm Form => ListView.Form;

        /// <summary>
        /// Reads the targetid reference from the picked resource record. The entry's name is that
        /// target's name, or the resource's own name when there is no target, followed by " - " and
        /// the work order text.
        /// </summary>
        private void AddResource(IReference resourceRef)
        {
            var resource = (DynamicEntity)resourceRef;
            var workorderresource = resource.TryGetValue<IReference>("targetid");
            var scheduleEntry = InternalListSource.CreateNew();
            scheduleEntry.TrySetValue(scheduleEntry.Meta.PrimaryFieldName, (workorderresource ?? resourceRef).PrimaryName + " - " + Entity?.ToString());
            scheduleEntry.TrySetValue("resourceid", resource);
            scheduleEntry.TrySetValue("targetid", workorderresource);
            scheduleEntry.TrySetValue("workorderid", Entity);
            ShowEntityDialog(scheduleEntry);
        }

        /// <summary>
        /// When the list serves a lookup, it shows the schedules of the work order referenced by
        /// the lookup target instead of the list's own parent.
        /// </summary>
        protected override DynamicEntityCollection GetListSource()
        {
            var source = LookupSource;
            if (source != null)
            {
                if (source.Target is DynamicEntity target)
                {
                    var wo = target.TryGetValue<IReference>("workorderid") as DynamicEntity;
                    if (wo != null)
                        return wo.GetChildrenCollection("fs_workorderschedule.workorderid");
                }
            }
            return base.GetListSource();
        }

        /// <summary>
        /// Reloads the parent work order form after the planner closes.
        /// </summary>
        private void OnPlannerFormClosed(object sender, EventArgs e)
        {
            ParentForm.ReloadForm();
        }
    }
}
