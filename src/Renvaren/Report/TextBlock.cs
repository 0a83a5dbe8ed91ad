/*
 * A block whose text comes from Binding or Content attributes. It reports CanBreak true, which
 * SignatureBlock overrides.
 */
using System.Xml.Serialization;

namespace Renvaren.Report {
	public class TextBlock : ObjectBlock {
		[XmlAttribute("Binding")]
		public Binding Binding { get; set; }

		[XmlAttribute("Content")]
		public string Content { get; set; }

		[XmlIgnore]
		public override bool CanBreak {
			get { return true; }
		}
	}
}
