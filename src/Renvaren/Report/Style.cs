using System;
using System.Globalization;
using System.Xml.Serialization;

namespace Renvaren.Report
{
	/// <summary>
	/// Named visual style of report objects. Colors are ARGB integers; an alpha of 0 is not drawn.
	/// </summary>
	public class Style
	{
		[XmlAttribute]
		public string Name { get; set; }

		/// <summary>
		/// Output-specific index, set by the generator (e.g. the Excel cell format).
		/// </summary>
		[XmlIgnore]
		public int Id { get; set; }

		[XmlAttribute]
		public string FontName { get; set; }

		[XmlAttribute]
		public double FontSize { get; set; }

		[XmlAttribute]
		public FontWeight FontWeight { get; set; }

		[XmlAttribute]
		public Alignment HorizontalAlignment { get; set; }

		[XmlAttribute]
		public Alignment VerticalAlignment { get; set; }

		[XmlIgnore]
		public int Foreground { get; set; }

		[XmlIgnore]
		public int Background { get; set; }

		[XmlIgnore]
		public int BorderColor { get; set; }

		[XmlIgnore]
		public Thickness BorderThickness;

		[XmlIgnore]
		public Thickness Padding;

		[XmlIgnore]
		public Thickness Margin;

		[XmlAttribute("Foreground")]
		public string SerializedForeground { get { return ColorToString(Foreground); } set { Foreground = ParseColor(value); } }

		[XmlAttribute("Background")]
		public string SerializedBackground { get { return ColorToString(Background); } set { Background = ParseColor(value); } }

		[XmlAttribute("BorderColor")]
		public string SerializedBorderColor { get { return ColorToString(BorderColor); } set { BorderColor = ParseColor(value); } }

		[XmlAttribute("BorderThickness")]
		public string SerializedBorderThickness { get { return BorderThickness.ToString(); } set { BorderThickness = new Thickness(value); } }

		[XmlAttribute("Padding")]
		public string SerializedPadding { get { return Padding.ToString(); } set { Padding = new Thickness(value); } }

		[XmlAttribute("Margin")]
		public string SerializedMargin { get { return Margin.ToString(); } set { Margin = new Thickness(value); } }

		/// <summary>
		/// Parses "#AARRGGBB" or "#RRGGBB" (opaque); empty gives 0 (transparent).
		/// </summary>
		public static int ParseColor(string text)
		{
			if (string.IsNullOrEmpty(text))
				return 0;
			text = text.TrimStart('#');
			uint v = uint.Parse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
			if (text.Length <= 6)
				v |= 0xFF000000;
			return unchecked((int)v);
		}

		public static string ColorToString(int color)
		{
			return "#" + color.ToString("X8");
		}

		/// <summary>
		/// "RRGGBB" without the alpha byte, as Office documents write colors.
		/// </summary>
		public static string ColorToStringNoAlpha(int color)
		{
			return (color & 0xFFFFFF).ToString("X6");
		}
	}
}
