using System.Collections.Generic;
using System.Xml.Serialization;

namespace MobileCrm.UI.Workflow
{
	/// <summary>
	/// Joins the conditions it holds with And or Or; it is evaluated as one unit and returns the
	/// result as a boxed bool.
	/// </summary>
	public class ConditionGroup : StepCollection
	{
		[XmlAttribute("op")]
		public LogicalOperator Operator { get; set; }

		public override void Decode(List<Step> steps)
		{
			steps.Add(this);
		}

		public override object Execute(ExecutionContext context)
		{
			foreach (Step step in Steps)
			{
				bool result = (bool)step.Execute(context);
				if (Operator == LogicalOperator.Or && result)
					return true;
				if (Operator == LogicalOperator.And && !result)
					return false;
			}
			return Operator == LogicalOperator.And;
		}
	}
}
