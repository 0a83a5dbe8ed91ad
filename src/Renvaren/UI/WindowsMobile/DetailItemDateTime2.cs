/*
 * Shows a nullable date, time, or date-and-time value as a detail view text item that the user
 * changes by typing or through popup day and time pickers. The DateTime lives in m_value while the
 * base text value holds its formatted string. UpdateText writes the string from the value, and
 * UpdateDate reads typed text or a picker result back, parses it with the current culture's short
 * patterns and trims it to the chosen Parts. Drawing and clicking both use CalculateDateRect to
 * split the area into date and time segments, and IsTimeFocused records which segment has keyboard
 * focus.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renvaren.Controls.DetailView;
using System.Windows.Forms;
using System.Drawing;
using System.Globalization;
using Renvaren.Controls;

namespace Renvaren.UI.WindowsMobile
{
	class DetailItemDateTime2 : Renvaren.Controls.DetailView.ItemTextBox, IDetailItemDateTime, IDetailItem, INavigableItem
	{
		/// <summary>
		/// Null means no value, shown as NoneText.
		/// </summary>
		DateTime? m_value;
		ItemDateTimeParts m_parts;
		public bool IsTimeFocused;
		private bool m_isEnabled = true;
		/// <summary>
		/// 0 for an ordinary tap, 1 while Enter, space or Escape reselects the item during editing,
		/// 2 while a typed digit reselects it; HandleChar sets it and resets it to 0, Click reads
		/// it.
		/// </summary>
		private int m_specialClick = 0;
		private DetailViewItemStyle<Color> m_style;

		string m_nullText = Platform.GetLocalizedString("Cmd.None");

		public DetailItemDateTime2()
		{
			m_value = new DateTime?();
		}

		#region IDetailItem Members

		string IDetailItem.Label
		{
			get { return base.Label; }
			set 
			{ 
				base.Label = value;
				DetailItemExt.Layout(this);
			}
		}

		public bool IsVisible
		{
			get
			{
				return base.Visible;
			}
			set
			{
				DetailItemExt.SetVisible(this, value);
			}
		}

		public bool Validate
		{
			get { return DetailItemExt.GetValidate(this); }
			set { DetailItemExt.SetValidate(this, value); }
		}

		public bool IsEnabled
		{
			get
			{
				return m_isEnabled;
			}
			set
			{
				m_isEnabled = value;
				DetailItemExt.UpdateEnabled(this);
			}
		}

		public bool IsNullable { get; set; }

		#endregion

		public override object Value
		{
			get
			{
				return m_value;
			}
			set
			{
				// Anything that is not a DateTime, a string included, becomes null; the text is
				// rebuilt only when the value actually changes.
				DateTime? newValue = value as DateTime?;
				if (m_value != newValue)
				{
					m_value = newValue;
					UpdateText();
				}
			}
		}

		public string NoneText
		{
			get
			{
				return m_nullText;
			}
			set
			{
				m_nullText = value;
				UpdateText();
			}
		}

		public DateTime Minimum { get; set; }
		public DateTime Maximum { get; set; }

		void UpdateText()
		{
			// A null NoneText is shown as empty.
			string str = NoneText ?? string.Empty;
			if (m_value.HasValue)
				str = m_value.Value.ToString(TextFormat);
			base.Value = str;
		}

		void UpdateDate(object value)
		{
			DateTime? d = value as DateTime?;
			if (d.HasValue)
				m_value = d;
			else
			{
				// When only a date is typed, the previous time of day is kept; with no previous
				// value that is midnight.
				var prev = m_value ?? DateTime.MinValue;
				DateTime parsed;
				string str = value as string;
				// Empty text clears the value. Text matching neither the full pattern nor the date
				// pattern leaves m_value unchanged, and UpdateText below then replaces the typed
				// text with the old value.
				if (string.IsNullOrEmpty(str))
					m_value = null;
				else if (DateTime.TryParseExact(str, TextFormat, CultureInfo.CurrentCulture, DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite | DateTimeStyles.AllowInnerWhite | DateTimeStyles.AssumeLocal, out parsed))
					m_value = parsed;
				else if (DateTime.TryParseExact(str, DateFormat, CultureInfo.CurrentCulture, DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite | DateTimeStyles.AllowInnerWhite | DateTimeStyles.AssumeLocal, out parsed))
					m_value = new DateTime(parsed.Year, parsed.Month, parsed.Day, prev.Hour, prev.Minute, prev.Second, DateTimeKind.Local);
			}

			// convert date based on parts
			if (m_value != null)
			{
				DateTime v = m_value.Value;
				if (Parts == ItemDateTimeParts.Date)
					m_value = v.Date;
				else
					m_value = new DateTime(v.Year, v.Month, v.Day, v.Hour, v.Minute / TimePickerMinuteInterval * TimePickerMinuteInterval, 0, v.Kind);
			}
			UpdateText();
		}

		public override void OnLostFocus(object sender, ItemEventArgs e)
		{
			// Typed text is committed only while the editor control still has focus.
			if (Control != null && Control.Focused)
				UpdateDate(base.Value);
			base.OnLostFocus(sender, e);
		}

		public ItemDateTimeParts Parts
		{
			get
			{
				return m_parts;
			}
			set
			{
				if (m_parts != value)
				{
					m_parts = value;
					UpdateText();
				}
			}
		}

		string TextFormat
		{
			get
			{
				switch (m_parts)
				{
					case ItemDateTimeParts.Date:
						return DateFormat;
					case ItemDateTimeParts.Time:
						return TimeFormat;
					default:
						// Both parts: date pattern, one space, time pattern; UpdateDate parses
						// typed text against this same combined pattern.
						return DateFormat + " " + TimeFormat;
				}
			}
		}

		int TimePickerMinuteInterval
		{
			get
			{
				return DetailViewItemStyle.GetMinuteIncrement(ItemStyle);
			}
		}

		string DateFormat { get { return DateTimeFormatInfo.CurrentInfo.ShortDatePattern; } }
		string TimeFormat { get { return DateTimeFormatInfo.CurrentInfo.ShortTimePattern; } }

		Rectangle CalculateDateRect(Graphics g, Rectangle activeBounds)
		{
			DateTime dt = m_value.GetValueOrDefault();
			// Measures the time text of the current value, or of DateTime's default when there is
			// none.
			SizeF dim = g.MeasureString(dt.ToString(TimeFormat, DateTimeFormatInfo.CurrentInfo), TextFont);
			int timeWidth = (int)Math.Ceiling(dim.Width);

			// calculate date bounds in active text bounds
			Rectangle dateBounds = new Rectangle(activeBounds.X, activeBounds.Y, activeBounds.Width - timeWidth, activeBounds.Height);
			// The date segment gets what the time text leaves, but when the area is under twice
			// the time width it gets exactly half; e.g. width 200 with time 60 gives 140, width
			// 100 with time 60 gives 50.
			if (activeBounds.Width < 2 * timeWidth)
				dateBounds.Width = activeBounds.Width / 2;
			return dateBounds;
		}

		protected void DrawItemText(Graphics gr, Rectangle textBounds)
		{
			if (m_value == null)
			{
				DrawAlignmentString(gr, NoneText, TextFont, GetTextForeBrush(), textBounds, TextAlign, LineAlign, false);
				ItemSegmentButton.DrawFocusRectangle(this, gr, ref textBounds);
				return;
			}

			DateTime dt = m_value.Value;
			Rectangle timeBounds = textBounds;
			Rectangle dateBounds = textBounds;
			string text;

			bool drawDate = true;
			bool drawTime = true;
			switch (m_parts)
			{
				case ItemDateTimeParts.Date:
					drawTime = false;
					break;
				case ItemDateTimeParts.Time:
					drawDate = false;
					break;
				default:
					{
						// calculate date and time bounds
						// calculate string dimensions using higher precision			
						dateBounds = CalculateDateRect(gr, dateBounds);
						timeBounds.X += dateBounds.Width;
						timeBounds.Width -= dateBounds.Width;
						break;
					}
			}

			if (drawDate)
			{
				text = dt.ToString(DateFormat, DateTimeFormatInfo.CurrentInfo);
				DrawAlignmentString(gr, text, TextFont, GetTextForeBrush(), dateBounds, TextAlign, LineAlign, false);
			}
			if (drawTime)
			{
				text = dt.ToString(TimeFormat, DateTimeFormatInfo.CurrentInfo);
				DrawAlignmentString(gr, text, TextFont, GetTextForeBrush(), timeBounds, TextAlign, LineAlign, false);
			}
			// The focus rectangle marks whichever segment keyboard navigation is on.
			Rectangle focusBounds = IsTimeFocused ? timeBounds : dateBounds;
			ItemSegmentButton.DrawFocusRectangle(this, gr, ref focusBounds);
		}

		protected override void DrawItemTextArea(Graphics gr, ref Rectangle textBounds)
		{
			Rectangle activeBounds = textBounds;
			bool enabled = DetailItemExt.IsItemAndParentEnabled(this);
			// Scaled width reserved on the right for the drop-down indicator, only when enabled;
			// Click subtracts the same width before splitting segments.
			int buttonAreaWidth = BaseForm.ScaleCoord(32);
			if (enabled)
			{
				// reserve some space for button
				activeBounds.Width -= buttonAreaWidth;
			}

			try
			{
				DrawItemText(gr, activeBounds);
			}
			catch (Exception)
			{
				// throws exception if there's unsupported character in DB
			}
			// draw drop down indicator
			if (enabled)
			{
				activeBounds.X += activeBounds.Width;
				activeBounds.Width = buttonAreaWidth;
				DetailViewItemStyle<Color> s = (DetailViewItemStyle<Color>)ItemStyle;
				ItemHyperlink.DrawDropDownIndicator(gr, activeBounds, s.EditorForegroundColor);
			}
		}

		protected override void DrawItemLabelArea(Graphics gr, Rectangle labelBounds)
		{
			DetailItemExt.DrawAsteriskLabel(this, gr, ref labelBounds);
			base.DrawItemLabelArea(gr, labelBounds);
		}

		public bool HandleKeyNavigation(bool next)
		{
			DateTime? value = m_value;
			// Date-only fields and empty or MinValue values have one segment, so navigation
			// returns false and moves on from the item.
			if ((Parts == ItemDateTimeParts.Date) || (value == null) || (value == DateTime.MinValue))
				return false;

			// next true moves focus to the time segment, false to the date; clearing and
			// reassigning SelectedItem selects this item again with the new segment.
			if (IsTimeFocused != next)
			{
				IsTimeFocused = next;
				DetailView view = Parent;
				view.SelectedItem = null;
				view.SelectedItem = this;
				return true;
			}
			return false;
		}

		protected override void MouseDown(int yOffset, int parentWidth, MouseEventArgs e)
		{
			// A tap clears the time focus; Click then picks the segment from the tap position.
			IsTimeFocused = false;
			base.MouseDown(yOffset, parentWidth, e);
		}
		public bool HandleChar(char key)
		{
			if (!DetailItemExt.IsItemAndParentEnabled(this))
				return false;
			bool focused = Control != null && Control.Focused;
			switch (key)
			{
				case '\r':
				case ' ':
				case (char)27: // Escape
					{
						// resolve character map keys, disable editing mode for escape
						if (key == (char)27)
						{
							// Escape outside editing is left unhandled; during editing
							// UpdateDate(m_value) rewrites the text from the stored value,
							// dropping typed changes.
							if (!focused)
								return false;
							UpdateDate(m_value);
						}

						m_specialClick = focused ? 1 : 0;
						try
						{
							Parent.SelectedItem = null;
							Parent.SelectedItem = this;
						}
						finally
						{
							m_specialClick = 0;
						}
						return true;
					}
			}

			// numeric values
			if (!focused && key >= '0' && key <= '9')
			{
				m_specialClick = 2;
				try
				{
					Parent.SelectedItem = null;
					base.Value = key.ToString();
					Parent.SelectedItem = this;
				}
				finally
				{
					m_specialClick = 0;
				}
				return true;
			}
			return false;
		}

		protected override void Click(int yOffset, int parentWidth)
		{
			if (!DetailItemExt.IsItemAndParentEnabled(this) || m_specialClick == 1) // enter/space down in keyboard navigation
				return;

			if (m_specialClick == 2)  // numeric or other typing in keyboard navigation
			{
				base.Click(yOffset, parentWidth);
				return;
			}

			Parent.Invalidate();
			Point p = Parent.PointToClient(Cursor.Position);
			Rectangle activeBounds = this.GetActivePartBounds(yOffset);
			int buttonAreaWidth = BaseForm.ScaleCoord(32);
			activeBounds.Width -= buttonAreaWidth;

			// calculate date and time rectangle
			Rectangle dateBounds;
			using (Graphics g = Parent.CreateGraphics())
				dateBounds = CalculateDateRect(g, activeBounds);

			Rectangle timeBounds = dateBounds;
			timeBounds.X += timeBounds.Width;
			// Time segment is whatever width the date segment leaves in the active area.
			timeBounds.Width = activeBounds.Width - timeBounds.Width;
			if (Parts == ItemDateTimeParts.Time)
				timeBounds = activeBounds;

			// if parts are forced to date or if clicked on date part, show date picker, otherwise time picker
			bool showDatePicker = Parts == ItemDateTimeParts.Date || (Parts != ItemDateTimeParts.Time && !timeBounds.Contains(p.X, p.Y) && !IsTimeFocused);
			var value = m_value;
			// With no value the pickers start at the next whole hour, e.g. 14:20 gives 15:00, and
			// the date picker is used unless the field is time-only.
			if (value == null || value == DateTime.MinValue)
			{
				var now = DateTime.Now;
				value = new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0, 0, DateTimeKind.Local).AddHours(1);
				showDatePicker = Parts != ItemDateTimeParts.Time;
			}
			// Recording which picker opens keeps the drawn focus rectangle on the matching
			// segment.
			IsTimeFocused = !showDatePicker;

			if (showDatePicker)
			{
				DayPicker picker = new DayPicker();
				picker.IsNullable = IsNullable;
				// The picker is added to the top-level control so it can cover the view, and opens
				// over the segment's screen bounds.
				picker.Parent = Parent.TopLevelControl;
				picker.Parent.Controls.Add(picker);
				picker.Date = value.Value;

				Rectangle bounds = Parent.RectangleToScreen(dateBounds);
				picker.Popup(this, bounds);
				// Picker results go through UpdateDate, so they are trimmed to Parts like typed
				// text.
				picker.m_setDate = d => UpdateDate(d);

				picker.KeyDown += (object a, KeyEventArgs b) =>
					{
						// A digit on the day picker switches to typed input: e.g. Keys.D7 becomes
						// "7", which fills the text before base Click runs, matching HandleChar's
						// digit path.
						if (b.KeyCode >= Keys.D0 && b.KeyCode <= Keys.D9)
						{
							SetDValue(((char)('0' + (b.KeyCode - Keys.D0))).ToString());
							SetDClick(yOffset, parentWidth);
						}
					};
			}
			else
			{
				TimePicker picker = new TimePicker(TimePickerMinuteInterval);
				picker.Parent = Parent.TopLevelControl;
				picker.Parent.Controls.Add(picker);
				picker.Date = value.Value;

				Rectangle bounds = Parent.RectangleToScreen(timeBounds);
				picker.Popup(TimePickerClosed, bounds);
			}
		}

		public void TimePickerClosed(DateTime? selection)
		{
			// A null selection leaves the value as it was; the parent is refocused and repainted
			// either way.
			if (selection != null)
				UpdateDate(selection);
			Parent.Focus();
			Parent.Invalidate();
		}

		protected override int GetMinimumHeight()
		{
			return DetailItem.MinHeight;
		}

		public IDetailViewItemStyle ItemStyle
		{
			get
			{
				return this.m_style;
			}
			set
			{
				// The style is converted to the platform style, which DrawItemTextArea later casts
				// back to DetailViewItemStyle<Color>.
				InternalSetStyle(value.ToPlatformStyle());
			}
		}

		void InternalSetStyle(DetailViewItemStyle<Color> style)
		{
			this.m_style = style;
			DetailItemExt.ApplyStyle(this, this.m_style);
		}

		string IDetailItem.Name
		{
			get { return base.Name; }
			set { base.Name = value; }
		}

		string IDetailItem.DataMember
		{
			get { return base.DataMember; }
			set { base.DataMember = value; }
		}

		string IDetailItem.ErrorMessage
		{
			get { return ErrorMessage; }
			set { ErrorMessage = value; }
		}
		string IDetailItem.SupportingText
		{
			get { return SupportingText; }
			set { SupportingText = value; }
		}
		#region Dynamic helpers
		/// <summary>
		/// These wrappers let the picker's key handler set the base Value and run base Click;
		/// DebuggerHidden keeps the debugger from stepping into them.
		/// </summary>
		[System.Diagnostics.DebuggerHidden()]
		void SetDValue(object value)
		{
			base.Value = value;
		}
		[System.Diagnostics.DebuggerHidden()]
		void SetDClick(int yOffset, int parentWidth)
		{
			base.Click(yOffset, parentWidth);
		}
		#endregion
	}
}
