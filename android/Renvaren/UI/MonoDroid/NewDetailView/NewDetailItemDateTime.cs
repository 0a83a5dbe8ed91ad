/*
 * Shows a nullable DateTime as formatted text, and edits it with a DateTimePicker that the base
 * picker item creates and destroys. Parts selects both the display format and which fields the
 * picker shows. Minimum and Maximum bound the picker. StartEdit opens and focuses the picker. The
 * picker's edits are stored only in FinishEdit, and only when the picker reports ValueIsDirty.
 * FinishEdit is reached when the picker loses focus, when Done is pressed, or when the detail view
 * finishes editing. Voice input is parsed into a day and hour and applied through SetValue.
 */
using System;
using System.Globalization;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Views.Accessibility;
using Android.Views.InputMethods;
using Android.Widget;

namespace Renvaren.UI.MonoDroid.NewDetailView
{
	public class NewDetailItemDateTime : NewDetailItemPicker, IDetailItemDateTime
	{
		ItemDateTimeParts _parts;
		public int TimePickerMinuteInterval { get; set; } = 5;

		/// <summary>
		/// The full DateTime range is the default, so the picker is unbounded unless a caller
		/// narrows it.
		/// </summary>
		public NewDetailItemDateTime(Context context) : base(context)
		{
			Minimum = DateTime.MinValue;
			Maximum = DateTime.MaxValue;
		}

