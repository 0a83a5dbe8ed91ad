/*
 * Defines the variable kinds a deserialized process-flow expression can hold, each turning itself
 * into a text token through GetValue for use as a condition or function argument. Primitive values
 * are prefixed with their translated type, entity attributes become "Entity." paths ("var:" is
 * added when passed as an argument), lookups join type, value and label with commas, and time
 * spans carry a day count.
 */
using MobileCrm.Data;
using MobileCrm.UI.Workflow;
using System;

namespace MobileCrm.UI.ProcessFlow
{
	/// <summary>
	/// PrimitiveExpression
	/// </summary>
	public class PrimitiveVariable : Variable
	{
		public string PrimitiveValue { get; set; }

		public override string GetValue(bool isArgument = false)
		{
			// Type 7 with value "5" yields the string form of CrmType.Integer, a colon, then "5";
			// an unlisted Type index throws from GetType.
			return WorkflowTranslator.GetType(Type).ToString() + ":" + PrimitiveValue;
		}
	}

    /// <summary>
    /// PrimaryEntityExpression with an additional kind attribute
    /// </summary>
    public class EntityAttributeVariable : Variable
    {
        public PrimaryEntity Entity { get; set; }

        public string AttributeName { get; set; }

        public override string GetValue(bool isArgument = false)
        {
            if (isArgument)
            {
                return "var:Entity." + AttributeName;
            }
            return "Entity." + AttributeName;
        }
    }
    /// <summary>
    /// LookupExpression
    /// </summary>
    public class LookupVariable : Variable
    {
		public string EntityType { get; set; }

	    public string Label { get; set; }

		public PrimitiveVariable StaticValue { get; set; }

		public override string GetValue(bool isArgument = false)
		{
			return "Lookup:" + EntityType + "," + StaticValue.PrimitiveValue + "," + Label;
		}
	}
    /// <summary>
    /// TimeSpanExpression
    /// </summary>
    public class TimeSpanVariable : Variable
    {
        public int Days { get; set; }

        public override string GetValue(bool isArgument = false)
        {
            return CrmType.TimeSpan + ":" + Days;
        }

        public void SetNegativeValue()
        {
            // Only positive counts are flipped, so a second call changes nothing: 3 becomes -3 and
            // stays -3.
            if (Days > 0)
            {
                Days = Days * -1;
            }
        }
    }
    /// <summary>
    /// Base Class for Variables
    /// </summary>
    public class Variable : ExpressionTypeStep
    {
        public virtual string GetValue(bool isArgument = false)
        {
            return "";
        }
	}
}
