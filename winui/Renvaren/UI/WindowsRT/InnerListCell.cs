using System.Text;

namespace Renvaren.UI.WindowsRT
{
	/// <summary>
	/// A cell holding a nested list: the row item's ItemSource collection, each entry shown with
	/// its text, on the inner background.
	/// </summary>
	public class InnerListCell : Cell
	{
		/// <summary>Index of the row template meant for the inner rows.</summary>
		public int TemplateIndex { get; set; }

		/// <summary>Binding path of the inner collection in the row item.</summary>
		public object ItemSource { get; set; }

		public override void ToXaml(StringBuilder builder, int index)
		{
			builder.Append("<ItemsControl");
			AppendFrame(builder, index);
			if (Background != 0)
				builder.AppendFormat(" Background='{0}'", Color(Background));
			string path = ItemSource as string;
			builder.AppendFormat(" ItemsSource=\"{0}\"/>", string.IsNullOrEmpty(path) ? "{Binding}" : "{Binding Path=" + path + "}");
		}
	}
}
