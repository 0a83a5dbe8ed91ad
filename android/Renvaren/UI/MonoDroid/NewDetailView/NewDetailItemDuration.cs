/*
 * Shows a duration as text and edits it in a DurationPicker that steps by five. Converter
 * translates between the stored value and a TimeSpan: it is called with false to read the value
 * for display or the picker, and with true to turn the picker's result back into a stored value.
 * StartEdit hides the keyboard, tints the text and focuses the picker. FinishEdit is reached
 * directly or when the picker loses focus or reports Done, and it commits only if the picker marks
 * its duration dirty. SetValue then refreshes the displayed text and the content description.
 */
using System;
using Android.Content;
using Android.Util;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using Java.Interop;

namespace Renvaren.UI.MonoDroid.NewDetailView
{
	public class NewDetailItemDuration : NewDetailItemPicker, IDetailItemDuration
	{
		public NewDetailItemDuration(Context context) : base(context)
		{
		}
		protected NewDetailItemDuration(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer)
		{
		}

		/// <summary>
		/// A true first argument converts a picker TimeSpan into the stored value, and false
		/// converts the stored value into something displayable. When Converter is null, the value
		/// is used as it is.
		/// </summary>
		public Func<bool, object, object> Converter { get; set; }

		protected override View CreateValueView()
		{
			TextView textView = new TextView(Context);
			string displayText = GetDisplayTextFromValue(this.Value);
			textView.Text = !string.IsNullOrEmpty(displayText) ? displayText : NoneText;
			textView.ContentDescription = GetAccessibilityTextFromValue(Value);
			return textView;
		}

		protected override View CreatePicker(bool inline)
		{
			var durationPicker = new DurationPicker(this.Context) { TimeIncrement = 5, Focusable = true, FocusableInTouchMode = true, AllowNone = this.IsNullable, NoneButtonImage = this.NoneButtonImage };
			DetailViewItemStyle style = this.ItemStyle;
			if (style != null)
			{
				durationPicker.SetBackgroundColor(new Android.Graphics.Color(style.BackgroundColor));
				durationPicker.SetForegroundColor(style.EditorForegroundColor);
				durationPicker.SetSelectorColor(style.LinkColor);
				durationPicker.SetFont(style.EditorFontName, Platform.Scale(NewDetailView.DefaultFontHeight + Platform.Scale(style.RelativeTextFontSize)));
			}
			durationPicker.FocusChange += OnPickerFocusChange;
			durationPicker.Done += OnPickerDone;

			object localValue = this.Value;
			Func<bool, object, object> converter = this.Converter;
			if (converter != null)
			{
				localValue = converter(false, localValue);
			}
			// A value that does not become a TimeSpan leaves the picker at its own default
			// duration.
			if (localValue is TimeSpan timeSpan)
			{
				durationPicker.Duration = timeSpan;
			}
			return durationPicker;
		}

		protected override void DestroyPicker(bool immediately)
		{
			if (this.Picker is DurationPicker durationPicker)
			{
				durationPicker.FocusChange -= OnPickerFocusChange;
				durationPicker.Done -= OnPickerDone;
			}
			base.DestroyPicker(immediately);
		}

		protected override void ApplyStyle()
		{
			base.ApplyStyle();
			if (this.ValueView is TextView valueView)
			{
				this.UpdateTextViewStyle(valueView);
			}
		}

		protected override void UpdateEnabledState()
		{
			base.UpdateEnabledState();
			if (this.ValueView is TextView valueView)
			{
				this.UpdateTextViewColor(valueView);
			}
		}

		protected override bool SetValue(object value, SetValueSource valueSource)
		{
			bool result = base.SetValue(value, valueSource);
			this.UpdateValueView();
			return result;
		}

		public override void StartEdit()
		{
			InputMethodManager imm = (InputMethodManager)this.Context.GetSystemService(Context.InputMethodService);
			imm.HideSoftInputFromWindow(this.WindowToken, 0);
			base.StartEdit();

			if (this.ValueView is TextView valueView)
			{
				valueView.SetTextColor(new Android.Graphics.Color(this.ItemStyle.LinkColor));
			}
			if (this.Picker != null)
			{
				this.Picker.RequestFocus();
			}
		}

		public override void FinishEdit()
		{
			// Closing the picker without changing it leaves the value untouched.
			if (this.Picker is DurationPicker durationPicker && durationPicker.ValueIsDirty)
			{
				TimeSpan value = durationPicker.Duration;
				Func<bool, object, object> converter = this.Converter;
				if (converter != null)
				{
					this.SetValue(converter(true, value), SetValueSource.InternalEditor);
				}
				else
				{
					this.SetValue(value, SetValueSource.InternalEditor);
				}
			}
			if (this.ValueView is TextView valueView)
			{
				this.UpdateTextViewColor(valueView);
			}
			base.FinishEdit();
		}

