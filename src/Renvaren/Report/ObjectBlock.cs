/*
 * Abstract base for report grid blocks, bound from XML attributes: style, column and row, spans,
 * and a visibility function. Each subclass reports through CanBreak whether it may be split.
 */
using System.Xml.Serialization;
using System.ComponentModel;

namespace Renvaren.Report {
	public abstract class ObjectBlock {
		[XmlAttribute("Style")]
		public string StyleName { get; set; }

		[XmlAttribute("Column")]
		public int Column { get; set; }

		[XmlAttribute("Row")]
		public int Row { get; set; }

		/// <summary>
		/// With DefaultValue(0), XmlSerializer leaves out the span attribute when its value is 0.
		/// </summary>
		[XmlAttribute()]
		[DefaultValue(0)]
		public int ColSpan { get; set; }

		[XmlAttribute()]
		[DefaultValue(0)]
		public int RowSpan { get; set; }

		[XmlIgnore]
		public abstract bool CanBreak { get; }

		[XmlIgnore]
		public object Context { get; set; }

		[XmlAttribute("Visible")]
		public string VisibleFunction { get; set; }
	}
}
