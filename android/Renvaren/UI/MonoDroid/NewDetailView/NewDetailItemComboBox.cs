/*
 * Shows a combo-box detail item whose choices come from an IList, either as an inline segmented
 * control or as a text value that opens a separate dropdown picker. The item serves as
 * IPickerDataSource for both views, and it reads each element's display text and stored value by
 * reflection through DisplayMember and ValueMember. ApplyStyle picks the mode. When the list fits
 * within the style's RadioButtonMaxCount, the segmented view is made selectable and CreatePicker
 * returns null. Otherwise the segments act as a read-only display and a Picker is built for
 * editing. Every committed choice goes through SetValue, which resyncs the segmented view's
 * selected index with the new value.
 */
using System;
using System.Collections;
using System.Reflection;
using Android.Content;
using Android.Graphics;
using Android.Views;
using Android.Views.Accessibility;
using Android.Views.InputMethods;
using Java.Interop;

namespace Renvaren.UI.MonoDroid.NewDetailView
{
	public class NewDetailItemComboBox : NewDetailItemPicker, IDetailItemComboBox, IPickerDataSource
	{
		private object _listDataSource = null;
		/// <summary>
		/// Indexed by the integer value of style.EditorHorizontalAlignment in ApplyStyle, so 0 maps
		/// to Left, 1 to Right and 2 to Center.
		/// </summary>
		private static readonly Paint.Align[] EditorAlignment = { Paint.Align.Left, Paint.Align.Right, Paint.Align.Center };

		public NewDetailItemComboBox(Context context) : base(context)
		{
		}
		protected NewDetailItemComboBox(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer)
		{
		}

		public string DisplayMember { get; set; }

		public string ValueMember { get; set; }

		public object ListDataSource
		{
			get
			{
				return this._listDataSource;
			}
			set
			{
				// Reload makes the segmented view query count and text again from this data
				// source. UpdateValueView then reselects the current value's index in the new
				// list, which is -1 if the value is absent.
				this._listDataSource = value;
				if (this.ValueView is SegmentedPicker valueView)
				{
					valueView.Reload();
				}
				this.UpdateValueView();
			}
		}

		#region IPickerDataSource implementation

		/// <summary>
		/// Any data source that is not an IList, including null, reports zero entries.
		/// </summary>
		int IPickerDataSource.GetCount(View picker)
		{
			if (this.ListDataSource is IList list)
			{
				return list.Count;
			}
			return 0;
		}

		/// <summary>
		/// An index outside the list yields null instead of throwing.
		/// </summary>
		string IPickerDataSource.GetText(View picker, int index)
		{
			if ((this.ListDataSource is IList list) && index >= 0 && index < list.Count)
			{
				return GetItemDisplayMember(list[index]);
			}
			return null;
		}

		Bitmap IPickerDataSource.GetImage(View picker, int index, int color)
		{
			Bitmap image = null;
			if (this.BaseForm.ImageProvider is IImageProvider imageProvider && 
				this.ItemStyle is DetailViewItemStyle style && 
				this.ListDataSource is IList list && index >= 0 && index < list.Count)
			{
				// The image name is ImageBasePath + "." + the item's value + ".png". For example,
				// base "Icons.State" and value 2 give "Icons.State.2.png". A null value uses
				// NoneText in its place.
				object description = GetItemProperty(list[index], this.ValueMember);
				string imageName = style.ImageBasePath + "." + (description != null ? description.ToString() : this.NoneText) + ".png";
				image = this.BaseForm.ImageProvider.GetImage(imageName, color);
			}
			return image;
		}

		/// <summary>
		/// Screen readers hear the same text that is displayed, and the labeled flag is not used.
		/// </summary>
		string IPickerDataSource.GetAccessibilityText(View picker, int index, bool labeled)
		{
			return ((IPickerDataSource)this).GetText(picker, index);
		}

		#endregion IPickerDataSource implementation

		protected override View CreateValueView()
		{
			var segmentedPicker = new SegmentedPicker(Context)
			{
				DataSource = this,
				DuplicateParentStateEnabled = true
			};
			segmentedPicker.SelectedIndexChanged += OnSegmentSelectedIndexChanged;
			// Only the Auto setting is changed, so an explicit choice made elsewhere is kept.
			if (segmentedPicker.ImportantForAccessibility == ImportantForAccessibility.Auto)
			{
				segmentedPicker.ImportantForAccessibility = ImportantForAccessibility.Yes;
			}
			return segmentedPicker;
		}

