using MobileCrm.Data;
using MobileCrm.UI.Workflow;
using System.Collections.Generic;

namespace MobileCrm.UI.ProcessFlow
{
	/// <summary>
	/// Binary expression is executed only when operator match is AND or OR
	/// Otherwise a condition is created from left and right part and executed
	/// </summary>
	public class BinaryExpressionStep : ExpressionTypeStep
	{
		public ExpressionTypeStep Left { get; set; }

		public JsonList<ExpressionTypeStep> Right { get; set; }

		public int ConditionOperatoroperator { get; set; }
		 
		/// <summary>
		/// Right property from process flow is a JsonList that may returns List with the count of ExpressionTypeStep when deserializing the process flow 
		/// to JsonValue
		/// </summary>
		public override object Execute(MobileCrm.UI.Workflow.ExecutionContext context)
		{
			bool? wasVerified = null;
			// AND stops at the first false operand, so later steps are not run.
			if (WorkflowTranslator.IsAndCondition(ConditionOperatoroperator))
			{
				wasVerified = (bool)Left.Execute(context);
				if (wasVerified == false)
				{
					return false;
				}

				foreach (ExpressionTypeStep currentStep in Right)
				{
					bool? previousResult = wasVerified;
					// Each result is cast to bool, so a null result throws.
					wasVerified = (bool)currentStep.Execute(context) ? previousResult : false;
					if (wasVerified == false)
					{
						return false;
					}
				}
				return true;
			}

			// OR stops at the first true operand.
			if (WorkflowTranslator.IsOrCondition(ConditionOperatoroperator))
			{
				wasVerified = (bool)Left.Execute(context);
				if (wasVerified == true)
				{
					return true;
				}

				foreach (ExpressionTypeStep step in Right)
				{
					if ((bool)step.Execute(context))
					{
						return true;
					}
				}
				return false;
			}

			// Otherwise Left is compared with each right value in turn, for example Equal against
			// a list of options.
			foreach (ExpressionTypeStep currentStep in Right)
			{
				var conditionStep = new MobileCrm.UI.Workflow.ConditionStep();
				conditionStep.SerializedOperator = WorkflowTranslator.GetOperator(ConditionOperatoroperator);
				conditionStep.SerializedVariable = (Left as Variable).GetValue(false);
				Variable currentVariable;
				if (currentStep is MethodCallExpression)
				{
					currentVariable = (Variable)currentStep.Execute(context);
				}
				else
				{
					currentVariable = currentStep as Variable;
				}
				conditionStep.SerializedArguments.Add(currentVariable.GetValue(true));
				wasVerified = (bool)conditionStep.Execute(context);
				// Equal matches any value and returns true at once; NotEqual returns false as soon
				// as one value is equal.
				if (wasVerified == true && conditionStep.SerializedOperator == ConditionOperator.Equal)
				{
					return true;
				}
				else if (wasVerified == false && conditionStep.SerializedOperator == ConditionOperator.NotEqual)
				{
					return false;
				}
			}
			// For other operators the last comparison wins; with an empty Right this is null.
			return wasVerified;
		}
	}
}
