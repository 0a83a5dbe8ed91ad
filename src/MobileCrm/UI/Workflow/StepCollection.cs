/*
 * Composite step holding child steps in document order, with each XML child element name mapped to
 * a step type. Decode recurses through the children, so a StepCollection never appears in the
 * flattened list itself; only what its children add does.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace MobileCrm.UI.Workflow
{
	public class StepCollection : Step
	{
		public StepCollection()
		{
			// Starts empty, so a collection with no child elements decodes to nothing instead of
			// failing.
			Steps = new List<Step>();
		}

		public override void Decode(List<Step> steps)
		{
			foreach (Step step in Steps)
				step.Decode (steps);
		}

		/// <summary>
		/// A plain "step" element becomes a base Step. Element order in the XML is kept in the
		/// list.
		/// </summary>
		[XmlElement("step", typeof(Step))]
		[XmlElement("steps", typeof(StepCollection))]
		[XmlElement("function", typeof(FunctionStep))]
		[XmlElement("assign", typeof(AssignmentStep))]
		[XmlElement("definition", typeof(VariableDefinitionStep))]
		[XmlElement("branch", typeof(BranchCollection))]
		[XmlElement("if", typeof(Branch))]
		[XmlElement("condition", typeof(ConditionStep))]
		[XmlElement("group", typeof(ConditionGroup))]
		[XmlElement("saytext", typeof(SayTextStep))] 
		[XmlElement("position", typeof(PositionStep))]
		[XmlElement("command_definition", typeof(CommandDefinitionStep))]
		public List<Step> Steps
		{
			get;
			set;
		}
	}
}
