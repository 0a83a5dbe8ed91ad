/*
 * A grid block that names an image and a fetch value through XML attributes, and never breaks.
 */
using System.Xml.Serialization;

namespace Renvaren.Report {
	public class ImageBlock : ObjectBlock {
		[XmlAttribute("Image")]
		public string ImageName { get; set; }

		[XmlAttribute("Fetch")]
		public string ImageFetch { get; set; }

		[XmlIgnore]
		public override bool CanBreak {
			get { return false; }
		}
	}
}
