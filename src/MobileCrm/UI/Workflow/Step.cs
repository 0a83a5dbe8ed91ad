/*
 * Base of the workflow step tree read from XML. The XmlInclude attributes list the derived types
 * the serializer must recognise when a Step-typed member holds one. Decode flattens the tree into
 * a list of steps, and the default Execute does nothing and returns null.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace MobileCrm.UI.Workflow
{
	[XmlInclude(typeof(StepCollection))]
	[XmlInclude(typeof(Workflow))]
	[XmlInclude(typeof(Branch))]
	[XmlInclude(typeof(BranchCollection))]
	[XmlInclude(typeof(ConditionGroup))]
	[XmlInclude(typeof(ConditionStep))]
	[XmlInclude(typeof(AssignmentStep))]
	[XmlInclude(typeof(FunctionStep))]
	[XmlInclude(typeof(VariableDefinitionStep))]
	[XmlInclude(typeof(SayTextStep))]
	[XmlInclude(typeof(PositionStep))]
	[XmlInclude(typeof(CommandDefinitionStep))]
	public class Step
	{
		[XmlAttribute("info")]
		public string Description
		{
			get;
			set;
		}

		/// <summary>
		/// A plain step adds itself. Composite steps override this to add their children instead.
		/// </summary>
		public virtual void Decode(List<Step> steps)
		{
			steps.Add(this);
		}

		public virtual object Execute(ExecutionContext context)
		{
			return null;
		}

		[XmlIgnore]
		public virtual string FullName
		{
			// For example, a SayTextStep whose "info" attribute is "greeting" gives
			// "SayTextStep:greeting".
			get { return GetType().Name + ":" + Description; }
		}
	}
}
