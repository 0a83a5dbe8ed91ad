using System.Collections.Generic;
using System.Xml.Serialization;

namespace Renvaren.Report
{
	/// <summary>
	/// A report definition as stored in XML: variables, styles, images and the page body. The data
	/// provider is set by the caller before a generator runs.
	/// </summary>
	[XmlRoot("Report")]
	public class Report
	{
		public Report()
		{
			Styles = new List<Style>();
			Variables = new List<InputVariable>();
		}

		[XmlArrayItem("Variable")]
		public List<InputVariable> Variables { get; set; }

		[XmlArrayItem("Style")]
		public List<Style> Styles { get; set; }

		[XmlArrayItem("Image")]
		public List<Image> Images { get; set; }

		public Body Body { get; set; }

		/// <summary>
		/// Bit mask of the ReportFormat values the report offers (bit 1 &lt;&lt; format); 0 means the defaults.
		/// </summary>
		[XmlAttribute]
		public int OutputFormats { get; set; }

		[XmlIgnore]
		public DataProvider DataProvider { get; set; }
	}
}