		protected NewDetailItemDateTime(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
		{
		}

		#region IDetailItemDateTime Members

		public DateTime Minimum { get; set; }
		public DateTime Maximum { get; set; }
		/// <summary>
		/// A new Parts value reformats the visible label right away.
		/// </summary>
		public ItemDateTimeParts Parts
		{
			get {return _parts;}
			set
			{
				if(_parts != value)
				{
					_parts = value;
					UpdateValueView();
				}
			}
		}
		#endregion

		protected override View CreateValueView()
		{
			var label = new TextView(Context);
			var text = GetDisplayTextFromValue(Value);
			label.Text = !string.IsNullOrEmpty(text) ? text : NoneText;
			return label;
		}

		/// <summary>
		/// The picker starts from the current value, or null when it is unset. It allows "none"
		/// only for nullable items and takes its minute step from the item style.
		/// </summary>
		protected override View CreatePicker(bool inline)
		{
			var picker = new DateTimePicker(Context) {
				Parts = Parts,
				TimeIncrement = DetailViewItemStyle.GetMinuteIncrement(ItemStyle),
				Minimum = Minimum,
				Maximum = Maximum,
				Focusable = true,
				FocusableInTouchMode = true,
				AllowNone = IsNullable,
				NoneButtonImage = NoneButtonImage,
				TodayButtonImage = TodayButtonImage
			};
			var s = ItemStyle;
			if (s != null)
			{
				picker.SetBackgroundColor(new Color(s.BackgroundColor));
				picker.SetForegroundColor(s.EditorForegroundColor);
				picker.SetSelectorColor(s.LinkColor);
				picker.SetFont(s.EditorFontName, Platform.Scale(NewDetailView.DefaultFontHeight + Platform.Scale(s.RelativeTextFontSize)));
			}
			picker.FocusChange += OnPickerFocusChange;
			picker.Done += OnPickerDone;
			picker.Date = (DateTime?)Value;
			return picker;
		}

		/// <summary>
		/// Unhooks the handlers before the base disposes the picker, so that a late focus change
		/// cannot call FinishEdit on a removed picker.
		/// </summary>
		protected override void DestroyPicker(bool immediately)
		{
			var picker = Picker as DateTimePicker;
			if (picker != null)
			{
				picker.FocusChange -= OnPickerFocusChange;
				picker.Done -= OnPickerDone;
			}
			base.DestroyPicker(immediately);
		}

		protected override void ApplyStyle()
		{
			base.ApplyStyle();

			var label = ValueView as TextView;
			if(label != null)
				UpdateTextViewStyle(label);
		}

		protected override void UpdateEnabledState()
		{
			base.UpdateEnabledState();

			var label = ValueView as TextView;
			if(label != null)
				UpdateTextViewColor(label);
		}

		/// <summary>
		/// Strings are converted with Convert.ToDateTime using the current culture. If conversion
		/// fails, the string is passed to the base unchanged for it to accept or reject. The label
		/// is refreshed whatever the result.
		/// </summary>
		protected override bool SetValue(object value, SetValueSource valueSource)
		{
			if(value is string)
			{
				try	{value = Convert.ToDateTime(value);}	catch {}
			}

			var validValue = base.SetValue(value, valueSource);
			UpdateValueView();
			return validValue;
		}

		public override void StartEdit()
		{
			// force hiding of SIP - it's shown sometimes by android even when the view has setFocusableInTouchMode(false) set
			var imm = (InputMethodManager)Context.GetSystemService(Android.Content.Context.InputMethodService);
			imm.HideSoftInputFromWindow(WindowToken, HideSoftInputFlags.None);

			base.StartEdit();

			// The label uses the link color while editing; FinishEdit restores the normal color.
			var label = ValueView as TextView;
			if (label != null)
				label.SetTextColor(new Color(ItemStyle.LinkColor));

			// Focusing the picker raises OnPickerFocusChange, which selects this item and scrolls
			// it into view.
			if (Picker != null)
				Picker.RequestFocus();
		}

		public override void FinishEdit()
		{
			var picker = Picker as DateTimePicker;
			if (picker != null && picker.ValueIsDirty)
			{
				// A null date from the picker clears the value.
				var date = picker.Date;
				if (date != null)
					SetValue(date.Value, SetValueSource.InternalEditor);
				else
					SetValue(null, SetValueSource.InternalEditor);
			}

			var label = ValueView as TextView;
			if (label != null)
				UpdateTextViewColor(label);

			base.FinishEdit();
		}

		protected override bool ProcessKeyEvent(Keycode keyCode, int repeatCount, KeyEvent e)
		{
			// Only a confirm key Down without modifiers opens the picker; all other keys go to the
			// base.
			if(e.Action != KeyEventActions.Down || !KeyEventEx.IsConfirmKey(keyCode) || !e.HasNoModifiers)
				return base.ProcessKeyEvent(keyCode, repeatCount, e);
			StartEdit();
			return true;
		}

		protected override string GetValueTextToSpeak()
		{
			var retval = GetDisplayTextFromValue(Value);
			if (string.IsNullOrEmpty(retval))
				retval = NoneText;
			return retval;
		}

		/// <summary>
		/// Tokens are split on spaces and applied left to right. A day word resets dt to the
		/// current date and time. A time word or a number sets the hour on dt's date. For example,
		/// "tomorrow 3 pm" gives tomorrow at 15:00, while "3 pm tomorrow" ends at tomorrow with the
		/// current time of day. Returns SetValue's result if any token matched; otherwise it
		/// returns false.
		/// </summary>
		protected override bool SetValueByVoice(string value)
		{
			var retval = false;
			if (!string.IsNullOrEmpty(value))
			{
				var dt = DateTime.Now;
				var parts = value.Split(' ');
				if (parts != null)
				{
					for (var i = 0; i < parts.Length; i++)
					{
						var currStr = parts[i];
						if (!string.IsNullOrEmpty(currStr))
						{
							if (currStr.Equals("yesterday", StringComparison.OrdinalIgnoreCase))
							{
								dt = DateTime.Now.AddDays(-1);
								retval = true;
							}
							else if (currStr.Equals("today", StringComparison.OrdinalIgnoreCase) ||
							         currStr.Equals("now", StringComparison.OrdinalIgnoreCase))
							{
								dt = DateTime.Now;
								retval = true;
							}
							else if (currStr.Equals("tomorrow", StringComparison.OrdinalIgnoreCase))
							{
								dt = DateTime.Now.AddDays(1);
								retval = true;
							}
							else if (currStr.Equals("midnight", StringComparison.OrdinalIgnoreCase))
							{
								dt = dt.Date;
								retval = true;
							}
							else if (currStr.Equals("morning", StringComparison.OrdinalIgnoreCase))
							{
								dt = dt.Date.AddHours(9);
								retval = true;
							}
							else if (currStr.Equals("noon", StringComparison.OrdinalIgnoreCase))
							{
								dt = dt.Date.AddHours(12);
								retval = true;
							}
							else if (currStr.Equals("afternoon", StringComparison.OrdinalIgnoreCase))
							{
								dt = dt.Date.AddHours(15);
								retval = true;
							}
							else if (currStr.Equals("evening", StringComparison.OrdinalIgnoreCase))
							{
								dt = dt.Date.AddHours(18);
								retval = true;
							}
							else if (currStr.Equals("night", StringComparison.OrdinalIgnoreCase))
							{
								dt = dt.Date.AddHours(21);
								retval = true;
							}
							else
							{
								int hour;
								if (int.TryParse(currStr, out hour))
								{
									if (hour >= 0 && hour <= 24)
									{
										// A following "am", "a.m.", "o'clock", "pm" or "p.m." is
										// consumed with i++. Any other next token is left to be
										// parsed in turn. So "12 am" and "24" become 0, "12
										// o'clock" stays 12, and "3 pm" becomes 15.
										if (i < parts.Length - 1)
											currStr = parts[i + 1];

										if (currStr.Equals("am", StringComparison.OrdinalIgnoreCase) ||
										    (currStr.Equals("a.m.", StringComparison.OrdinalIgnoreCase)) ||
										    (currStr.Equals("o'clock", StringComparison.OrdinalIgnoreCase)))
										{
											i++;
											// 12 am is midnight.
											if (hour == 12 && !currStr.Equals("o'clock", StringComparison.OrdinalIgnoreCase))
												hour = 0;
										}
										else if (currStr.Equals("pm", StringComparison.OrdinalIgnoreCase) ||
										         currStr.Equals("p.m.", StringComparison.OrdinalIgnoreCase))
										{
											i++;
											if (hour < 12)
												hour += 12;
										}
										if (hour == 24)
											hour = 0;

										dt = dt.Date.AddHours(hour);
										retval = true;
									}
								}
							}
						}
					}
				}

				if (retval)
				{
					return SetValue(dt, SetValueSource.ExternalEditor);
				}
			}
			return retval;
		}

		/// <summary>
		/// Gaining focus selects this item and scrolls it into view; losing focus stores the edit.
		/// </summary>
		void OnPickerFocusChange(object sender, View.FocusChangeEventArgs e)
		{
			if (e.HasFocus)
			{
				if (DetailView != null)
					DetailView.SetSelectedItem(this);
				PostEnsureVisible();
			}
			else
			{
				FinishEdit();
			}
		}

		/// <summary>
		/// With accessibility enabled, the edit is stored and accessibility focus returns to the
		/// item. In touch mode it is stored directly. Otherwise focus moves back to the item, and
		/// OnPickerFocusChange stores the edit when the picker loses focus.
		/// </summary>
		void OnPickerDone(object sender, EventArgs e)
		{
			if (this.IsAccessibilityEnabled())
			{
				FinishEdit();
				PerformAccessibilityAction(Android.Views.Accessibility.Action.AccessibilityFocus, null);
			}
			else if (IsInTouchMode)
				FinishEdit();
			else
				RequestFocus();
		}

		void UpdateValueView()
		{
			if(ValueView != null)
			{
				var text = GetDisplayTextFromValue(Value);
				((TextView)ValueView).Text = !string.IsNullOrEmpty(text) ? text : NoneText;
			}
		}

		/// <summary>
		/// Formats with the current culture. Date uses the short date pattern and Time the short
		/// time pattern; any other Parts value uses both, joined by a space. Null gives null, which
		/// callers show as NoneText.
		/// </summary>
		string GetDisplayTextFromValue(object value)
		{
			string result = null;
			if(value != null)
			{
				result = ((DateTime)value).ToString(GetFormat(), System.Globalization.DateTimeFormatInfo.CurrentInfo);
			}
			return result;
		}

		string GetFormat()
		{
			switch(Parts)
			{
				case ItemDateTimeParts.Date: return System.Globalization.DateTimeFormatInfo.CurrentInfo.ShortDatePattern;
				case ItemDateTimeParts.Time: return System.Globalization.DateTimeFormatInfo.CurrentInfo.ShortTimePattern;
				default: return System.Globalization.DateTimeFormatInfo.CurrentInfo.ShortDatePattern + " " + System.Globalization.DateTimeFormatInfo.CurrentInfo.ShortTimePattern;
			}
		}

		/// <summary>
		/// Reports the item as clickable when enabled, since activating it opens the picker.
		/// </summary>
		public override void OnInitializeAccessibilityNodeInfo(AccessibilityNodeInfo info)
		{
			base.OnInitializeAccessibilityNodeInfo(info);
			if (IsItemAndParentEnabled)
				info.Clickable = true;
		}
	}
}
