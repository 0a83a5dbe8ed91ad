/*
 * Implements the two expression steps that run against the workflow execution context. A unary
 * expression builds a ConditionStep from its translated operator and operand and returns that
 * step's result. A method call either returns its first parameter unchanged (Method 0) or performs
 * a math function: it evaluates two nested method calls into variables, runs a FunctionStep into a
 * temporary context variable, and returns the result as a new PrimitiveVariable typed like the
 * first operand.
 */
using MobileCrm.Data;
using MobileCrm.UI.Workflow;
using System;

namespace MobileCrm.UI.ProcessFlow
{
	/// <summary>
	/// UnaryExpression
	/// </summary>
	public class UnaryExpressionStep : ExpressionTypeStep
	{
		public Variable Operand { get; set; }

		public int ConditionOperatoroperator { get; set; }

		public override object Execute(MobileCrm.UI.Workflow.ExecutionContext context)
		{
			var conditionStep = new MobileCrm.UI.Workflow.ConditionStep();
			conditionStep.SerializedOperator = WorkflowTranslator.GetOperator(ConditionOperatoroperator);
			conditionStep.SerializedVariable = Operand.GetValue();
			return conditionStep.Execute(context);
		}
	}
	/// <summary>
	/// MethodCallExpression
	/// </summary>
	public class MethodCallExpression : ExpressionTypeStep
	{
		public int Method { get; set; }

        public JsonList<Object> Parameters { get; set; }

        public override object Execute(MobileCrm.UI.Workflow.ExecutionContext context)
        {
            if (Method == 0)
            {
                return Parameters[0];
            }

            // mathfn
            var functionIndex = Int16.Parse(Parameters[0] as String);
            var firstVariable = (Variable)(Parameters[1] as MethodCallExpression).Execute(context);
            var secondVariable = (Variable)(Parameters[2] as MethodCallExpression).Execute(context);
            var nativeType = MetaProperty.GetNativeType(WorkflowTranslator.GetType(firstVariable.Type));
            // The temp variable starts at the default of the native type, such as 0 for an
            // integer, or null for a reference type.
            var value = TypeEx.IsValueType(nativeType) ? Activator.CreateInstance(nativeType) : null;
            
            string tempVariable = new Guid().ToString();
            context.AddTempVariable(tempVariable, new SimpleVariable(tempVariable, value));

            var function = WorkflowTranslator.GetFunction(functionIndex);

			// A time-span operand turns any function into AddDays; for Difference the positive day
			// count is negated first, so subtracting 3 days adds -3.
			if (secondVariable is TimeSpanVariable)
			{
				var durationVariable = secondVariable as TimeSpanVariable;
				if (function == Function.Difference)
				{
					durationVariable.SetNegativeValue();
				}
				function = Function.AddDays;
			}

			FunctionStep executeFunctionStep = new FunctionStep();
            executeFunctionStep.SerializedVariable = tempVariable;
            executeFunctionStep.SerializedArguments.Add(firstVariable.GetValue(true));
            executeFunctionStep.SerializedArguments.Add(secondVariable.GetValue(true));
            executeFunctionStep.SerializedFunction = function;
            executeFunctionStep.Execute(context);

			var res = context.GetVariable(tempVariable);
			var result = new PrimitiveVariable() { Type = firstVariable.Type };
			if (WorkflowTranslator.GetType(firstVariable.Type) == CrmType.DateTime)
			{
				result.PrimitiveValue = ((DateTime)res).ToString("o"); // iso format so that it may be set to activities
			}
			else
			{
				result.PrimitiveValue = res.ToString();
			}
            // The temp variable is removed only after its value has been read; an exception thrown
            // earlier leaves it in TempVariable.
            context.TempVariable.Remove(tempVariable);
            return result;
        }
    }
}
