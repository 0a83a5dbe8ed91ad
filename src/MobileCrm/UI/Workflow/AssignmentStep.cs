namespace MobileCrm.UI.Workflow
{
	/// <summary>
	/// Assigns the first argument (a constant or another variable) to the step's variable.
	/// </summary>
	public class AssignmentStep : ExpressionStep
	{
		public override object Execute(ExecutionContext context)
		{
			context.SetVariable(SerializedVariable, GetArgumentValue(context, 0));
			return null;
		}
	}
}
