/*
 * A TextBlock used as a signature area, adding name, description position, height, separator and
 * image attributes. Unlike its base, it cannot break.
 */
using System.Xml.Serialization;

namespace Renvaren.Report {
	public class SignatureBlock : TextBlock {
		/// <summary>
		/// None is 0, so an unset Description reads as None.
		/// </summary>
		public enum DescriptionPosition { None, Top, Bottom };

		[XmlAttribute("Name")]
		public string Name { get; set; }

		[XmlAttribute("Description")]
		public DescriptionPosition Description { get; set; }

		[XmlAttribute("Height")]
		public double Height { get; set; }

		[XmlAttribute("Separator")]
		public bool Separator { get; set; }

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
