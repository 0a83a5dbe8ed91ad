/*
 * Shows a boolean detail-view value as a toggle, either a themed switch or an image check box,
 * with an optional one-line text label beside it that reads TextChecked or TextUnchecked. Every
 * change of the toggle's checked state, whether from a tap on the item, a confirm key, voice input
 * or ApplyStyle, goes through OnCheckedChange. That handler pushes the state into the base value
 * with SetValue and refreshes the label. When the value is set from any other source, SetValue
 * writes it back into the toggle and raises _ignoreValueChanged so the change does not loop back.
 * ApplyStyle may swap the toggle for an image check box when the style's image base path changes,
 * and RemoveControl tears the old one down first.
 */
using System;
using System.Drawing;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Runtime;
using Android.Support.V4.View;
using Android.Support.V7.Graphics.Drawable;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Views.Accessibility;
using Android.Widget;
using Renvaren.Controls.AdvancedComboBox;
using Renvaren.Controls.CommonControls;
using Renvaren.Drawing;

namespace Renvaren.UI.MonoDroid.NewDetailView
{
	public class NewDetailItemCheckBox : NewDetailItem, IDetailItemCheckBox
	{
		/// <summary>
		/// The default switch or check box is created and added before the label, so the toggle is
		/// always the first child view.
		/// </summary>
		public NewDetailItemCheckBox(Context context) : base(context)
		{
			_checkBox = CreateAndAddDefaultControl();

			_valueLabel = new TextView(context) {Ellipsize = Android.Text.TextUtils.TruncateAt.End};
			_valueLabel.SetLines(1);
			AddView(_valueLabel);
		}

		/// <summary>
		/// Used by the runtime when it wraps an existing Java peer; it creates no child views, so
		/// both view fields stay null.
		/// </summary>
		protected NewDetailItemCheckBox(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
		{
		}
		
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				// Unhooks OnCheckedChange before the toggle is disposed, then removes the label
				// the same way.
				RemoveControl();

				if (_valueLabel != null)
				{
					RemoveView(_valueLabel);
					_valueLabel.Dispose();
					_valueLabel = null;
				}
			}

			base.Dispose(disposing);
		}

		#region IDetailItemCheckBox Members

		public string TextChecked
		{
			get {return _textChecked;}
			// The label is only rewritten when the toggle is currently checked, so a later state
			// flip picks up the new text through UpdateValueLabelText.
			set
			{
				if(_textChecked != value)
				{
					_textChecked = value;

					if(_checkBox.Checked)
						_valueLabel.Text = _textChecked;
				}
			}
		}

		public string TextUnchecked
		{
			get {return _textUnchecked;}
			set
			{
				if(_textUnchecked != value)
				{
					_textUnchecked = value;

					if(!_checkBox.Checked)
						_valueLabel.Text = _textUnchecked;
				}
			}
		}

		#endregion

		/// <summary>
		/// The height is the taller of the toggle and the label; the label only gets the width that
		/// is left after the toggle's measured width.
		/// </summary>
		protected override Size MeasureEditor(Size size)
		{
			int measureHeightSpec = MeasureSpec.MakeMeasureSpec(MAX_SIZE, MeasureSpecMode.AtMost);
			_checkBox.Measure(MeasureSpec.MakeMeasureSpec(size.Width, MeasureSpecMode.AtMost), measureHeightSpec);
			int height = _checkBox.MeasuredHeight;

			// ScaleX/ScaleY are applied when drawing and do not change the measured size, so a
			// switch shrunk by CreateAndAddSwitch reports its unscaled height; that height is
			// multiplied down here. For example, 60 px at scale 0.75 gives 45 px.
			if (_checkBox is SwitchCompat || _checkBox is Android.Widget.Switch)
			{
				var scaleY = _checkBox.ScaleY;
				if (scaleY < 1.0f)
					height = (int)(height * scaleY);
			}

			if (_valueLabel.Visibility != ViewStates.Gone)
			{
				_valueLabel.Measure(MeasureSpec.MakeMeasureSpec(size.Width - _checkBox.MeasuredWidth, MeasureSpecMode.AtMost), measureHeightSpec);

				size.Height = Math.Max(height, _valueLabel.MeasuredHeight);
			}
			else
				size.Height = height;

			return size;
		}

