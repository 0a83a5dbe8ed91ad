namespace Renvaren.UI.WindowsRT
{
	/// <summary>
	/// Row template of a dropdown list (combo box or link picker): image placement, tick mark size
	/// and whether several entries can be picked.
	/// </summary>
	public class RowTemplateDropdown : RowTemplate
	{
		public RowTemplateDropdown(string name) : base(name)
		{
		}

		public string ImageBasePath { get; set; }
		public ComboBoxImageAlignment ImageAlignment { get; set; }
		public double TickMarkSize { get; set; }
		public bool isMultiselect;
		public bool isComboBox;
	}
}
