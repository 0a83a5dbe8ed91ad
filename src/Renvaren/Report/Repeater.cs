using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace Renvaren.Report
{
	/// <summary>
	/// Content repeated once for each record of a fetch; the current record is bound under Alias.
	/// </summary>
	public class Repeater : IContentObject
	{
		[XmlAttribute("Style")]
		public string StyleName { get; set; }

		[XmlAttribute("Visible")]
		public string VisibleFunction { get; set; }

		[XmlAttribute]
		public bool PageBreak { get; set; }

		[XmlAttribute]
		public string Alias { get; set; }

		/// <summary>
		/// Name of a report variable that holds the fetch; takes the place of Fetch and DataSource.
		/// </summary>
		[XmlAttribute]
		public string FetchVariable { get; set; }

		/// <summary>
		/// Fetch used when Fetch is empty.
		/// </summary>
		[XmlAttribute]
		public string DataSource { get; set; }

		[XmlElement]
		public string Fetch { get; set; }

		[XmlArrayItem("Variable")]
		public List<InputVariable> Variables { get; set; }

		/// <summary>
		/// Grid drawn once before the rows.
		/// </summary>
		public Grid Header { get; set; }

		[XmlIgnore]
		public List<IContentObject> Body { get; set; }

		/// <summary>
		/// Body as XML: the serializer cannot write a list of an interface type.
		/// </summary>
		[XmlArray("Body")]
		[XmlArrayItem("Grid", typeof(Grid))]
		[XmlArrayItem("Repeater", typeof(Repeater))]
		public object[] SerializedBody
		{
			get { return Body == null ? null : Body.Cast<object>().ToArray(); }
			set { Body = value == null ? null : value.Cast<IContentObject>().ToList(); }
		}
	}
}
