using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Globalization;
using System.Xml.Serialization;

namespace Renvaren.Report
{
	/// <summary>
	/// The report page: size, margins, page header and footer and the content.
	/// </summary>
	public class Body
	{
		[XmlAttribute("Style")]
		public string StyleName { get; set; }

		/// <summary>
		/// Page size in points; empty means the output's default page size.
		/// </summary>
		[XmlIgnore]
		public SizeF PageSize { get; set; }

		[XmlIgnore]
		public Thickness PageMargin { get; set; }

		[XmlAttribute("PageSize")]
		public string SerializedPageSize
		{
			get { return PageSize.IsEmpty ? null : string.Format(CultureInfo.InvariantCulture, "{0},{1}", PageSize.Width, PageSize.Height); }
			set
			{
				var p = string.IsNullOrEmpty(value) ? null : value.Split(',');
				PageSize = p == null ? SizeF.Empty : new SizeF(float.Parse(p[0], CultureInfo.InvariantCulture), float.Parse(p[1], CultureInfo.InvariantCulture));
			}
		}

		[XmlAttribute("PageMargin")]
		public string SerializedPageMargin { get { return PageMargin.ToString(); } set { PageMargin = new Thickness(value); } }

		/// <summary>
		/// Grid drawn at the top of each page.
		/// </summary>
		public Grid Header { get; set; }

		/// <summary>
		/// Grid drawn at the bottom of each page.
		/// </summary>
		public Grid Footer { get; set; }

		[XmlIgnore]
		public List<IContentObject> Content { get; set; }

		/// <summary>
		/// Content as XML: the serializer cannot write a list of an interface type.
		/// </summary>
		[XmlArray("Content")]
		[XmlArrayItem("Grid", typeof(Grid))]
		[XmlArrayItem("Repeater", typeof(Repeater))]
		public object[] SerializedContent
		{
			get { return Content == null ? null : Content.Cast<object>().ToArray(); }
			set { Content = value == null ? null : value.Cast<IContentObject>().ToList(); }
		}
	}
}
