/*
 * Shows a decimal value in a single-line editor, with a key listener that filters each keystroke
 * against the allowed sign, decimal places and maximum. The constructor writes the range and
 * format fields first, then builds the editor and the listener. The property setters push later
 * changes to the listener and re-render the text. SetValue converts and clamps incoming values,
 * then formats them into the editor. On focus gain the editor shows the plain number with all text
 * selected. On focus loss typed text is committed back through SetValue, with _doNotUpdateValue
 * and _edited deciding whether a commit happens.
 */
using System;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using Android.Text.Method;
using Android.Text;
using System.Drawing;
using System.ComponentModel;
using Android.Webkit;
using Renvaren.Controls.CommonControls;
using Android.Net;
using System.Globalization;
using Android.Util;

namespace Renvaren.UI.MonoDroid.NewDetailView
{
	public class NewDetailItemNumeric : NewDetailItem, IDetailItemNumeric
	{
		public NewDetailItemNumeric (Android.Content.Context context) : base (context)
		{
			// AfterDescendants lets the editor take focus before this container does.
			DescendantFocusability = DescendantFocusability.AfterDescendants;

			// The backing fields are set directly because the property setters dereference
			// _keyListener, which does not exist until later in the constructor.
			_minimum = 0;
			_maximum = decimal.MaxValue;
			_decimalPlaces = 2;
			_displayFormat = "{0}";

			_editor = new LinkEditor.BackspaceEditText(context);

			_editor.SetBackgroundDrawable(null);
			_editor.SetPadding(0, 0, 0, 0);
			_editor.Hint = Platform.GetLocalizedString("Cmd.None");
			_editor.SetSingleLine();
			_editor.RemoveCursorDrawable();

			// Next makes the keyboard's action key raise EditorAction, which moves to the
			// following item.
			_editor.ImeOptions = Android.Views.InputMethods.ImeAction.Next;
			_editor.FocusChange += OnEditorFocusChange;
			_editor.EditorAction += OnEditorAction;
			_editor.TextChanged += OnEditorTextChanged;
			_editor.BackspacePressed += OnTextInputBackspacePressed;
			this.AddView(_editor);

			// Seeds the listener from the values just set. Setting DecimalPlaces from 0 to 2 here
			// rebuilds its accepted characters so the separator is included.
			_keyListener = new DigitsKeyListenerEx
			{
				Minimum = Minimum,
				Maximum = Maximum,
				DecimalPlaces = DecimalPlaces,
			};
			_editor.KeyListener = _keyListener;
		}

		protected NewDetailItemNumeric(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer)
		{
		}

		/// <summary>
		/// Pending runnables are removed before the runnable is disposed, and handlers are detached
		/// before the editor is disposed, so no callback reaches a disposed object.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (_setPureValueAndSelectAll != null)
				{
					RemoveCallbacks(_setPureValueAndSelectAll);
					_setPureValueAndSelectAll.Dispose();
					_setPureValueAndSelectAll = null;
				}

				if (_editor != null)
				{
					_editor.FocusChange -= OnEditorFocusChange;
					_editor.EditorAction -= OnEditorAction;
					_editor.TextChanged -= OnEditorTextChanged;
					_editor.BackspacePressed -= OnTextInputBackspacePressed;
					_editor.KeyListener = null;
					RemoveView(_editor);
					_editor.Dispose();
					_editor = null;
				}

				if (_keyListener != null)
				{
					_keyListener.Dispose();
					_keyListener = null;
				}
			}

