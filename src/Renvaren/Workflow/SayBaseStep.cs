/*
 * Builds a message from localized text plus an optional variable's value, translating picklist
 * values through the context, and passes it to a subclass's Speak.
 */
using System;
using System.Xml;
using System.Xml.Serialization;

using MobileCrm.UI.Workflow;

namespace Renvaren.Workflow
{
	public abstract class SayBaseStep : Step
	{
		protected abstract void Speak(ExecutionContext context, string text);

		[XmlElement("text")]
		public string Text { get; set; }

		[XmlElement("var")]
		public string SerializedVariable { get; set; }

		public override object Execute(ExecutionContext context)
		{
			var text = context.GetLocalizedText(this.Text);
			string varName = this.SerializedVariable;

			if (!string.IsNullOrEmpty(varName))
			{
				var varType = context.GetVariableType(varName);
				object varVal = context.GetVariable(varName);

				// Picklist variables use the context's picklist lookup instead of the raw stored
				// value.
				object translatedVarVal = (varType == Renvaren.Common.CrmType.Picklist)
					? context.GetPicklistVariableValue(varName, varVal)
					: varVal;

				// A null value adds nothing, not even the separating space.
				if (translatedVarVal != null)
					text += " " + translatedVarVal.ToString();
			}

			this.Speak(context, text);
			return null;
		}

		public override string FullName
		{
			get
			{
				if (string.IsNullOrEmpty(this.Description))
				{
					var var = this.SerializedVariable;
					var = (String.IsNullOrEmpty(var) ? "" : "," + var);
					// For Text Hi and variable x this gives ('Hi',x) when argument logging is on,
					// else (...).
					var text = (ExecutionContext.LogFunctionStepArguments ? "'" + this.Text + "'" + var : "...");
					return base.FullName + "(" + text + ")";
				}
				return base.FullName;
			}
		}
	}
}
