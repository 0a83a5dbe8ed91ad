using System.Collections.Generic;

namespace MobileCrm.UI.Workflow
{
	/// <summary>
	/// An if / else-if chain: the first Branch whose test holds runs its body and then jumps past
	/// the remaining branches; a Branch without conditions works as the else part.
	/// </summary>
	public class BranchCollection : StepCollection
	{
		public override void Decode(List<Step> steps)
		{
			var jumps = new List<JumpStep>();
			foreach (Step step in Steps)
			{
				var branch = step as Branch;
				step.Decode(steps);
				if (branch == null)
					continue;
				var jump = new JumpStep();
				steps.Add(jump);
				jumps.Add(jump);
				branch.NextIndex = steps.Count;
			}
			foreach (var jump in jumps)
				jump.Target = steps.Count;
		}

		/// <summary>
		/// Decoded-only step that moves the instruction pointer to the end of the chain.
		/// </summary>
		sealed class JumpStep : Step
		{
			public int Target;

			public override object Execute(ExecutionContext context)
			{
				context.InstructionPointer = Target;
				return null;
			}
		}
	}
}
