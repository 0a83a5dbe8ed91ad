/*
 * Shows a single value or a bound list of values as links in a LinkEditor, with an optional picker
 * list below it. The behavior depends on whether PopupOpened has subscribers. Without subscribers,
 * taps, confirm keys and starting an edit on an empty item call Handler.OnClick. With subscribers,
 * the item enters edit mode, reports picker open and close, and forwards typed text through
 * TextChanged so the subscriber can change it. SetValue, UpdateEnabledState, StartEdit and
 * FinishEdit keep editor.Values in step with Value. An empty item uses a single null entry as a
 * placeholder while enabled and unfocused, and an empty array otherwise. CreateValueView wires the
 * editor events and DestroyValueView unwires them.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Collections.Generic;
using System.Drawing;
using System.Text;

using Android.Content;
using Android.Graphics;
using Android.Views;
using Android.Text;
using Android.Runtime;
using Android.Views.InputMethods;
using Android.Views.Accessibility;
using Renvaren.Controls.AdvancedTextBox;
using GALTEREL.Controls;
using Renvaren.Controls.SimpleTextBox;

using Point = System.Drawing.Point;

namespace Renvaren.UI.MonoDroid.NewDetailView
{
	[Android.Runtime.Register("reco.monodroid/ui/NewDetailItemInlineLink")]
	public class NewDetailItemInlineLink : NewDetailItemPicker, IDetailItemInlineLink
	{
		/// <summary>
		/// Upper limit on picker height: four rows of 48 scaled units, so a scale that turns 48
		/// into 96 gives 384.
		/// </summary>
		int _popupHeight;
		IDetailViewItemDelegate _handler;
		NewDetailItem.ButtonAccessibilityDelegate _buttonAccessibilityDelegate;

		public NewDetailItemInlineLink(Android.Content.Context context) : base(context) 
		{
			_popupHeight = 4 * Platform.Scale(48);
		}

		protected NewDetailItemInlineLink(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer)
		{
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (_buttonAccessibilityDelegate != null)
				{
					_buttonAccessibilityDelegate.Dispose();
					_buttonAccessibilityDelegate = null;
				}
			}
			base.Dispose(disposing);
		}

		public IDetailViewItemDelegate Handler
		{
			get
			{
				return _handler;
			}
			set
			{
				// The editor, if it already exists, gets the new handler at once; focusability is
				// updated because ForceFocusable depends on Handler being set.
				_handler = value;
				LinkEditor editor = ValueView as LinkEditor;
				if (editor != null)
				{
					editor.Delegate = _handler;
				}
				UpdateFocusable();
			}
		}


		public bool IsMultiline { get; set; }



		public event EventHandler<LinkItemPopupArgs> PopupOpened;
		public event EventHandler<LinkItemTextChangedArgs> TextChanged;


		public void ClosePopup()
		{
			// Acts only while a picker is showing: it ends editing and then hides the soft
			// keyboard.
			if (Picker != null)
			{
				FinishEdit();
				HideSoftInput();
			}
		}



		public override bool HasKeyboardInput
		{
			get {
				return true;
			}
		}

		protected override int EditorBaseline
		{
			get
			{ 
				// The editor's baseline is reported only when the editor is taller than the
				// minimum item height; otherwise the result is 0.
				if (ValueView != null && ValueView.MeasuredHeight > MinimumItemHeight)
					return ValueView.Baseline;
				return 0;
			}
		}

		protected override View CreateValueView()
		{
			LinkEditor editor = new LinkEditor(Context);
			editor.Delegate = Handler;
			// The editor takes on this item's pressed and focused drawable states.
			editor.DuplicateParentStateEnabled = true;
			editor.StartOrFinishEditing += OnEditorStartOrFinishEditing;
			editor.LinkSelected += OnEditorLinkSelected;
			editor.LinkRemoved += OnEditorLinkRemoved;
			editor.TextChanged += OnEditorTextChanged;
			editor.MoveToNextItem += OnEditorMoveToNextItem;
			editor.HeightChanged += OnEditorHeightChanged;
			return editor;
		}

		protected override void DestroyValueView()
		{
			LinkEditor editor = ValueView as LinkEditor;
			if (editor != null)
			{
				// Each handler added in CreateValueView is removed before the base class destroys
				// the view, so the discarded editor stops calling into this item.
				editor.StartOrFinishEditing -= OnEditorStartOrFinishEditing;
				editor.LinkSelected -= OnEditorLinkSelected;
				editor.LinkRemoved -= OnEditorLinkRemoved;
				editor.TextChanged -= OnEditorTextChanged;
				editor.MoveToNextItem -= OnEditorMoveToNextItem;
				editor.HeightChanged -= OnEditorHeightChanged;
			}
			base.DestroyValueView();
		}


		protected override View CreatePicker(bool inline)
		{
			// No picker view is built here; the click goes to Handler and null is returned.
			OnClick();
			return null;
		}

		protected override void DestroyPicker(bool immediately)
		{
			// Subscribers get IsOpen false, with the picker as list view (null if it is not an
			// IListView), before the base class removes it.
			if (PopupOpened != null)
			{
				var listView = Picker as IListView;
				LinkItemPopupArgs args = new LinkItemPopupArgs() { ListView = listView, IsOpen = false };
				PopupOpened(this, args);
			}
			base.DestroyPicker(immediately);
		}

		protected override Size MeasurePickerItem(Size size, Size newSize)
		{
			// The editor row keeps the minimum item height, and the picker is measured in the
			// rest. For example, with 600 available, a minimum of 48, a cap of 384 and bottom
			// padding of 16, the picker is measured at 400 and adds 416.
			size.Height -= MinimumItemHeight;
			Size newPickerSize = MeasurePicker(size);
			newSize.Height += newPickerSize.Height;
			return newSize;
		}

		protected override Size MeasurePicker(Size size)
		{
			View picker = Picker;
			if (picker != null)
			{
				int desiredHeight = _popupHeight + this.PaddingBottom;
				if (size.Height > desiredHeight)
					size.Height = desiredHeight;
				// The picker is forced to exactly the width and the capped height.
				picker.Measure(View.MeasureSpec.MakeMeasureSpec(size.Width, Android.Views.MeasureSpecMode.Exactly), View.MeasureSpec.MakeMeasureSpec(size.Height, Android.Views.MeasureSpecMode.Exactly));
				size.Height += this.PaddingBottom;
				return size;
			}
			else
			{
				return Size.Empty;
			}
		}

		protected override void ApplyStyle()
		{
			base.ApplyStyle();
			UpdateEditorStyle();
		}

		protected override void ActiveAreaClicked(Point location, bool longPress)
		{
			if (IsItemAndParentEnabled)
			{
				// Without PopupOpened subscribers, every tap on an enabled item goes to
				// Handler.OnClick.
				if (PopupOpened == null)
				{
					OnClick();
				}
				else if (Picker != null)
				{
					// When left-aligned, a tap left of the editor clicks; otherwise a tap right of
					// it clicks. Editing always ends and the keyboard hides.
					bool r2l = ItemStyle.EditorHorizontalAlignment == ContentAlignment.MiddleLeft;
					if (ValueView != null)
					{
						if (r2l && location.X < ValueView.Left || !r2l && location.X > ValueView.Right)
						{
							OnClick();
						}
					}
					FinishEdit();
					HideSoftInput();
				}
				else
					base.ActiveAreaClicked(location, longPress);
			}
			else
				base.ActiveAreaClicked(location, longPress);
		}

		protected override void UpdateEnabledState()
		{
			base.UpdateEnabledState();
			LinkEditor editor = ValueView as LinkEditor;
			if (editor != null)
			{
				var enabled = IsItemAndParentEnabled;
				editor.Enabled = enabled;
				bool empty = IsValueEmpty;
				// An empty item gets one null placeholder entry only when enabled and unfocused;
				// otherwise it gets no entries.
				if (empty)
				{
					if (!editor.HasFocus && enabled)
					{
						editor.Values = new object[1];
					}
					else
					{
						editor.Values = new object[0];
					}
				}
				editor.IsEmpty = empty;
				UpdateDropdownImage();
			}
		}

		protected override bool SetValue(object newValue, NewDetailItem.SetValueSource valueSource)
		{
			// Setting the same list instance again counts as a content update and triggers
			// DetailView.OnItemChanged after the base call.
			bool updateContent = (Value == newValue && newValue is IBindingList);
			bool ret = base.SetValue(newValue, valueSource);

			LinkEditor editor = ValueView as LinkEditor;
			if (editor != null)
			{
				bool empty = IsValueEmpty;
				if (!empty)
				{
					// A single value is wrapped in a one-element array; a list is copied into a
					// new array for the editor.
					IList value = Value as IBindingList;
					if (value == null)
						value = new object[] { Value };
					object[] items = new object[value.Count];
					value.CopyTo(items, 0);
					editor.Values = items;
				}
				else if (!editor.HasFocus && IsItemAndParentEnabled)
				{
					editor.Values = new object[1];
				}
				else
				{
					editor.Values = new object[0];
				}
				editor.IsEmpty = empty;
				UpdateDropdownImage();

			}

			if (updateContent && DetailView != null) {
				DetailView.OnItemChanged (this);
			}

			return ret;
		}


		public override void StartEdit()
		{
			base.StartEdit();
			// Edit mode happens only if base.StartEdit produced a picker. Without a picker, and
			// with no PopupOpened subscribers, this falls back to OnClick; with subscribers it
			// does nothing more.
			if (Picker != null)
			{
				UpdateDropdownButton(false);
				AlignLabelToEditorBaseline = true;
				LinkEditor editor = ValueView as LinkEditor;
				if (editor != null)
				{
					// Removes the null placeholder so editing starts with no link shown.
					if (IsValueEmpty)
						editor.Values = new object[0];
					editor.StartEdit();
				}
				if (DetailView != null)
				{
					DetailView.RequestScrollToFocusedChild();
					DetailView.SetSelectedItem(this);
				}
			}
			else if (PopupOpened == null)
				OnClick();
		}

		public override void FinishEdit()
		{
			UpdateDropdownButton(true);
			AlignLabelToEditorBaseline = false;
			LinkEditor editor = ValueView as LinkEditor;
			if (editor != null)
			{
				editor.FinishEdit();
				// Puts the null placeholder back for an empty item once editing ends.
				if (IsValueEmpty)
					editor.Values = new object[] { null };
			}
			base.FinishEdit();
		}



		public override Rectangle GetVisibleRect()
		{
			Rectangle rect = base.GetVisibleRect();
			View focused = FindFocus();
			// Moves the visible rect down to the focused descendant by adding the Top of each
			// parent up to this item. For example, a child at Top 10 inside a view at Top 40 moves
			// Y down by 50 and shrinks Height by 50.
			if (focused != null && focused != this)
			{
				int centerY = focused.Top;
				IViewParent loop = focused.Parent;
				while (loop != this)
				{
					View v = (View)loop;
					centerY += v.Top;
					loop = loop.Parent;
				}
				rect.Y += centerY;
				rect.Height -= centerY;
			}
			return rect;
		}

		protected override bool ForceFocusable
		{
			get
			{
				return Handler != null;
			}
		}


		protected override bool			ProcessKeyEvent		(Android.Views.Keycode keyCode, int repeatCount, KeyEvent e)
		{
			// The confirm key opens the choice through Handler only when PopupOpened has no
			// subscribers.
			if (e.Action == KeyEventActions.Down && KeyEventEx.IsConfirmKey(keyCode) && e.HasNoModifiers && PopupOpened == null)
			{
				OnClick();
				return true;
			} 
			else if (e.Action == KeyEventActions.Down && keyCode == Keycode.Tab)
			{
				View target = null;
				// Tab moves focus down and Shift+Tab moves it up; with other modifiers, or with no
				// target found, the key goes to the base class.
				if (e.HasNoModifiers)
				{
					target = FocusSearch(FocusSearchDirection.Down);
				} 
				else if (e.HasModifiers(MetaKeyStates.ShiftOn))
				{
					target = FocusSearch(FocusSearchDirection.Up);
				}
				if (target != null)
				{
					target.RequestFocus();
					return true;
				}
			}

			return base.ProcessKeyEvent(keyCode, repeatCount, e);
		}

		protected override void OnFocusChanged(bool gainFocus, FocusSearchDirection direction, Rect previouslyFocusedRect)
		{
			base.OnFocusChanged(gainFocus, direction, previouslyFocusedRect);
			// With PopupOpened subscribers, gaining focus while enabled goes straight into edit
			// mode.
			if (gainFocus && PopupOpened != null && IsItemAndParentEnabled)
				StartEdit();
		}


		public override bool DispatchKeyEvent(Android.Views.KeyEvent e)
		{
			bool handled = base.DispatchKeyEvent(e);
			// Keys the base class leaves unhandled, except Tab, go to the picker; arrow keys are
			// then reported as handled even if nothing used them.
			if (!handled && e.KeyCode != Keycode.Tab)
			{
				View picker = Picker;
				if (picker != null)
				{
					handled = e.Dispatch(picker, null, picker);
				}
				if (!handled)
				{
					var k = e.KeyCode;
					handled = k == Keycode.DpadDown || k == Keycode.DpadUp || k == Keycode.DpadLeft || k == Keycode.DpadRight;
				}
			}
			if (!handled && FocusedChild != null && e.Action == KeyEventActions.Down)
			{
				handled = OnKeyDown(e.KeyCode, e);
			}
			return handled;
		}


		public override bool OnInterceptTouchEvent(MotionEvent ev)
		{
			// While accessibility is on and this item holds accessibility focus, a touch-down is
			// taken by the item instead of reaching the editor.
			if (MotionEventActions.Down == ev.Action && this.IsAccessibilityEnabled() && IsAccessibilityFocused)
				return true;
			return base.OnInterceptTouchEvent(ev);
		}


		protected override string GetValueTextToSpeak()
		{
			StringBuilder text = new StringBuilder();
			if (!IsValueEmpty)
			{
				IList value = Value as IBindingList;
				if (value == null)
					value = new object[] {Value};
				var detailDataBindingHandler = Handler;
				// Each value is formatted by Handler, or by ToString when there is no handler;
				// empty results are skipped and the rest are joined with ", ". For example, A,
				// null, B gives "A, B".
				foreach (object val in value)
				{
					string str = null;
					if (detailDataBindingHandler != null)
					{
						str = detailDataBindingHandler.FormatValue(val);
					}
					else if (val != null)
					{
						str = val.ToString();
					}
					if (!string.IsNullOrEmpty(str))
					{
						if (text.Length > 0)
							text.Append(", ");
						text.Append(str);
					}
				}
			}
			return text.ToString();
		}



		private void OnEditorStartOrFinishEditing(object sender, LinkEditor.StartFinishEditingEventArgs e)
		{
			if (e.StartEditing)
			{
				// On an empty item with no PopupOpened subscribers, starting an edit becomes a
				// click instead.
				if (IsValueEmpty && PopupOpened == null)
				{
					OnClick();
				}
				else
					StartEdit();
				if (ShouldNotifyVoiceFocusGain)
					DetailView.SetVoiceFocusToItem(this);
			}
			else
			{
				FinishEdit();
				// Once editing ends, accessibility focus returns to the item.
				PerformAccessibilityAction(Android.Views.Accessibility.Action.AccessibilityFocus, null);
			}
		}

		private void OnEditorLinkSelected(object sender, LinkEditor.ChangedEventArgs e)
		{
			object selectedLinkValue = Value;
			IBindingList listLinkValue = Value as IBindingList;
			if (listLinkValue != null)
			{
				// An index outside the list gives null, so Handler is not called; a single
				// non-list value is passed on whatever the index.
				selectedLinkValue = e.Index >= 0 && e.Index < listLinkValue.Count ? listLinkValue[e.Index] : null;
			}
			if (selectedLinkValue != null)
			{
				var detailDataBindingHandler = Handler;
				if (detailDataBindingHandler != null)
				{
					detailDataBindingHandler.OnClick(selectedLinkValue, true);
				}
			}
			if (ShouldNotifyVoiceFocusGain)
				DetailView.SetVoiceFocusToItem(this);
		}

		private void OnEditorLinkRemoved(object sender, LinkEditor.ChangedEventArgs e)
		{
			IBindingList value = Value as IBindingList;
			if (value != null)
			{
				// Only the upper bound is checked; removal changes the bound list in place, and a
				// single value is set to null.
				if (e.Index < value.Count)
				{
					value.RemoveAt(e.Index);
				}
			}
			else
				Value = null;
		}

		private void OnEditorTextChanged(object sender, LinkEditor.ChangedEventArgs e)
		{
			var eventHandler = TextChanged;
			if (eventHandler != null)
			{
				LinkItemTextChangedArgs args = new LinkItemTextChangedArgs() { Text = e.Text, ListView = (IListView)Picker, EnterPressed = e.EnterPressed };
				eventHandler(this, args);
				// A subscriber may replace the text, and the replacement is written back to the
				// editor's event args.
				e.Text = args.Text;
			}
		}

		private void OnEditorMoveToNextItem(object sender, CancelEventArgs e)
		{
			if (IsInTouchMode)
			{
				// In touch mode, the move is cancelled when SelectNextItemIfHasTextInput returns
				// true; otherwise focus moves to the next view below.
				e.Cancel = SelectNextItemIfHasTextInput();
			}
			else
			{
				var v = FocusSearch(FocusSearchDirection.Down);
				if (v != null)
					v.RequestFocus();
			}
		}

		private void OnEditorHeightChanged(object sender, EventArgs e)
		{
			LinkEditor editor = sender as LinkEditor;
			// Scrolls only for a focused editor that is still attached to this item.
			if (editor != null && editor.HasFocus && editor.Parent == this)
			{
				this.PostEnsureVisible();
			}
		}

		private void UpdateEditorStyle()
		{
			var style = ItemStyle;
			if (style != null)
			{
				LinkEditor editor = ValueView as LinkEditor;
				if (editor != null)
				{
					var fs = Android.Graphics.TypefaceStyle.Normal;
					// Bold and Italic map to the typeface styles of the same name; any other
					// weight stays Normal.
					if (style.EditorFontWeight == FontWeight.Bold)
						fs = Android.Graphics.TypefaceStyle.Bold;
					else if (style.EditorFontWeight == FontWeight.Italic)
						fs = Android.Graphics.TypefaceStyle.Italic;
					editor.SetFont(style.EditorFontName, fs, Platform.Scale(NewDetailView.DefaultFontHeight + Platform.Scale(style.RelativeTextFontSize)));
					var backColor = new Android.Graphics.Color(style.BackgroundColor);
					// The second color is the background lightened or darkened by
					// ADJUST_COLOR_AMOUNT.
					editor.SetColors(backColor, ColorConversion.LightenOrDarken(backColor, ADJUST_COLOR_AMOUNT), new Android.Graphics.Color(style.EditorForegroundColor), new Android.Graphics.Color(style.LinkColor));
				}
			}
		}


		private void UpdateDropdownImage()
		{
			// The arrow-down dropdown look appears only with PopupOpened subscribers and no open
			// picker; otherwise the focusable "More" button is shown.
			bool choiceItem = PopupOpened == null || Picker != null;
			UpdateDropdownButton(!choiceItem);
		}

		private bool IsValueEmpty
		{
			get
			{
				// A list counts as empty when it has no items; any other value counts as empty
				// only when null.
				IBindingList value = Value as IBindingList;
				if (value != null)
					return value.Count == 0;
				return Value == null;
			}
		}

		private void OnClick()
		{
			var detailDataBindingHandler = Handler;
			if (detailDataBindingHandler != null)
			{
				detailDataBindingHandler.OnClick(Value, false);
			}
		}

		private void HideSoftInput()
		{
			InputMethodManager imm = (InputMethodManager)Context.GetSystemService(Context.InputMethodService);
			imm.HideSoftInputFromWindow(WindowToken, HideSoftInputFlags.None);
		}


		private void UpdateDropdownButton(bool asDropDown)
		{
			if (DropdownView != null)
			{
				if (asDropDown)
				{
					SetDropdownImage("Controls", "arrow_down.png");
					DropdownView.SetAccessibilityDelegate(null);
					DropdownView.Focusable = false;
				}
				else
				{
					SetDropdownImage("Tabs", "More-.png");
					// The button's accessibility delegate is created once, reused, and disposed in
					// Dispose.
					if (_buttonAccessibilityDelegate == null)
						_buttonAccessibilityDelegate = new ButtonAccessibilityDelegate();
					DropdownView.Focusable = true;
					DropdownView.SetAccessibilityDelegate(_buttonAccessibilityDelegate);
				}
			}
		}



		public override void OnInitializeAccessibilityNodeInfo(Android.Views.Accessibility.AccessibilityNodeInfo info)
		{
			base.OnInitializeAccessibilityNodeInfo(info);
			info.Clickable = IsItemAndParentEnabled;
		}

		public override bool PerformAccessibilityAction(Android.Views.Accessibility.Action action, Android.OS.Bundle arguments)
		{			
			if (action == Android.Views.Accessibility.Action.Click)
			{
				// An accessibility click is played as a tap at the item's center, followed by a
				// ViewClicked event; it always reports success.
				ActiveAreaClicked(new Point(Width / 2, Height / 2), false);
				SendAccessibilityEvent(Android.Views.Accessibility.EventTypes.ViewClicked);
				return true;
			}
			return base.PerformAccessibilityAction(action, arguments);
		}

	}
}
