/*
 * Defines the serializable tree of process flow steps. A WorkflowStep holds stages, relationships
 * and generic steps; stages hold controls and further steps; condition steps branch to
 * SetNextStageStep targets by StageId. Every step shares BaseStep's Id, Name, Description and
 * per-language labels. A branch condition is evaluated against a DynamicEntity by wrapping its
 * expression in a freshly decoded Workflow program and executing it, with the entity exposed as
 * the variable named Entity.
 */
using System;

using System.Collections.Generic;
using MobileCrm.Data;
using System.Xml.Serialization;

using MobileCrm.UI.Workflow;
using Renvaren.UI;

namespace MobileCrm.UI.ProcessFlow
{
    public class LabelDescriptor
    {
        public int LanguageCode { get; set; }
        public string Description { get; set; }
    }

    public class BaseStep
    {
        public string Id { get; set; }
        public string Description { get; set; }
        public string Name { get; set; }

         public JsonList<LabelDescriptor> StepLabels { get; set; }
    }
    public class ControlStep : BaseStep
    {
        public string DataFieldName { get; set; }
    }
    public class StepStep : BaseStep
    {
        public JsonList<ControlStep> Steps { get; set; }
        public bool IsProcessRequired { get; set; }
    }
    public class ConditionStep : BaseStep
    {
        public JsonList<ConditionBranchStep> Steps { get; set; }
    }
    public class ConditionBranchStep : BaseStep
    {
        public JsonList<SetNextStageStep> Steps { get; set; }
		public ExpressionTypeStep ConditionExpression { get; set; }
		public Exception Error;
        /// <summary>
        /// Returns true when no expression is set, and otherwise the expression's result cast to
        /// bool?. It returns null when anything throws, including a non-boolean result failing the
        /// cast, and the exception is kept in Error.
        /// </summary>
        public bool? ExecuteCondition(DynamicEntity entity)
        {
            try {
                if (ConditionExpression == null)
                    return true;

                var context = this.Setup(entity);
                return (bool?)context.Program[0].Execute(context);
            } catch(Exception ex) {
				this.Error = ex;
            }
            return null;
        }

        ExecutionContext Setup(DynamicEntity entity)
        {
            // The context is named after the entity's metadata name. Decode must run before Add
            // because Decode creates the Program list the expression is appended to;
            // ExecuteCondition then executes Program[0].
            ExecutionContext context = new ExecutionContext(entity.Meta.Name);
            context.SetInputVariables(CreateVariables(entity));

            Workflow.Workflow wf = new Workflow.Workflow();
            wf.Decode();
            wf.Program.Add(this.ConditionExpression);
            context.Program = wf.Program;

            return context;
        }

		static Dictionary<string, IVariable> CreateVariables(DynamicEntity entity)
		{
			return new Dictionary<string, IVariable> { { "Entity", new EntityVariable(entity) } };
		}
    }
    public class SetNextStageStep : BaseStep
    {
		public Guid StageId { get; set; }
    }

    public class StageStep : BaseStep
    {
		public JsonList<BaseStep> Steps { get; set; }
		public Guid StageId { get; set; }
        public List<IDetailItem> Controls { get; set; }
        public IDetailItem HeaderControl { get; set; }
        public IDetailItem FooterControl { get; set; }
        public bool IsVisible { get; set; }
        public string RelationshipName { get; set; }
        public string AttributeName { get; set; }
        public Guid NextStageId { get; set; }
        public string EntityName { get; set; }
        public int EntityIndex { get; set; }
        public IReference Target { get; set; }
        
    }

    public class RelationshipCollectionStep : BaseStep
    {
        /// <summary>
        /// Auto-properties start as null, so at construction this always gives Steps an empty list;
        /// later assignments replace it.
        /// </summary>
        public RelationshipCollectionStep()
        {
            if (Steps == null)
                Steps = new JsonList<RelationshipStep>();
		}
		public JsonList<RelationshipStep> Steps { get; set; }
	}
    public class RelationshipStep : BaseStep
    {
        public string AttributeName { get; set; }
        public Guid SourceStageId { get; set; }
        public Guid TargetStageId { get; set; }

    }

    public class EntityStep : BaseStep
    {
		public IReference Target { get; set; }
		public JsonList<StageStep> Steps { get; set; }
        public string AttributeName { get; set; }
    }
    
    public class WorkflowStep : BaseStep
    {
        public JsonList<BaseStep> Steps { get; set; }
        public string PrimaryEntityName { get; set; }
        public RelationshipCollectionStep Relationships { get; set; }
        public int TotalEntities { get; set; }
        public List<StageStep> StageSteps { get; set; }
    }
    public class JsonList<T> : List<T>
    {
        /// <summary>
        /// Returns the list itself, exposing the same items under a named property, so adding
        /// through List changes this instance.
        /// </summary>
        public List<T> List { get { return this; } }
    }
}
