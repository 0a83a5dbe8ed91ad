/*
 * Lists the tasks of a work order, where the parent is either the work order itself or a work
 * order incident that points to one. New tasks are linked to the resolved work order, and also to
 * the incident when the parent is an incident. A custom inspection button opens the task's
 * questionnaire. When that questionnaire is saved, its result is written back to the task, and a
 * completed one also changes the task's status.
 */
using MobileCrm.Data;
using MobileCrm.UI;
using MobileCrm.UI.Questionnaire;
using MobileCrm.Controllers.Sales;
using Renvaren.UI;
using System;

namespace MobileCrm.Controllers.Field
{
    public class WorkOrderTaskList : ChildEntityList<WorkOrderTask>
    {
        /// <summary>
        /// With no work order to resolve, the list has no source (null).
        /// </summary>
        protected override DynamicEntityCollection GetListSource()
        {
            var wo = WorkOrder;
            if (wo != null)
                return wo.GetChildrenCollection(EntityName + ".workorderid");
            return null;
        }

        /// <summary>
        /// Resolves the work order: directly from the parent, or through an incident parent's
        /// workorderid. Any other parent type gives null.
        /// </summary>
        WorkOrder WorkOrder
        {
            get
            {
                var entity = Entity;
                if (entity != null && entity.EntityName == "fs_workorderincident")
                    entity = entity.TryGetValue<DynamicEntity>("workorderid");
                return entity as WorkOrder;
            }
        }

        protected override void OnCommand()
        {
            var wo = WorkOrder;
            if (wo != null)
            {
                var childEntity = InternalListSource.CreateNew();
                // InitializeNewEntity runs before workorderid is set, and it links the incident
                // when the parent is one.
                InitializeNewEntity(childEntity);
                childEntity.TrySetValue("workorderid", wo);

                // The relationship targets the work order even when the list's parent is an
                // incident.
                var relation = new Relationship("workorderid") { Target = wo };
                ShowEntityDialog(childEntity, relation);
            }
            else
            {
                base.OnCommand();
            }
        }

        protected override void OnButtonClick(IListView view, string buttonName, WorkOrderTask entity, int row)
        {
            // Only the first dot-separated part of the button name, lower-cased, is compared. So
            // "Custom_Inspection.x" matches too.
            var butName = buttonName.Split('.');
            if (butName.Length > 0)
            {
                var btName = butName[0].ToLowerInvariant();


                if (btName == "custom_inspection")
                {
                    var questionnaireId = entity.TryGetValue<IReference>("questionnaireid");
                    if (questionnaireId != null)
                    {
                        // The "@virtual" relationship carries the task so that the save handler
                        // can find it again.
                        var rel = new Relationship("@virtual") { Target = entity };
                        QuestionnarePlayerForm.Show(questionnaireId, null, false, rel)
                            .Saved +=
                            QuestionnaireFormSaved;
                    }
                }
            }
            // The base handler runs for every button, including after the inspection has opened.
            base.OnButtonClick(view, buttonName, entity, row);
        }

        /// <summary>
        /// Ignores saves whose relationship target is not a work order task.
        /// </summary>
        void QuestionnaireFormSaved(object sender, QuestionnaireEventArgs e)
        {
            var woTask = e.Relationship.Target as WorkOrderTask;
            var questionnaire = e.Questionnaire;
            if (woTask != null)
            {
                var qr = woTask.TryGetValue<IReference>("questionnaireid");
                // Replaces the task's questionnaire only when one is already set and it differs
                // from the saved one.
                if (qr != null && !qr.Equals(questionnaire))
                {
                    woTask.TrySetValue("questionnaireid", questionnaire);
                }
                // A completed questionnaire sets the task's statuscode to 2.
                if (questionnaire.IsCompleted)
                {
                    woTask.TrySetValue("statuscode", 2);
                }
            }
        }

        protected override void InitializeNewEntity(DynamicEntity childEntity)
        {
            base.InitializeNewEntity(childEntity);
            var pea = Entity;
            // Links the new task to the incident when the list's parent is one. The workorderid
            // link is added by OnCommand.
            if (pea.EntityName == "fs_workorderincident")
                childEntity.TrySetValue("workorderincidentid", pea);
        }
    }
}
