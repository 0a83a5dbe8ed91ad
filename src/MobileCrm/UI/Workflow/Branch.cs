using System.Collections.Generic;

namespace MobileCrm.UI.Workflow
{
	/// <summary>
	/// One "if" of a branch: its condition and group children form the test (all must hold), the
	/// other children are the body. When the test fails, execution continues at NextIndex, which
	/// the enclosing BranchCollection sets while decoding.
	/// </summary>
	public class Branch : StepCollection
	{
		internal int NextIndex { get; set; }

		static bool IsCondition(Step step)
		{
			return step is ConditionStep || step is ConditionGroup;
		}

		public override void Decode(List<Step> steps)
		{
			steps.Add(this);
			foreach (Step step in Steps)
				if (!IsCondition(step))
					step.Decode(steps);
		}

		public override object Execute(ExecutionContext context)
		{
			foreach (Step step in Steps)
			{
				if (IsCondition(step) && !(bool)step.Execute(context))
				{
					context.InstructionPointer = NextIndex;
					break;
				}
			}
			return null;
		}
	}
}
