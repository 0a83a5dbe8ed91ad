using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace Renvaren.Report
{
	/// <summary>
	/// Table of cells laid out in columns and rows. Column widths and row heights are written as
	/// ";"-separated grid lengths, e.g. "100;*;2*".
	/// </summary>
	public class Grid : IContentObject
	{
		public Grid()
		{
			Columns = new List<GridLength>();
			Rows = new List<GridLength>();
			Cells = new List<ObjectBlock>();
		}

		[XmlAttribute("Style")]
		public string StyleName { get; set; }

		/// <summary>
		/// Style of the grid box itself (background, border, padding, margin).
		/// </summary>
		[XmlAttribute("GridStyle")]
		public string GridStyleName { get; set; }

		[XmlAttribute("Visible")]
		public string VisibleFunction { get; set; }

		[XmlAttribute]
		public bool PageBreak { get; set; }

		[XmlIgnore]
		public List<GridLength> Columns { get; set; }

		[XmlIgnore]
		public List<GridLength> Rows { get; set; }

		[XmlAttribute("Columns")]
		public string SerializedColumns { get { return Join(Columns); } set { Columns = Split(value); } }

		[XmlAttribute("Rows")]
		public string SerializedRows { get { return Join(Rows); } set { Rows = Split(value); } }

		[XmlElement("TextBlock", typeof(TextBlock))]
		[XmlElement("ImageBlock", typeof(ImageBlock))]
		[XmlElement("SignatureBlock", typeof(SignatureBlock))]
		public List<ObjectBlock> Cells { get; set; }

		static string Join(List<GridLength> list)
		{
			return list == null ? null : string.Join(";", list.Select(l => l.ToString()));
		}

		static List<GridLength> Split(string text)
		{
			if (string.IsNullOrEmpty(text))
				return new List<GridLength>();
			return text.Split(';').Select(s => new GridLength(s.Trim())).ToList();
		}
	}
}