		/// <summary>
		/// By default the toggle sits at the left edge and the label at the right edge, each
		/// centred vertically. TopRight swaps the two sides. TopCenter centres the toggle; for
		/// example, frame width 300 and toggle width 60 gives x1 = Left + 120. ApplyStyle hides the
		/// label in that case, so w2 and h2 are 0.
		/// </summary>
		protected override void LayoutEditor(Rectangle frame)
		{
			base.LayoutEditor(frame);

			int w1 = _checkBox.MeasuredWidth;
			int h1 = _checkBox.MeasuredHeight;
			int x1 = frame.Left;
			int y1 = frame.Top + (frame.Height - h1) / 2;
			
			bool hasLabel = _valueLabel.Visibility != ViewStates.Gone;
			int w2 = hasLabel ? _valueLabel.MeasuredWidth : 0;
			int h2 = hasLabel ? _valueLabel.MeasuredHeight : 0;
			int x2 = frame.Right - w2;
			int y2 = frame.Top + (frame.Height - h2) / 2;

			switch(ItemStyle.EditorHorizontalAlignment)
			{
				case ContentAlignment.TopRight: x1 = frame.Right - w1; x2 = frame.Left; break;
				case ContentAlignment.TopCenter: x1 = frame.Left + (frame.Width - w1) / 2; break;
			}
			
			_checkBox.Layout(x1, y1, x1 + w1, y1 + h1);
			if (hasLabel)
				_valueLabel.Layout(x2, y2, x2 + w2, y2 + h2);
		}

		/// <summary>
		/// The toggle itself is not clickable, so taps reach it only through this method. Flipping
		/// Checked fires OnCheckedChange, which stores the value. On a disabled item the tap only
		/// ends the detail view's current edit.
		/// </summary>
		protected override void ActiveAreaClicked(Point location, bool longPress)
		{
			if(IsItemAndParentEnabled)
			{
				_checkBox.Checked = !_checkBox.Checked;
				this.SendAccessibilityEvent(EventTypes.ViewClicked);
			}
			else
			{
				if(DetailView != null)
					DetailView.FinishEdit();
			}
		}

		protected override void ApplyStyle()
		{
			base.ApplyStyle();

			var style = ItemStyle;
			// TopCenter alignment has no room for the label, so the label is hidden; otherwise its
			// style and text are refreshed.
			var stateFlags = style.EditorHorizontalAlignment == ContentAlignment.TopCenter ? ViewStates.Gone : ViewStates.Visible;
			_valueLabel.Visibility = stateFlags;
			if(stateFlags != ViewStates.Gone)
			{
				UpdateTextViewStyle(_valueLabel);
				UpdateValueLabelText();
			}

			bool createNewControl = true;
			if(style != null)
			{
				// _imageBasePath starts as null, so only a style whose ImageBasePath differs from
				// the previous one causes a change. An existing CheckBox just gets new images. A
				// switch is replaced by an image CheckBox, and its state is reloaded from Value.
				if(_imageBasePath != style.ImageBasePath)
				{
					_imageBasePath = style.ImageBasePath;

					var checkBox = _checkBox as CheckBox;

					if (checkBox != null)
					{
						UpdateCheckBoxDrawable(checkBox, _imageBasePath, "0", "1", null, null, style.LinkColor, style.EditorForegroundColor);
						OnPropertyChanged(PropertyChangeType.Relayout);
						createNewControl = false;
					}
					else
					{
						RemoveControl();
						_checkBox = CreateAndAddCheckBox(_imageBasePath, "0", "1", null, null, style.LinkColor, style.EditorForegroundColor);
						if (_checkBox != null)
						{
							_checkBox.Checked = Value != null ? (bool)Value : false;
							OnPropertyChanged(PropertyChangeType.Relayout);
							createNewControl = false;
						}
					}
				}
				else
				{
					createNewControl = false;
				}
			}

			// Recreates the default toggle only if no toggle exists at this point, and syncs it to
			// the stored value.
			if (createNewControl && _checkBox == null)
			{
				_checkBox = CreateAndAddDefaultControl();
				_checkBox.Checked = Value != null ? (bool)Value : false;
				OnPropertyChanged(PropertyChangeType.Relayout);
			}
		}

