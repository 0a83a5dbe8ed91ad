/*
 * Adapts the shared numeric spin control to IDetailItemNumeric. The constructor sets defaults of 2
 * decimal places, a range of 0 to 1,000,000,000, no spin buttons and empty null text. Interface
 * members bridge decimal and double, and changes to the display format or decimal places refresh
 * the spin control's text.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

using Renvaren.Controls;

namespace Renvaren.UI.WindowsRT
{
	using Renvaren;

	class DetailItemNumeric : Renvaren.Controls.DetailItemNumeric, IDetailItemNumeric, IFocusableItem
	{
		public DetailItemNumeric()
		{
			DecimalPlaces = 2;
			UpDownAlign = PhoneSpinControlUpDownAlign.None;
			Minimum = 0;
			Maximum = 1000000000;
			NullText = string.Empty;
		}

		protected override void OnConstructed()
		{
			base.OnConstructed();

			// Wires text box handling once the base has built m_editor, then applies the current
			// enabled state.
			DetailItem.HandleTextBox(m_editor, this);
			UpdateEnabled();
		}

		protected override void OverrideSetIsEnabled(bool value)
		{
			if (m_editor != null)
				DetailItem.EnabledTextBox(m_editor, value);
		}

		public bool UpDownVisible
		{
			get { return UpDownAlign != PhoneSpinControlUpDownAlign.None; }
			// Setting true always puts the buttons on the right; any alignment other than None
			// reads back as visible.
			set { UpDownAlign = value ? PhoneSpinControlUpDownAlign.Right : PhoneSpinControlUpDownAlign.None; }
		}
		
		decimal IDetailItemNumeric.Minimum
		{
			get { return Minimum; }
			set { Minimum = value; }
		}

		decimal IDetailItemNumeric.Maximum
		{
			get { return Maximum; }
			set { Maximum = value; }
		}

		decimal IDetailItemNumeric.Increment
		{ 
			get { return (decimal)Increment; }
			// Stored as double, so decimal values lose precision beyond what double holds.
			set { Increment = (double)value; }
		}
		
		public string DisplayFormat
		{
			get { return FormatString; }
			set
			{
				FormatString = value;
				UpdateText();
			}
		}

		public override int DecimalPlaces
		{
			get { return base.DecimalPlaces; }
			set
			{
				// Refreshes only on an actual change; UpdateText does nothing until m_editor
				// exists, as during the constructor.
				if (base.DecimalPlaces != value)
				{
					base.DecimalPlaces = value;
					UpdateText();
				}
			}
		}

		private void UpdateText()
		{
			if (m_editor != null)
			{
				PhoneSpinControl editControl = (PhoneSpinControl)GetEditControl(typeof(PhoneSpinControl));
				if (editControl != null)
					editControl.UpdateText();
			}
		}
	}
}
