using System.Security;

namespace Renvaren.UI.WindowsRT
{
	/// <summary>
	/// Where a list cell's value comes from: a constant, or a binding path into the row's item
	/// (a property name or an indexer such as "[3]"). SafeBindingData is an alternative path the
	/// item serves for the same value when the plain one may fail.
	/// </summary>
	public class ListCellSource
	{
		public bool IsConstant { get; set; }
		public object Data { get; set; }
		public string SafeBindingData { get; set; }

		public ListCellSource Clone() => (ListCellSource)MemberwiseClone();

		/// <summary>The XAML attribute value for the cell's content: the escaped constant or a binding.</summary>
		public string ToXamlValue()
		{
			if (IsConstant)
				return SecurityElement.Escape(Data?.ToString() ?? string.Empty).Replace("{", "{}{");
			string path = SafeBindingData ?? Data as string;
			return string.IsNullOrEmpty(path) ? "{Binding}" : "{Binding Path=" + path + "}";
		}
	}
}
