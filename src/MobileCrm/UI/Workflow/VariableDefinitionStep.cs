/*
 * Declares a workflow variable by registering a typed temporary variable under the step's
 * serialized name before running the base step.
 */
using MobileCrm.Data;

namespace MobileCrm.UI.Workflow
{
    /// <summary>
    /// Variable definition step.
    /// </summary>
    public class VariableDefinitionStep : FunctionStep
    {
        [System.Xml.Serialization.XmlElement("type")]
        public CrmType Type { get; set; }

        public override object Execute(ExecutionContext context)
        {
			// With an Unknown type, registration is skipped.
			if (Type != CrmType.Unknown) {
				context.AddTempVariable (this.SerializedVariable, new TemporaryVariable (this.SerializedVariable, Type));
			}

            return base.Execute(context);
        }
    }
}
