using System.Xml.Serialization;

namespace Renvaren.Report
{
	/// <summary>
	/// A report variable: a value asked from the user, or (IsSource) the fetch of the report's
	/// records. Bound into the data context under its Name while the report runs.
	/// </summary>
	public class InputVariable
	{
		[XmlAttribute]
		public string Name { get; set; }

		[XmlAttribute]
		public string DataType { get; set; }

		[XmlAttribute]
		public bool IsSource { get; set; }

		[XmlAttribute]
		public bool IsRequired { get; set; }

		[XmlAttribute]
		public bool IsVisible { get; set; }

		[XmlElement]
		public string Fetch { get; set; }

		[XmlIgnore]
		public object Value { get; set; }
	}
}
