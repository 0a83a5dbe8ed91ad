using System.ComponentModel;
namespace Renvaren.UIElements.Controls
{
	/// <summary>
	/// UIRollerPickerControl control with rich capabilities of the UIElements such as text formatting, scrolling and idle event handling.
	/// </summary>
	public class UIRollerPickerControl : UIBaseComboBoxControl
	{
		/// <summary>
		/// Provides a new instance of UIRollerPickerControl.
		/// </summary>
		public UIRollerPickerControl()
			: base(new UIRollerPicker())
		{
		}
		#region Properties
		/// <summary>
		/// Gets drop-down list view control.
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public UIRoller DropDownElement
		{
			// m_comboBox is cast through UIRollerPicker to UIComboBox, so the drop-down part must
			// be a UIRoller; the getter throws if it is another type.
			get { return ((UIComboBox)((UIRollerPicker)m_comboBox)).ListView; }
		}

		/// <summary>
		/// Gets or sets the list of items as a string list.
		/// </summary>
		[Category("Data")]
		public string[] StringData
		{
			// Reads and writes straight through the combo box, so the items array is whatever the
			// combo box stores.
			get { return ((UIComboBox)m_comboBox).StringData; }
			set { ((UIComboBox)m_comboBox).StringData = value; }
		}
		#endregion
	}
}
