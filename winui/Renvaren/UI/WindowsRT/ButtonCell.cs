using System.Globalization;
using System.Text;

namespace Renvaren.UI.WindowsRT
{
	/// <summary>A button cell; a tap on it reaches the list as a click of this cell (by its Tag).</summary>
	public class ButtonCell : Cell
	{
		public override void ToXaml(StringBuilder builder, int index)
		{
			builder.Append("<Button");
			AppendFrame(builder, index);
			builder.AppendFormat(CultureInfo.InvariantCulture, " Content=\"{0}\" FontSize='{1}' Padding='4'", CellSource.ToXamlValue(), FontSize);
			if (Foreground != 0)
				builder.AppendFormat(" Foreground='{0}'", Color(Foreground));
			if (Background != 0)
				builder.AppendFormat(" Background='{0}'", Color(Background));
			builder.Append("/>");
		}
	}
}