		protected override bool ProcessKeyEvent(Keycode keyCode, int repeatCount, KeyEvent e)
		{
			if (e.Action == KeyEventActions.Down && KeyEventEx.IsConfirmKey(keyCode) && e.HasNoModifiers)
			{
				this.StartEdit();
				return true;
			}
			return base.ProcessKeyEvent(keyCode, repeatCount, e);
		}

		protected override string GetValueTextToSpeak()
		{
			string accessibilityTextFromValue = GetAccessibilityTextFromValue(this.Value);
			if (string.IsNullOrEmpty(accessibilityTextFromValue))
			{
				accessibilityTextFromValue = this.NoneText;
			}
			return accessibilityTextFromValue;
		}

		private void OnPickerFocusChange(object sender, View.FocusChangeEventArgs e)
		{
			if (e.HasFocus)
			{
				if (this.DetailView != null)
				{
					this.DetailView.SetSelectedItem(this);
				}
				this.PostEnsureVisible();
			}
			else
			{
				FinishEdit();
			}
		}

		private void OnPickerDone(object sender, EventArgs e)
		{
			// With accessibility on, the value is committed and focus returns to the item. In
			// touch mode the value is just committed. Otherwise focus moves to the item, and the
			// picker's focus loss commits through OnPickerFocusChange.
			if (ViewExtension.IsAccessibilityEnabled(this))
			{
				FinishEdit();
				PerformAccessibilityAction(Android.Views.Accessibility.Action.AccessibilityFocus, null);
			}
			else if (this.IsInTouchMode)
			{
				FinishEdit();
			}
			else
			{
				this.RequestFocus();
			}
		}

		private void UpdateValueView()
		{
			// A null result from GetDisplayTextFromValue, such as for null or a zero duration,
			// shows NoneText.
			if (this.ValueView != null)
			{
				string displayText = GetDisplayTextFromValue(this.Value);
				((TextView)this.ValueView).Text = !string.IsNullOrEmpty(displayText) ? displayText : this.NoneText;
				((TextView)this.ValueView).ContentDescription = GetAccessibilityTextFromValue(this.Value);
			}
		}

		private string GetDisplayTextFromValue(object value)
		{
			string result = null;
			Func<bool, object, object> converter = this.Converter;
			if (converter != null)
			{
				value = converter(false, value);
			}
			if (value is TimeSpan timeSpan)
			{
				// Only positive durations are formatted. 90 minutes gives "01:30", and 1 day 2
				// hours 5 minutes gives "1:02:05". Zero or negative durations return null. Values
				// that are not TimeSpans use ToString.
				if (timeSpan.TotalMinutes > 0)
				{
					result = timeSpan.ToString(timeSpan.Days > 0 ? _defaultLongFormat : _defaultShortFormat, System.Globalization.DateTimeFormatInfo.CurrentInfo);
				}
			}
			else if (value != null)
			{
				result = value.ToString();
			}

			return result;
		}

		private string GetAccessibilityTextFromValue(object value)
		{
			string result = null;
			Func<bool, object, object> converter = this.Converter;
			if (converter != null)
			{
				value = converter(false, value);
			}
			if (value is TimeSpan timeSpan)
			{
				// Days are spoken only when positive, while hours and minutes are always included.
				// For example, 2 hours 5 minutes becomes "2 " + the localized hours word + "5 " +
				// the localized minutes word. A value that is not a TimeSpan yields null.
				result = string.Empty;
				if (timeSpan.Days > 0)
				{
					result += timeSpan.Days.ToString() + " " + Renvaren.UI.Platform.GetLocalizedString("Pickers.Days");
				}
				result += timeSpan.Hours.ToString() + " " + Renvaren.UI.Platform.GetLocalizedString("Pickers.Hours");
				result += timeSpan.Minutes.ToString() + " " + Renvaren.UI.Platform.GetLocalizedString("Pickers.Minutes");
			}

			return result;
		}

		public override void OnInitializeAccessibilityNodeInfo(Android.Views.Accessibility.AccessibilityNodeInfo info)
		{
			base.OnInitializeAccessibilityNodeInfo(info);
			if (this.IsItemAndParentEnabled)
			{
				info.Clickable = true;
			}
		}

		/// <summary>
		/// Colons are escaped because TimeSpan custom format strings treat them as literals only
		/// when escaped.
		/// </summary>
		static string _defaultShortFormat = "hh\\:mm";
		static string _defaultLongFormat = "d\\:hh\\:mm";
	}
}
