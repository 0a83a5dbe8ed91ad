using System.Globalization;
using System.Text;

namespace Renvaren.UI.WindowsRT
{
	/// <summary>A text cell: the value (formatted with FormatString) in a text block.</summary>
	public class TextCell : Cell
	{
		/// <summary>Whether the list highlights the filter text (SelectedText) in this cell.</summary>
		public bool IsHighlighting { get; set; }

		/// <summary>Whether text too long for the cell ends with an ellipsis.</summary>
		public bool TextTrimming { get; set; } = true;

		/// <summary>Whether the text wraps onto more lines (always so for auto-height cells).</summary>
		public bool TextWrapping { get; set; }

		public FontWeight FontWeight
		{
			get { return UIFontWeight.Weight >= 600 ? FontWeight.Bold : FontWeight.Normal; }
			set { UIFontWeight = (value & FontWeight.Bold) != 0 ? Microsoft.UI.Text.FontWeights.Bold : Microsoft.UI.Text.FontWeights.Normal; }
		}

		public override void ToXaml(StringBuilder builder, int index)
		{
			builder.Append("<Border");
			AppendFrame(builder, index);
			if (Background != 0)
				builder.AppendFormat(" Background='{0}'", Color(Background));
			if (CornerRadius > 0)
				builder.AppendFormat(CultureInfo.InvariantCulture, " CornerRadius='{0}'", CornerRadius);
			builder.Append("><TextBlock");
			string value = CellSource.ToXamlValue();
			if (!CellSource.IsConstant && !string.IsNullOrEmpty(FormatString))
				value = value.TrimEnd('}') + ", Converter={StaticResource CellFormatter}, ConverterParameter='" + FormatString.Replace("'", "&apos;").Replace("{", "\\{").Replace("}", "\\}") + "'}";
			builder.AppendFormat(CultureInfo.InvariantCulture, " Text=\"{0}\" FontSize='{1}' FontWeight='{2}'", value, FontSize, UIFontWeight.Weight);
			if (!string.IsNullOrEmpty(FontName))
				builder.AppendFormat(" FontFamily='{0}'", System.Security.SecurityElement.Escape(FontName));
			if (Foreground != 0)
				builder.AppendFormat(" Foreground='{0}'", Color(Foreground));
			builder.AppendFormat(" TextAlignment='{0}' VerticalAlignment='{1}' TextWrapping='{2}' TextTrimming='{3}'/></Border>",
				Horizontal(HorizontalAlignment), Vertical(VerticalAlignment), AutoHeight || TextWrapping ? "Wrap" : "NoWrap", TextTrimming ? "CharacterEllipsis" : "None");
		}
	}
}