			base.Dispose(disposing);
		}

		private LinkEditor.BackspaceEditText _editor;
		private DigitsKeyListenerEx _keyListener;

		public decimal Minimum
		{
			get { return _minimum; }
			// Keeps minimum at or below maximum by raising maximum when needed. For example, with
			// maximum 10, setting minimum 20 makes both 20.
			set
			{
				if (_minimum != value)
				{
					_minimum = value;
					if (_maximum < _minimum)
					{
						_maximum = _minimum;
						_keyListener.Maximum = _maximum;
					}
					_keyListener.Minimum = _minimum;
				}
			}
		}
		decimal _minimum;

		public decimal Maximum
		{
			get { return _maximum; }
			set
			{
				// Mirrors the Minimum setter: lowering maximum below minimum pulls minimum down
				// with it.
				if (_maximum != value)
				{
					_maximum = value;
					if (_minimum > _maximum)
					{
						_minimum = _maximum;
						_keyListener.Minimum = _minimum;
					}
					_keyListener.Maximum = _maximum;
				}
			}
		}
		decimal _maximum;

		public decimal Increment { get; set; }

		public bool UpDownVisible { get; set; }

		public int DecimalPlaces
		{
			get { return _decimalPlaces; }
			set
			{
				// Changing the number of digits changes both what the listener accepts and how the
				// current value is rendered.
				if (_decimalPlaces != value)
				{
					_decimalPlaces = value;
					_keyListener.DecimalPlaces = _decimalPlaces;
					UpdateEditorText(DisplayFormat);
				}
			}
		}
		int _decimalPlaces;

		public string DisplayFormat
		{
			get { return _displayFormat; }
			set
			{
				// A null or empty format falls back to the plain placeholder, which
				// UpdateEditorText expands into a fixed-decimal pattern.
				if (string.IsNullOrEmpty(value))
					value = "{0}";
				if (_displayFormat != value)
				{
					_displayFormat = value;
					UpdateEditorText(DisplayFormat);
				}
			}
		}
		string _displayFormat;

		public override bool OnInterceptTouchEvent(MotionEvent ev)
		{
			if (ev.ActionMasked == MotionEventActions.Up &&  ShouldNotifyVoiceFocusGain)
            {
				DetailView.SetVoiceFocusToItem(this);
            }
			// While the editor is disabled, touches inside its bounds are intercepted so this item
			// handles them instead of the editor.
			if (!_editor.Enabled)
			{
				int x = (int)ev.GetX(); ;
				if (x >= _editor.Left && x < _editor.Right)
				{
					int y = (int)ev.GetY();
					if (y >= _editor.Top && y < _editor.Bottom)
					{
						return true;
					}
				}
			}
			return base.OnInterceptTouchEvent(ev);
		}

		protected override void OnDetachedFromWindow()
		{
			base.OnDetachedFromWindow();

			// Cancels a pending select-all post so it does not run after detaching.
			if (_setPureValueAndSelectAll != null)
			{
				RemoveCallbacks(_setPureValueAndSelectAll);
			}
		}

		bool _doNotUpdateValue;
		ActionRunnable _setPureValueAndSelectAll;

		public override bool HasKeyboardInput
		{
			get { return true; }
		}

		protected override Size MeasureEditor(Size size)
		{
			// Width is fixed to the given width, and height may grow up to MAX_SIZE; the returned
			// size takes the editor's measured height.
			_editor.Measure(View.MeasureSpec.MakeMeasureSpec(size.Width, MeasureSpecMode.Exactly), View.MeasureSpec.MakeMeasureSpec(MAX_SIZE, MeasureSpecMode.AtMost));
			size.Height = _editor.MeasuredHeight;
			return size;
		}

		protected override void LayoutEditor(Rectangle frame)
		{
			base.LayoutEditor(frame);

			int h = _editor.MeasuredHeight;
			// Centers the editor vertically. For example, a frame with top 10 and height 50 and an
			// editor 30 high gives y = 10 + (50 - 30) / 2 = 20.
			int y = frame.Top + (frame.Height - h) / 2;
			_editor.Layout(frame.Left, y, frame.Right, y + h);
		}

		protected override void ActiveAreaClicked(System.Drawing.Point location, bool longPress)
		{
			if (IsItemAndParentEnabled)
			{
				StartEdit();
			}
			else
			{
				var dv = DetailView;
				if (dv != null)
					dv.FinishEdit();
			}
		}

		protected override void ApplyStyle()
		{
			base.ApplyStyle();
			UpdateTextViewStyle(_editor);
		}

		protected override void UpdateEnabledState()
		{
			base.UpdateEnabledState();
			bool enbled = IsItemAndParentEnabled;
			_editor.Enabled = enbled;
			_editor.Focusable = enbled;
			_editor.FocusableInTouchMode = enbled;
			UpdateTextViewColor(_editor);
		}

		protected override bool SetValue(object value, SetValueSource valueSource)
		{
			try
			{
				// For null on a non-nullable item, 0 is used when the range contains it, otherwise
				// Minimum. For example, range 5..9 gives 5, and range -3..10 gives 0.
				decimal newValue = Minimum;
				if (value == null)
				{
					if (!IsNullable)
					{
						if (Minimum > 0 || Maximum < 0)
						{
							newValue = Minimum;
						}
						else
						{
							newValue = 0;
						}
					}
				}
				else
				{
					string vs = value as string;
					// A lone separator, as typed before any digit, is read as 0 instead of failing
					// conversion.
					if (vs != null && (vs.Equals(System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator) || vs.Equals(System.Globalization.CultureInfo.InvariantCulture.NumberFormat.NumberDecimalSeparator) || vs.Equals(".") || vs.Equals(",")))
					{
						newValue = 0;
					}
					else
					{
						newValue = Convert.ToDecimal(value);
					}
				}

				// Only Internal sets skip clamping, so editor commits and voice input are clamped.
				// For example, "15" with maximum 10 becomes 10.
				if (valueSource != SetValueSource.Internal)
				{
					if (newValue < Minimum)
					{
						newValue = Minimum;
					}
					else if (newValue > Maximum)
					{
						newValue = Maximum;
					}
				}

				// A nullable item keeps null as null. If conversion throws, the catch leaves value
				// exactly as passed and base.SetValue receives it unchanged.
				if (!IsNullable || value != null)
				{
					value = newValue;
				}
			}
			catch
			{
			}

			bool changed = base.SetValue(value, valueSource);

			// Text is re-rendered unless an editor commit actually changed the value; the
			// focus-loss path re-renders itself right after committing.
			if (valueSource != SetValueSource.InternalEditor || !changed)
			{
				UpdateEditorText(DisplayFormat);
			}

			return changed;
		}

		public override void StartEdit()
		{
			// Requesting focus runs OnEditorFocusChange, which prepares the text for editing.
			if (!_editor.HasFocus)
			{
				_editor.RequestFocus();
				var mgr = (Android.Views.InputMethods.InputMethodManager)_editor.Context.GetSystemService(Android.Content.Context.InputMethodService);
				mgr.ShowSoftInput(_editor, 0);
			}
		}

		public override void FinishEdit()
		{
			// Clearing focus runs the focus-loss branch, which commits the typed text.
			if (_editor.HasFocus)
			{
				_editor.ClearFocus();
			}
		}

		protected override string GetValueTextToSpeak()
		{
			// Returns whatever is displayed: formatted text when unfocused, plain text while
			// editing.
			return _editor.Text;
		}

		protected override bool SetValueByVoice(string value)
		{
			decimal v;
			// Parses with the current culture and goes through SetValue as ExternalEditor, so the
			// value is clamped and re-rendered.
			return decimal.TryParse(value, out v) && SetValue(v, SetValueSource.ExternalEditor);
        }

			/// <summary>
			/// With no explicit format, this builds a fixed-decimal pattern. For example,
			/// DecimalPlaces 2 gives "{0:0.00}", so 12.5 renders as 12.50. A null Value leaves the
			/// editor empty so the hint shows.
			/// </summary>
			private void UpdateEditorText(string format)
		{
			string text = null;
			if (Value != null)
			{
				if (string.IsNullOrEmpty(format) || format == "{0}")
				{
					format = "{0:0.";
					for (int i = 0; i < DecimalPlaces; i++)
						format += "0";
					format += "}";
				}

				text = string.Format(format, Value);
			}
			_editor.Text = text;
		}

		private void OnEditorFocusChange(object sender, View.FocusChangeEventArgs e)
		{
			var dv = DetailView;
			if (e.HasFocus)
			{
				// The flag stops the upcoming programmatic text change from counting as user
				// editing until the posted runnable clears it.
				_doNotUpdateValue = true;
				if (_setPureValueAndSelectAll == null)
				{
					_setPureValueAndSelectAll = new ActionRunnable(() => { UpdateEditorText(null); _editor.SelectAll(); _doNotUpdateValue = false; });
				}
				else
				{
					// Any earlier pending post is removed so only one select-all runs.
					RemoveCallbacks(_setPureValueAndSelectAll);
				}
				Post(_setPureValueAndSelectAll);
				var mgr = (Android.Views.InputMethods.InputMethodManager)_editor.Context.GetSystemService(Android.Content.Context.InputMethodService);
				if (!mgr.InvokeIsActive(_editor))
				{
					PostToggleSofInput();
				}
				PostEnsureVisible();
				if (dv != null)
				{
					dv.RequestScrollToFocusedChild();
					dv.SetSelectedItem(this);
				}
				// Focus gain starts a fresh edit session.
				_edited = false;
			}
			else
			{
				if (_setPureValueAndSelectAll != null)
				{
					RemoveCallbacks(_setPureValueAndSelectAll);
				}

				// If focus is lost before the posted runnable ran, the flag is still set and the
				// typed text is not committed. Empty text commits as null.
				if (!_doNotUpdateValue && _edited)
				{
					string s = _editor.Text;
					SetValue(string.IsNullOrEmpty(s) ? null : s, SetValueSource.InternalEditor);
				}
				UpdateEditorText(DisplayFormat);
				if (dv != null)
				{
					dv.SetSelectedItem(null);
				}
				else
				{
					// Without a detail view, the keyboard is hidden here directly.
					var mgr = (Android.Views.InputMethods.InputMethodManager)_editor.Context.GetSystemService(Android.Content.Context.InputMethodService);
					mgr.HideSoftInputFromWindow(_editor.WindowToken, HideSoftInputFlags.None);
				}
			}
		}

		private void OnEditorAction(object sender, TextView.EditorActionEventArgs e)
		{
			// If there is no next item to move to, the keyboard is closed instead.
			if (!SelectNextItemIfHasTextInput())
			{
				var mgr = (Android.Views.InputMethods.InputMethodManager)_editor.Context.GetSystemService(Android.Content.Context.InputMethodService);
				mgr.HideSoftInputFromWindow(_editor.WindowToken, HideSoftInputFlags.None);
			}
		}

		private void OnEditorTextChanged(object sender, Android.Text.TextChangedEventArgs e)
		{
			// Only changes made while the editor is focused and no programmatic reformat is
			// pending count as edits.
			_edited = !_doNotUpdateValue && ((View)sender).IsFocused;
		}

		private void OnTextInputBackspacePressed(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// Marks the backspace event cancelled when the editor is already empty.
			if (sender == _editor && _editor.Text.Length == 0)
			{
				e.Cancel = true;
			}
		}

		/// <summary>
		/// Restricts typed input to digits plus an optional sign and decimal separator.
		/// FilterFormatted then enforces sign position, a single separator, the decimal digit count
		/// and the maximum.
		/// </summary>
		internal class DigitsKeyListenerEx : NumberKeyListener
		{
			private static Java.Lang.String EMPTY = new Java.Lang.String("");

			private char[] _accepted;
			/// <summary>
			/// Static, so it is resolved once from the current culture at first construction and
			/// shared by all instances. Separators longer than one character fall back to '.'.
			/// </summary>
			private static char _decimalSeperator = '\0';

			private decimal _minimum;

			public decimal Minimum
			{
				get { return _minimum; }
				set
				{
					if (_minimum != value)
					{
						// The accepted set depends only on whether minimum is negative, so it is
						// rebuilds only when minimum crosses zero.
						bool update =
						(_minimum < 0 && value >= 0) ||
						(_minimum >= 0 && value < 0);
						_minimum = value;
						if (update)
							UpdateAcceptedChars();
					}
				}
			}

			public decimal Maximum { get; set; }

			private int _decimalPlaces;

			public int DecimalPlaces
			{
				get { return _decimalPlaces; }
				set
				{
					if (_decimalPlaces != value)
					{
						// Only moving to or from zero decimal places changes whether the separator
						// is accepted.
						bool update = (_decimalPlaces == 0 || value == 0);
						_decimalPlaces = value;
						if (update)
							UpdateAcceptedChars();
					}
				}
			}

			private void UpdateAcceptedChars()
			{
				string accepted = "0123456789";

				if (Minimum < 0)
					accepted += "-";
				if (DecimalPlaces > 0)
					accepted += _decimalSeperator.ToString();

				this._accepted = accepted.ToCharArray();
			}

			public DigitsKeyListenerEx()
			{
				if (_decimalSeperator == '\0')
				{
					String v = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
					if (v != null && v.Length == 1)
					{
						_decimalSeperator = v[0];
					}
					else
					{
						_decimalSeperator = '.';
					}
				}
				UpdateAcceptedChars();
			}

			protected override char[] GetAcceptedChars()
			{
				return _accepted;
			}

			public override InputTypes InputType
			{
				get
				{
					// The keyboard is always numeric, decimal and signed, whatever the settings;
					// unwanted characters are removed by the filter.
					return InputTypes.ClassNumber | InputTypes.NumberFlagDecimal | InputTypes.NumberFlagSigned;
				}
			}


			public override Java.Lang.ICharSequence FilterFormatted(Java.Lang.ICharSequence source, int start, int end, ISpanned dest, int dstart, int dend)
			{
				bool sourceChanged = false;

				if (DecimalPlaces > 0)
				{
					// When decimals are allowed and the culture separator is not '.', a typed '.'
					// is replaced. For example, "3.5" becomes "3,5".
					if (!('.'.CompareTo(_decimalSeperator) == 0))
					{
						string inputText = source.ToString();
						String srcString = inputText.Replace('.', _decimalSeperator);
						if (inputText.CompareTo(srcString) != 0)
						{
							source = new Java.Lang.String(srcString);
							sourceChanged = true;
						}
					}
				}

				// A lone sign or separator typed into an empty field is accepted at once, skipping
				// the later checks.
				if (dest.Length() == 0 && source.Length() == 1)
				{
					char s = source.CharAt(0);
					if (Minimum < 0)
					{
						if (s == '-')
						{
							return source;
						}
					}
					if (DecimalPlaces > 0)
					{
						if (s == _decimalSeperator)
						{
							return source;
						}
					}
				}

				// The base listener drops characters outside the accepted set and returns null
				// when nothing was dropped.
				Java.Lang.ICharSequence ret = base.FilterFormatted(source, start, end, dest, dstart, dend);

				if (Minimum < 0 || DecimalPlaces > 0)
				{
					if (ret != null)
					{
						source = ret;
						start = 0;
						end = ret.Length();
					}

					int sindex = -1;
					int dotindex = -1;
					int len = dest.Length();
					for (int i = 0; i < dstart; ++i)
					{
						char c = dest.CharAt(i);
						if (c == '-')
						{
							sindex = i;
						}
						else if (c == _decimalSeperator)
						{
							dotindex = i;
						}
					}

					// Rejects input after the separator once the decimal part is full. For
					// example, "1,25" with 2 places gives 4 - 1 = 3 > 2.
					if (dotindex >= 0)
					{
						if (len - dotindex > DecimalPlaces)
						{
							//No space for characters in decimal place
							return EMPTY;
						}
					}

					// Nothing may be inserted before an existing sign.
					for (int i = dend; i < len; ++i)
					{
						char c = dest.CharAt(i);
						if (c == '-')
						{
							return EMPTY;
						}
						else if (c == _decimalSeperator)
						{
							dotindex = i;
						}
					}

					SpannableStringBuilder stripped = null;
					int newdot = dotindex;
					// Scans the source backwards. A sign survives only as the first inserted
					// character at position 0 with no sign already present. Only one separator
					// survives, counting any already in dest. A single rejected character cancels
					// the whole input.
					for (int i = end - 1; i >= start; i--)
					{
						char c = source.CharAt(i);
						bool strip = false;
						if (c == '-')
						{
							if (i != start || dstart != 0)
								strip = true;
							else if (sindex >= 0)
								strip = true;
							else
								sindex = i;
						}
						else if (c == _decimalSeperator)
						{
							if (newdot >= 0)
								strip = true;
							else
								newdot = i;
						}

						if (strip)
						{
							if (end == start + 1)
							{
								return EMPTY; //cancel
							}
							else
							{
								if (stripped == null)
								{
									stripped = new SpannableStringBuilder(source, start, end);
								}
								stripped.Delete(i - start, i + 1 - start);
							}
						}
					}

					if (stripped != null)
					{
						ret = stripped;
					}

					if (ret != null)
					{
						source = ret;
					}

					int len2 = source.Length();

					if (dotindex < dend)
					{
						if (newdot != dotindex)
						{
							dotindex = dstart + newdot;
						}

						if (dotindex >= 0)
						{
							// find out if the pre dot count plus the 
							// decimal count will fit into len
							int minlen = len - dend + len2
									+ dstart - dotindex - 1;
							// minlen is the number of digits after the separator in the result.
							// For example, pasting "234" after "1," with 2 places gives 3, so the
							// last character is trimmed and the result is "1,23".
							if (minlen > DecimalPlaces)
							{
								minlen -= DecimalPlaces;
								if (minlen >= len2)
								{
									return EMPTY;
								}
								else
								{
									stripped = new SpannableStringBuilder(source, 0, len2);
									stripped.Delete(len2 - minlen, len2);
									ret = stripped;
								}
							}
						}
					}
				}

				// Builds the resulting text to check it against Maximum. Minimum is not checked
				// here; SetValue clamps to it.
				String f =
						dest.ToString().Remove(dstart, dend - dstart).Insert(
								dstart, ret != null ? ret.ToString() : source.ToString());

				if (f.Length > 0 && f != "-")
				{
					try
					{
						decimal val = Convert.ToDecimal(f);
						if (val > Maximum)
						{
							return EMPTY;
						}
					}
					catch
					{
						return EMPTY;
					}

				}

				// A null ret means the source is accepted as is, unless the separator swap rewrote
				// it, in which case the rewritten source is returned.
				if (!sourceChanged || ret != null)
				{
					return ret;
				}
				else
				{
					return source;
				}
			}
		}
	}
}