		protected override void DestroyValueView()
		{
			if (this.ValueView is SegmentedPicker segmentedPicker)
			{
				segmentedPicker.SelectedIndexChanged -= OnSegmentSelectedIndexChanged;
			}
			base.DestroyValueView();
		}

		protected override View CreatePicker(bool inline)
		{
			Picker picker = null;
			SegmentedPicker valueView = this.ValueView as SegmentedPicker;
			// A picker is needed only in dropdown mode. When the segments are selectable, null is
			// returned and the segments edit the value directly.
			if (valueView == null || !valueView.Selectable)
			{
				picker = new Picker(this.Context)
				{
					DataSource = this,
					Focusable = true,
					FocusableInTouchMode = true
				};
				DetailViewItemStyle style = this.ItemStyle;
				if (style != null)
				{
					picker.SetBackgroundColor(new Android.Graphics.Color(style.BackgroundColor));
					picker.SetForegroundColor(style.EditorForegroundColor);
					picker.SetSelectorColor(style.LinkColor);
					picker.ImageStyle = style.PickerImageStyle;
					picker.SetFont(style.EditorFontName, Platform.Scale(NewDetailView.DefaultFontHeight + Platform.Scale(style.RelativeTextFontSize)));
					picker.CanHandleKeyboardInput = true;
				}

				// Preselects the row of the current value, or -1 if the value is not in the list.
				picker.SelectedIndex = this.GetIndexFromValue(this.Value);
				picker.FocusChange += OnPickerFocusChange;
				picker.ValueClicked += OnPickerValueClicked;
				picker.SelectedIndexChanged += OnPickerSelectedIndexChanged;
				picker.ConfirmKeyPressed += OnPickerConfirmKeyPressed;
			}
			return picker;
		}

		protected override void DestroyPicker(bool immediately)
		{
			// FocusChange belongs to every View, so it is detached from any picker. The other
			// three handlers exist only on Picker.
			View picker = this.Picker;
			if (picker != null)
			{
				picker.FocusChange -= OnPickerFocusChange;
			}
			if (picker is Picker typePicker)
			{
				typePicker.ValueClicked -= OnPickerValueClicked;
				typePicker.SelectedIndexChanged -= OnPickerSelectedIndexChanged;
				typePicker.ConfirmKeyPressed -= OnPickerConfirmKeyPressed;
			}
			base.DestroyPicker(immediately);
		}

		protected override void ApplyStyle()
		{
			base.ApplyStyle();
			DetailViewItemStyle style = this.ItemStyle;
			if (style != null && this.ValueView is SegmentedPicker segmentedPicker)
			{
				IList list = this.ListDataSource as IList;
				int maxVisibleItems = style.RadioButtonMaxCount;
				// For example, RadioButtonMaxCount 4 with 3 items gives segmented mode. Five
				// items, a maximum of 0, or a non-list source gives dropdown mode.
				bool isSegmentedPicker = maxVisibleItems > 0 && list != null && list.Count <= maxVisibleItems;

				this.UpdateSegmentedPickerColor(segmentedPicker);
				Android.Graphics.Color backgroundColor = new Android.Graphics.Color(style.BackgroundColor);
				if (isSegmentedPicker)
				{
					segmentedPicker.SetBackgroundColor(backgroundColor);
				}
				else
				{
					// In dropdown mode the value area gets a focus highlight, lightened or
					// darkened from the background by ADJUST_COLOR_AMOUNT.
					ViewExtension.SetFocusableBackground(segmentedPicker, backgroundColor, ColorConversion.LightenOrDarken(backgroundColor, ADJUST_COLOR_AMOUNT));
				}
				segmentedPicker.Selectable = isSegmentedPicker;
				segmentedPicker.ImageStyle = style.PickerImageStyle;
				segmentedPicker.SetFont(style.EditorFontName, Platform.Scale(NewDetailView.DefaultFontHeight + Platform.Scale(style.RelativeTextFontSize)));
				segmentedPicker.TextAlignment = EditorAlignment[(int)style.EditorHorizontalAlignment];
				segmentedPicker.RequestLayout();
			}
			// Runs after Selectable has been assigned, because visibility depends on it.
			this.UpdateDropdownVisibility();
		}