		protected override void UpdateEnabledState()
		{
			base.UpdateEnabledState();

			// The label and the toggle both follow the combined item-and-parent enabled state, so
			// the switch color lists and check box images pick their disabled entries.
			UpdateTextViewColor(_valueLabel);
			_valueLabel.Enabled = IsItemAndParentEnabled;
			_checkBox.Enabled = IsItemAndParentEnabled;
		}

		/// <summary>
		/// If the value came from outside this editor, or the base rejected it, the toggle is reset
		/// to the stored Value, which counts null as unchecked. _ignoreValueChanged keeps the
		/// resulting CheckedChange from calling SetValue again. A valid value from InternalEditor
		/// already matches the toggle.
		/// </summary>
		protected override bool SetValue(object value, SetValueSource valueSource)
		{
			bool validNewValue = base.SetValue(value, valueSource);

			if(valueSource != SetValueSource.InternalEditor || !validNewValue)
			{
				_ignoreValueChanged = true;
				_checkBox.Checked = Value != null ? (bool)Value : false;
				_ignoreValueChanged = false;
			}
			
			return validNewValue;
		}
		
		protected override bool ProcessKeyEvent(Keycode keyCode, int repeatCount, KeyEvent e)
		{
			var processed = false;
			var action = e.Action;
			// Any action other than Up, such as Down, toggles the state for a confirm key pressed
			// without modifiers.
			if (KeyEventEx.IsConfirmKey(keyCode) && e.HasNoModifiers && action != KeyEventActions.Up)
			{
				_checkBox.Checked = !_checkBox.Checked;
				processed = true;
			}
			return processed;
		}

		protected override string GetValueTextToSpeak()
		{
			var isChecked = _checkBox.Checked;
			var retval = isChecked ? TextChecked : TextUnchecked;
			// If the matching custom text is null or empty, the localized "Setup.On"/"Setup.Off"
			// string is spoken instead.
			if (string.IsNullOrEmpty(retval))
				retval = Platform.GetLocalizedString(isChecked ? "Setup.On" : "Setup.Off");
			return retval;
		}

