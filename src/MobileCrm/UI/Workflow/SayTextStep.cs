using System.Xml.Serialization;

namespace MobileCrm.UI.Workflow
{
	/// <summary>
	/// Shows a localized message, followed after a space by the named variable's value when one is
	/// given.
	/// </summary>
	public class SayTextStep : Step
	{
		[XmlElement("text")]
		public string Text { get; set; }

		[XmlElement("var")]
		public string SerializedVariable { get; set; }

		public override object Execute(ExecutionContext context)
		{
			string text = Localization.Get(Text);
			if (!string.IsNullOrEmpty(SerializedVariable))
				text += " " + context.GetVariable(SerializedVariable);
			context.ExternalActions.SayText(text);
			return null;
		}
	}
}