		protected override void UpdateEnabledState()
		{
			base.UpdateEnabledState();
			if (this.ValueView is SegmentedPicker segmentedPicker)
			{
				segmentedPicker.Enabled = this.IsItemAndParentEnabled;
				this.UpdateSegmentedPickerColor(segmentedPicker);
				this.UpdateDropdownVisibility();
			}
		}

		protected override bool SetValue(object value, SetValueSource valueSource)
		{
			bool result = base.SetValue(value, valueSource);
			// Keeps the segmented view's selection in step with the value, whichever source set
			// it.
			this.UpdateValueView();
			return result;
		}

		public override void StartEdit()
		{
			// The soft keyboard is hidden so it does not cover the picker.
			InputMethodManager imm = (InputMethodManager)this.Context.GetSystemService(Context.InputMethodService);
			imm.HideSoftInputFromWindow(this.WindowToken, 0);
			base.StartEdit();
			if (this.Picker != null)
			{
				if (this.ValueView is SegmentedPicker valueView)
				{
					// While editing, the segments take the link color. FinishEdit restores the
					// normal or disabled color.
					valueView.SetForegroundColor(this.ItemStyle.LinkColor);
				}
				this.Picker.RequestFocus();
			}
		}

		public override void FinishEdit()
		{
			// _edited is cleared when the picker gains focus and set when its selection moves, so
			// the value is written only if the user actually changed the row. The focus handler is
			// detached first because it also calls FinishEdit on focus loss.
			if (this._edited)
			{
				if (this.Picker is Picker typePicker)
				{
					typePicker.FocusChange -= OnPickerFocusChange;
					if (this.ListDataSource is IList list)
					{
						this.SetValue(GetItemProperty(list[typePicker.SelectedIndex], this.ValueMember), SetValueSource.InternalEditor);
					}
				}
			}
			if (this.ValueView is SegmentedPicker valueView)
			{
				this.UpdateSegmentedPickerColor(valueView);
			}

			base.FinishEdit();
		}

		public override bool DispatchKeyEvent(KeyEvent e)
		{
			bool handled = base.DispatchKeyEvent(e);
			if (!handled)
			{
				// Keys the base did not handle go to the segments only in segmented mode.
				if (this.ValueView is SegmentedPicker valueView && valueView.Selectable)
				{
					handled = valueView.DispatchKeyEvent(e);
				}
			}
			return handled;
		}

		protected override bool ProcessKeyEvent(Keycode keyCode, int repeatCount, KeyEvent e)
		{
			// A confirm key pressed without modifiers opens the editor and consumes the event.
			if (e.Action == KeyEventActions.Down && KeyEventEx.IsConfirmKey(keyCode) && e.HasNoModifiers)
			{
				this.StartEdit();
				return true;
			}
			return base.ProcessKeyEvent(keyCode, repeatCount, e);
		}

		protected override string GetValueTextToSpeak()
		{
			return GetDisplayTextFromValue(Value);
		}

		protected override bool SetValueByVoice(string value)
		{
			// Picks the first item where either the spoken text starts with its display text or
			// the reverse, ignoring case. "High please" and "Hi" both match "High".
			// GetItemDisplayMember never returns null, so an item with empty display text matches
			// any input.
			if (this.ListDataSource is IList list && value != null)
			{
				foreach (object item in list)
				{
					string displayMember = GetItemDisplayMember(item);
					if (displayMember != null && (value.StartsWith(displayMember, StringComparison.OrdinalIgnoreCase) || displayMember.StartsWith(value, StringComparison.OrdinalIgnoreCase)))
					{
						return this.SetValue(GetItemProperty(item, this.ValueMember), SetValueSource.ExternalEditor);
					}
				}
			}
			return false;
		}

		private void OnPickerFocusChange(object sender, View.FocusChangeEventArgs e)
		{
			// On focus gain the item becomes the view's selected item, is scrolled into view, and
			// starts a fresh edit. On focus loss the edit is committed.
			if (e.HasFocus)
			{
				if (this.DetailView != null)
				{
					this.DetailView.SetSelectedItem(this);
				}
				this.PostEnsureVisible();
				this._edited = false;
			}
			else
			{
				this.FinishEdit();
			}
		}

		private void OnPickerValueClicked(object sender, EventArgs e)
		{
			// Commits the choice and returns accessibility focus to this item.
			FinishEdit();
			PerformAccessibilityAction(Android.Views.Accessibility.Action.AccessibilityFocus, null);
		}