		protected override bool SetValueByVoice(string value)
		{
			if (!string.IsNullOrEmpty(value))
			{
				// The checked words are tested first, and each comparison ignores case. A null
				// TextChecked or TextUnchecked never matches. Setting Checked stores the value
				// through OnCheckedChange.
				if (value.Equals(TextChecked, StringComparison.OrdinalIgnoreCase) ||
				    value.Equals(Platform.GetLocalizedString("Setup.On"), StringComparison.OrdinalIgnoreCase))
				{
					_checkBox.Checked = true;
					return true;
				}

				if (value.Equals(TextUnchecked, StringComparison.OrdinalIgnoreCase) ||
				    value.Equals(Platform.GetLocalizedString("Setup.Off"), StringComparison.OrdinalIgnoreCase))
				{
					_checkBox.Checked = false;
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Writes the value only when the change did not come from the SetValue resync. In touch
		/// mode it first ends any edit open in the detail view. The label text is refreshed in both
		/// cases.
		/// </summary>
		void OnCheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
		{
			if (!_ignoreValueChanged)
			{
				if (DetailView != null && IsInTouchMode)
					DetailView.FinishEdit();
				SetValue(_checkBox.Checked, SetValueSource.InternalEditor);
			}
			UpdateValueLabelText();
		}

		void UpdateValueLabelText()
		{
			if (_valueLabel.Visibility != ViewStates.Gone)
			{
				_valueLabel.Text = _checkBox.Checked ? TextChecked : TextUnchecked;

				// If the new text makes the label request layout, the item is told so that its
				// size can be measured again.
				if (_valueLabel.IsLayoutRequested)
				{
					OnItemLayoutChanged();
				}
			}
		}

		/// <summary>
		/// Replaces the top (alpha) byte of an ARGB color. For example, 0xFF112233 with alpha 48
		/// gives 0x30112233.
		/// </summary>
		static int SetAlpha(int color, byte alpha)
		{
			return (int) ((color & 0xFFFFFF) | (alpha << 24));
		}

		CompoundButton CreateAndAddSwitch()
		{
			CompoundButton currControl = null;
			var ctx = Context;

			// determine what type of switch to create
			if(Build.VERSION.SdkInt>= BuildVersionCodes.Lollipop)
			{
				var standardSwitch = new Android.Widget.Switch(ctx) {
					Gravity = GravityFlags.CenterVertical,
                    Focusable = false
				};

				// For example, ScreenDensity 480 over DensityDpi 320 gives scale 1.5, and the
				// right padding grows from 6 to (int)(6 * 1.5) * 2 = 18.
				var scale = (float)Platform.Instance.ScreenDensity / (int)ctx.Resources.DisplayMetrics.DensityDpi;
				standardSwitch.ScaleX = scale;
				standardSwitch.ScaleY = scale;

				var scaledPadding = Platform.Scale(3);
				var rightPadding = scaledPadding;
				if(scale > 1.0f)
				{
					rightPadding = (int)(rightPadding * scale) * 2;
				}
				standardSwitch.SetPadding(scaledPadding, 0, rightPadding, 0);

				var currDrawable = standardSwitch.TrackDrawable;
				// The track uses the same three state colors as the thumb, but with low alpha (16
				// or 48) so the thumb stands out against it.
				var colorList = new ColorStateList(
					new[]
					{
						new[] {-16842910},	     	// disabled
						new[] {16842912}, 	     	// checked
						new int[] {}			  	// default
					},
					new[]
					{
						SetAlpha((int)Design.AppColors.FormItemDisabled, 16),		// disabled			: primary text (tint self, low contrast)
						SetAlpha((int)Design.AppColors.FormItemLink, 48), 			// checked			: check color (tint self, highlight)
						SetAlpha((int)Design.AppColors.FormItemForeground, 48), 		// unchecked		: primary text (tint self, high contrast)
					});
				standardSwitch.TrackDrawable = new SwitchDrawableWrapper(currDrawable, colorList);

				currDrawable = standardSwitch.ThumbDrawable;
				colorList = new ColorStateList(
					new[]
					{
						new[] {-16842910},	     	// disabled
						new[] {16842912}, 	     	// checked
						new int[] {}			  	// default
					},
					new[]
					{
						(int)Design.AppColors.FormItemDisabled,		// disabled			: primary text (tint self, low contrast)
						(int)Design.AppColors.FormItemLink, 			// checked			: check color (tint self, highlight)
						(int)Design.AppColors.FormItemForeground, 	// unchecked		: primary text (tint self, high contrast)
					});
				standardSwitch.ThumbDrawable = new SwitchDrawableWrapper(currDrawable, colorList);

				currControl = standardSwitch;
			}

			if (currControl == null)
			{
				try
				{
					var compatSwitch = new Android.Support.V7.Widget.SwitchCompat(ctx) {
						Gravity = GravityFlags.CenterVertical,
						Focusable = false
					};

					var scale = (float)Platform.Instance.ScreenDensity / (int)ctx.Resources.DisplayMetrics.DensityDpi;
					compatSwitch.ScaleX = scale;
					compatSwitch.ScaleY = scale;

					var scaledPadding = Platform.Scale(3);
					var rightPadding = scaledPadding;
					if (scale > 1.0f)
					{
						rightPadding = (int) (rightPadding* scale)*2;
					}
					compatSwitch.SetPadding(scaledPadding, 0, rightPadding, 0);

					var currDrawable = compatSwitch.TrackDrawable;
					var colorList = new ColorStateList(
						new[]
						{
							new[] {-16842910}, // disabled
							new[] {16842912}, // checked
							new int[] {} // default
						},
						new[]
						{
							SetAlpha((int)Design.AppColors.FormItemDisabled, 16), // disabled			: primary text (tint self, low contrast)
							SetAlpha((int)Design.AppColors.FormItemLink, 48), // checked			: check color (tint self, highlight)
							SetAlpha((int)Design.AppColors.FormItemForeground, 48), // unchecked		: primary text (tint self, high contrast)
						});
					compatSwitch.TrackDrawable = new SwitchDrawableWrapper(currDrawable, colorList);

					currDrawable = compatSwitch.ThumbDrawable;
					colorList = new ColorStateList(
						new[]
						{
							new[] {-16842910}, // disabled
							new[] {16842912}, // checked
							new int[] {} // default
						},
						new[]
						{
							(int)Design.AppColors.FormItemDisabled, // disabled			: primary text (tint self, low contrast)
							(int)Design.AppColors.FormItemLink, // checked			: check color (tint self, highlight)
							(int)Design.AppColors.FormItemForeground, // unchecked		: primary text (tint self, high contrast)
						});
					compatSwitch.ThumbDrawable = new SwitchDrawableWrapper(currDrawable, colorList);

					currControl = compatSwitch;
				}
				catch
				{
					// do nothing
				}
			}

			// The control is made non-clickable so that ActiveAreaClicked and ProcessKeyEvent own
			// toggling. It is marked important for accessibility only when it was left at Auto.
			if (currControl != null)
			{
				currControl.CheckedChange += OnCheckedChange;
				if (currControl.ImportantForAccessibility == ImportantForAccessibility.Auto)
					currControl.ImportantForAccessibility = ImportantForAccessibility.Yes;
				currControl.Clickable = false;
				AddView(currControl);
			}

			return currControl;
		}

		/// <summary>
		/// Tints the wrapped track or thumb drawable with a SrcIn color filter chosen from the
		/// color list for each drawable state.
		/// </summary>
		private class SwitchDrawableWrapper : DrawableWrapper
		{
			private ColorStateList _tintStateList;
			private int _currentColor;

			public SwitchDrawableWrapper(Drawable drawable, ColorStateList tintStateList): base(drawable)
			{
				_tintStateList = tintStateList;
			}

			public override bool IsStateful
			{
				// Reports the drawable as stateful when the color list is stateful, so that
				// SetState, and with it the tint update, is called.
				get { return (_tintStateList != null && _tintStateList.IsStateful) || base.IsStateful; }
			}

			public override bool SetState(int[] stateSet)
			{
				var stateChanged = base.SetState(stateSet);
				// The non-short-circuit | makes UpdateTint run even when the wrapped drawable
				// reports no change.
				stateChanged = UpdateTint(stateSet) | stateChanged;
				return stateChanged;
			}

			bool UpdateTint(int[] state)
			{
				if (_tintStateList != null)
				{
					// The current color serves as the fallback when no entry matches.
					// _currentColor starts at 0, which equals Transparent, so a transparent first
					// result changes nothing. A transparent result clears the filter rather than
					// tinting everything invisible.
					var color = _tintStateList.GetColorForState(state, new Android.Graphics.Color(_currentColor));
					if (color != _currentColor)
					{
						if (color != Android.Graphics.Color.Transparent)
							this.SetColorFilter(new Android.Graphics.Color(color), PorterDuff.Mode.SrcIn);
						else
							this.ClearColorFilter();

						_currentColor = color;
						return true;
					}
				}
				return false;
			}
		}

		/// <summary>
		/// Called from ApplyStyle with the style's image path and the "0"/"1" image names, and from
		/// CreateAndAddDefaultControl with the "Controls" images. It is wired like the switch:
		/// OnCheckedChange is hooked and the box is not clickable.
		/// </summary>
		CheckBox CreateAndAddCheckBox(string path, string enabledImg, string enabledCheckedImg, string disabledImg, string disabledCheckedImg, int onTintColor, int offTintColor)
		{
			var checkBox = new CheckBox(Context) {
				Gravity = GravityFlags.Center,
				Focusable = false
			};

			UpdateCheckBoxDrawable(checkBox, path, enabledImg, enabledCheckedImg, disabledImg, disabledCheckedImg, onTintColor, offTintColor);

			checkBox.CheckedChange += OnCheckedChange;
			if (checkBox.ImportantForAccessibility == ImportantForAccessibility.Auto)
				checkBox.ImportantForAccessibility = ImportantForAccessibility.Yes;
			checkBox.Clickable = false;
			AddView(checkBox);
			return checkBox;
		}

		CompoundButton CreateAndAddDefaultControl()
		{
			var control = CreateAndAddSwitch();
			if(control == null)
			{
				control = CreateAndAddCheckBox("Controls", "CheckBox.png", "CheckBoxChecked.png", "CheckBoxDisable.png", "CheckBoxCheckedDisable.png", 0, 0);
			}
			return control;
		}

		void RemoveControl()
		{
			if (_checkBox != null)
			{
				_checkBox.CheckedChange -= OnCheckedChange;
				RemoveView(_checkBox);
				_checkBox.Dispose();
				_checkBox = null;
			}
		}

		/// <summary>
		/// If the provider is missing, or either enabled image cannot be loaded, nothing changes
		/// and the check box keeps its current drawable. Each disabled image is optional.
		/// </summary>
		void UpdateCheckBoxDrawable(CheckBox checkBox, string path, string enabledImg, string enabledCheckedImg, string disabledImg, string disabledCheckedImg, int onTintColor, int offTintColor)
		{
			var prov = BaseForm.ImageProvider;
			if (prov != null)
			{
				var offImage = prov.GetImage(path, enabledImg, offTintColor);
				if (offImage != null)
				{
					var onImage = prov.GetImage(path, enabledCheckedImg, onTintColor);
					if (onImage != null)
					{
						var context = Context;
						using (var drawable = new StateListDrawable())
						{
							using (var onDrw = new BitmapDrawable(context.Resources, onImage))
							{
								// The state list matches entries in the order they were added. So
								// the two-id entry must come before the single-id entry, and the
								// empty set added last matches any state.
								drawable.AddState(new[] { 16842910, 16842912 }, onDrw);
							}
							using (var offDrw = new BitmapDrawable(context.Resources, offImage))
							{
								drawable.AddState(new[] { 16842910 }, offDrw);
							}
							if (!string.IsNullOrEmpty(disabledCheckedImg))
							{
								var defOnImage = prov.GetImage(path, disabledCheckedImg, offTintColor);
								if (defOnImage != null)
								{
									using (var onDrw = new BitmapDrawable(context.Resources, defOnImage))
									{
										drawable.AddState(new[] { 16842912 }, onDrw);
									}
								}
							}
							if (!string.IsNullOrEmpty(disabledImg))
							{
								var defOffImage = prov.GetImage(path, disabledImg, offTintColor);
								if (defOffImage != null)
								{
									using (var offDrw = new BitmapDrawable(context.Resources, defOffImage))
									{
										drawable.AddState(new int[] { }, offDrw);
									}
								}
							}

							checkBox.SetButtonDrawable(drawable);
							checkBox.SetBackgroundColor(Android.Graphics.Color.Transparent);
							// The left padding equals the drawable width, so the box takes up
							// space for its image.
							checkBox.SetPadding(drawable.IntrinsicWidth, 0, 0, 0);
						}
					}
				}
			}
		}

		/// <summary>
		/// Reports the item as clickable when enabled, because the inner toggle is deliberately not
		/// clickable.
		/// </summary>
		public override void OnInitializeAccessibilityNodeInfo(AccessibilityNodeInfo info)
		{
			base.OnInitializeAccessibilityNodeInfo(info);
			if (_checkBox != null)
			{
				if (IsItemAndParentEnabled)
					info.Clickable = true;
			}
		}

		CompoundButton	_checkBox;
		TextView		_valueLabel;
		string			_textChecked;
		string			_textUnchecked;
		/// <summary>
		/// Raised only while SetValue writes the stored value back into the toggle.
		/// </summary>
		bool			_ignoreValueChanged;
		/// <summary>
		/// The last style image path that was applied; ApplyStyle compares it to decide whether to
		/// rebuild the toggle.
		/// </summary>
		string 			_imageBasePath;
	}
}
