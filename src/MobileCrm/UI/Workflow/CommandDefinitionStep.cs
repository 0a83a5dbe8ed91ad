using System.Collections.Generic;
using System.Xml.Serialization;

namespace MobileCrm.UI.Workflow
{
	/// <summary>
	/// Declares a named command and the steps it runs; a definition is not part of the linear
	/// program, so decoding adds nothing.
	/// </summary>
	public class CommandDefinitionStep : StepCollection
	{
		[XmlAttribute("name")]
		public string Name { get; set; }

		public override void Decode(List<Step> steps)
		{
		}
	}
}