		private void OnPickerSelectedIndexChanged(object sender, SelectedIndexChangedEventArgs e)
		{
			this._edited = true;
		}

		private void OnPickerConfirmKeyPressed(object sender, EventArgs e)
		{
			// Moving focus back to the item makes the picker lose focus, and OnPickerFocusChange
			// then commits through FinishEdit.
			this.RequestFocus();
		}

		private void OnSegmentSelectedIndexChanged(object sender, SelectedIndexChangedEventArgs e)
		{
			// A segment tap writes the value at once, without an edit session.
			if (this.ListDataSource is IList list)
			{
				this.SetValue(GetItemProperty(list[e.NewIndex], this.ValueMember), SetValueSource.InternalEditor);
			}
		}

		protected void UpdateSegmentedPickerColor(SegmentedPicker segment)
		{
			if (this.IsItemAndParentEnabled)
			{
				segment.SetForegroundColor(this.ItemStyle.EditorForegroundColor);
			}
			else
			{
				segment.SetForegroundColor(this.ItemStyle.EditorDisabledColor);
			}
		}

		private void UpdateValueView()
		{
			if (this.ValueView is SegmentedPicker segmentedPicker)
			{
				segmentedPicker.SelectedIndex = this.GetIndexFromValue(this.Value);
			}
		}

		private void UpdateDropdownVisibility()
		{
			if (this.DropdownView != null)
			{
				if (this.ValueView is SegmentedPicker segmentedPicker)
				{
					// The dropdown arrow appears only when the item is enabled and in dropdown
					// mode.
					this.DropdownView.Visibility = this.IsItemAndParentEnabled && !segmentedPicker.Selectable ? ViewStates.Visible : ViewStates.Gone;
				}
			}
		}

		/// <summary>
		/// Returns an empty string when the value is not in the list.
		/// </summary>
		private string GetDisplayTextFromValue(object value)
		{
			string result = string.Empty;
			int index = this.GetIndexFromValue(value);
			if (index >= 0)
			{
				result = GetItemDisplayMember(((IList)this.ListDataSource)[index]);
			}
			return result;
		}

		private string GetItemDisplayMember(object item)
		{
			string result = string.Empty;
			object display = GetItemProperty(item, this.DisplayMember);
			if (display != null)
			{
				result = display.ToString();
			}
			return result;
		}

		/// <summary>
		/// Linear search comparing each item's ValueMember with object.Equals, so boxed 3 equals
		/// boxed 3. With duplicate values the first index wins, and -1 means no match.
		/// </summary>
		private int GetIndexFromValue(object value)
		{
			if (this.ListDataSource is IList list)
			{
				for (int i = 0; i < list.Count; ++i)
				{
					if (object.Equals(GetItemProperty(list[i], this.ValueMember), value))
					{
						return i;
					}
				}
			}
			return -1;
		}

		/// <summary>
		/// With no property name, or no public property of that name, the item itself is returned.
		/// This lets a list of plain strings work without DisplayMember or ValueMember.
		/// </summary>
		private static object GetItemProperty(object item, string propertyName)
		{
			object result = item;
			if (!string.IsNullOrEmpty(propertyName))
			{
				PropertyInfo propInfo = item.GetType().GetProperty(propertyName);
				if (propInfo != null)
				{
					result = propInfo.GetValue(item);
				}
			}
			return result;
		}

		public override void OnInitializeAccessibilityNodeInfo(AccessibilityNodeInfo info)
		{
			base.OnInitializeAccessibilityNodeInfo(info);
			if (this.IsItemAndParentEnabled)
			{
				// Marked clickable only in dropdown mode and only while no picker is open, because
				// tapping then opens one.
				if (this.ValueView is SegmentedPicker segmentedPicker && segmentedPicker.Selectable == false && this.Picker == null)
				{
					info.Clickable = true;
				}
			}
		}

		public override void OnInitializeAccessibilityEvent(AccessibilityEvent e)
		{
			base.OnInitializeAccessibilityEvent(e);
			// In segmented mode the event carries the display text of the current selection.
			if (this.ValueView is SegmentedPicker segmentedPicker && segmentedPicker.Selectable)
			{
				e.Text.Add(new Java.Lang.String(GetDisplayTextFromValue(this.Value)));
			}
		}
	}
}
