/*
 * Shows a wrapping row of underlined text chips, one per entry of Values, and a single-line text
 * field after them while editing. OnMeasure and OnLayout place the chips left to right and start a
 * new row when the next chip would go past the width. The input takes the rest of the last row, or
 * a full row of its own when too little is left. Touches select a chip and, on release, either
 * raise LinkSelected or ask listeners to start or finish editing. Backspace in an empty input
 * first selects the last chip, then raises LinkRemoved for it. A virtual accessibility tree gives
 * the input id 1 and the chips ids from 2 upward, in chip order.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Runtime;
using Android.Text;
using Android.Views;
using Android.Views.Accessibility;
using Android.Views.InputMethods;
using Android.Widget;
using AppColors = Renvaren.UI.MonoDroid.Design.AppColors;

namespace Renvaren.UI.MonoDroid.NewDetailView
{
	/// <summary>
	/// Positions come from _items order followed by _textInput, not from child index, so a chip
	/// added while editing still lays out before the input.
	/// </summary>
	public class LinkEditor : ViewGroup, IViewVisibleRect
	{
		/// <summary>
		/// Raised through OnStartOrFinishEditing; true asks listeners to begin editing, false
		/// reports a finish request or the input losing focus.
		/// </summary>
		public class StartFinishEditingEventArgs
		{
			public bool StartEditing { get; set; }
		}

		/// <summary>
		/// Index is the chip position in _items, or -1 when the event concerns the input text.
		/// </summary>
		public class ChangedEventArgs
		{
			/// <summary>
			/// A TextChanged listener may overwrite Text; after Enter, OnTextInputEditorAction
			/// reads it back, and an empty value makes the input clear.
			/// </summary>
			public string Text { get; set; }
			public bool EnterPressed { get; set; }
			public int Index { get; set; }
		}

		/// <summary>
		/// After the Values setter runs, chip i shows _values[i], so indexes here match indexes
		/// into Values.
		/// </summary>
		private List<LinkItem> _items;
		private object[] _values;
		/// <summary>
		/// Non-null only between StartEdit and FinishEdit; measuring, layout, touch and
		/// accessibility code all branch on it to tell whether editing is active.
		/// </summary>
		private BackspaceEditText _textInput;

		private float _textSize;
		private TypefaceStyle _typefaceStyle;
		private string _fontName;

		private IDetailViewItemDelegate _delegate;
		/// <summary>
		/// The input needs at least this much room left on the current row, otherwise it moves to a
		/// row of its own.
		/// </summary>
		private int _minimumInputWidth;

		public event EventHandler<StartFinishEditingEventArgs> StartOrFinishEditing;
		public event EventHandler<ChangedEventArgs> LinkSelected;
		public event EventHandler<ChangedEventArgs> LinkRemoved;
		public event EventHandler<ChangedEventArgs> TextChanged;
		public event EventHandler<CancelEventArgs> MoveToNextItem;
		/// <summary>
		/// Raised from OnSizeChanged only when the height actually differs, for example when a chip
		/// wraps or the input moves to a new row.
		/// </summary>
		public event EventHandler HeightChanged;

		public LinkEditor(Context context) : base(context)
		{
			// The focused shade is derived from the background, so SetColors is the only way to
			// choose it independently.
			_backgroundColor = AppColors.FormItemBackground;
			_focusedBackgroundColor = _backgroundColor.LightenOrDarken(0.05f);
			_foregroundColor = AppColors.FormItemForeground;
			_linkColor = AppColors.FormItemLink;
			this.SetFocusableBackground(_backgroundColor, _focusedBackgroundColor);

			_textSize = Platform.Scale(14);
			_typefaceStyle = TypefaceStyle.Normal;
			_items = new List<LinkItem>();
			_minimumInputWidth = Platform.Scale(15);

			// Only Auto is raised to Yes; any other explicit setting is left as it is.
			if (ImportantForAccessibility == ImportantForAccessibility.Auto)
			{
				ImportantForAccessibility = ImportantForAccessibility.Yes;
			}
		}

		/// <summary>
		/// Leaves every field at its default, including a null _items, which Dispose tolerates.
		/// </summary>
		protected LinkEditor(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
		{
		}
		protected override void Dispose(bool disposing) {
			// Set first so the AccessibilityNodeProvider getter stops creating a new provider
			// while teardown runs.
			_disposed = true;
   			if (disposing)
			{
				_selectedItem = null;
				if (_items != null)
				{
					foreach (var item in _items)
					{
						RemoveView(item);
						item.Dispose();
					}
					_items.Clear();
					_items = null;
				}
				if (_textInput != null)
				{
					// Only AfterTextChanged is unhooked here; FinishEdit is the path that unhooks
					// all five input handlers.
					_textInput.AfterTextChanged -= OnAfterTextChanged;
					RemoveView(_textInput);
					_textInput.Dispose();
					_textInput = null;
				}
				if (_accessibilityNodeProvider != null) {
					_accessibilityNodeProvider.Dispose ();
					_accessibilityNodeProvider = null;
				}
			}
			base.Dispose(disposing);
		}

		#region Public properties

		/// <summary>
		/// Reconciles chips with the new array: missing chips are created with the current colors
		/// and font, extra chips are removed from the end, and then every chip gets the delegate
		/// and its value by index. For example, with 5 chips and 3 values, chips 4 and 3 are
		/// disposed and chips 0 to 2 are reused. The value must not be null and _items must exist,
		/// since both are read directly.
		/// </summary>
		public object[] Values
		{
			get { return _values; }
			set
			{
				_values = value;
				int valuesLength = _values.Length;
				int itemsCount = _items.Count;
				// Selection is cleared before any chip is disposed, so _selectedItem never points
				// at a removed chip.
				RemoveSelection();

				if (valuesLength > itemsCount)
				{
					for (int i = itemsCount; i < valuesLength; i++)
					{
						LinkItem item = new LinkItem(Context);
						// Chips mirror the editor's pressed and focused state until selected;
						// selecting a chip turns this off so it can show its own state.
						item.DuplicateParentStateEnabled = true;
						item.SetColors(_backgroundColor, _linkColor);
						item.SetTextSize(ComplexUnitType.Px, _textSize);
						item.SetTypeface(FontFactory.Get(FontFactory.DefaultVariation, _typefaceStyle, _fontName), _typefaceStyle);
						_items.Add(item);
						AddView(item);
					}
				}
				else if (valuesLength != itemsCount)
				{
					// Walking from the end keeps the remaining indexes valid while removing.
					for (int i = itemsCount - 1; i >= valuesLength; i--)
					{
						LinkItem item = _items[i];
						_items.RemoveAt(i);
						RemoveView(item);
						item.Dispose();
					}
				}

				int j = 0;
				foreach (LinkItem item in _items)
				{
					// Setting Delegate before Value means the final text and color come from the
					// current delegate.
					item.Delegate = Delegate;
					item.Value = _values[j++];
				}

				RequestLayout();

				// Typed text is dropped whenever values change; setting Text fires
				// AfterTextChanged, which raises TextChanged with an empty string.
				if (_textInput != null && !string.IsNullOrEmpty(_textInput.Text))
				{
					_textInput.Text = string.Empty;
				}
			}
		}

		private Color _backgroundColor;
		private Color _focusedBackgroundColor;
		private Color _foregroundColor;
		private Color _linkColor;
		
		/// <summary>
		/// Applies the colors to existing children and stores them for chips and an input created
		/// later. Chips receive only background and link colors, so they keep the focused shade
		/// they were built with.
		/// </summary>
		public void SetColors(Color background, Color focusedBackground, Color foreground, Color link)
		{
			_backgroundColor = background;
			_focusedBackgroundColor = focusedBackground;
			_foregroundColor = foreground;
			_linkColor = link;
			this.SetFocusableBackground(_backgroundColor, _focusedBackgroundColor);
			if (_textInput != null)
			{
				_textInput.SetBackgroundColor(_backgroundColor);
				_textInput.SetTextColor(_foregroundColor);
			}
			foreach (LinkItem item in _items)
			{
				item.SetColors(_backgroundColor, _linkColor);
			}
		}

		/// <summary>
		/// Size is in pixels (ComplexUnitType.Px). RequestLayout follows because text size changes
		/// chip widths and therefore row wrapping.
		/// </summary>
		public void SetFont(string fontName, TypefaceStyle typefaceStyle, float size)
		{
			_fontName = fontName;
			_typefaceStyle = typefaceStyle;
			_textSize = size;

			foreach (LinkItem item in _items)
			{
				item.SetTextSize(ComplexUnitType.Px, _textSize);
				item.SetTypeface(FontFactory.Get(FontFactory.DefaultVariation, _typefaceStyle, _fontName), _typefaceStyle);
			}

			if (_textInput != null)
			{
				_textInput.SetTextSize(ComplexUnitType.Px, _textSize);
				_textInput.SetTypeface(FontFactory.Get(FontFactory.DefaultVariation, _typefaceStyle, _fontName), _typefaceStyle);
			}

			RequestLayout();
		}

		/// <summary>
		/// Set by the caller; when true, any tap released inside the view asks to start editing
		/// instead of selecting a chip.
		/// </summary>
		public bool IsEmpty { get; set; }

		/// <summary>
		/// Reassigning the delegate makes every chip reformat its text and recompute its color.
		/// </summary>
		public IDetailViewItemDelegate Delegate
		{
			get { return _delegate; }
			set
			{
				_delegate = value;
				foreach (LinkItem item in _items)
				{
					item.Delegate = Delegate;
				}
			}
		}
		#endregion

		#region Public methods

		/// <summary>
		/// Builds a new input with the stored colors, font and padding, hooks its five handlers,
		/// adds it as the last child and focuses it. It then clears chip selection and moves
		/// accessibility focus to the input's virtual id when accessibility is on.
		/// </summary>
		public void StartEdit()
		{
			_textInput = new BackspaceEditText(Context);
			_textInput.SetBackgroundColor(_backgroundColor);
			_textInput.SetTextColor(_foregroundColor);
			_textInput.SetTextSize(ComplexUnitType.Px, _textSize);
			_textInput.SetTypeface(FontFactory.Get(FontFactory.DefaultVariation, _typefaceStyle, _fontName), _typefaceStyle);
			int padding = Platform.Scale(5);
			int paddingVert = Platform.Scale(2);
			_textInput.SetPadding(padding, paddingVert, padding, paddingVert);
			_textInput.SetSingleLine(true);
			_textInput.InputType = InputTypes.ClassText | InputTypes.TextFlagNoSuggestions;
			// ImeFlags.NoExtractUi is cast into ImeAction so both fit in ImeOptions: the keyboard
			// offers a Search key and does not open a full-screen editor.
			_textInput.ImeOptions = ImeAction.Search | (ImeAction)ImeFlags.NoExtractUi;
			_textInput.AfterTextChanged += OnAfterTextChanged;
			_textInput.FocusChange += OnTextInputFocusChange;
			_textInput.BackspacePressed += OnTextInputBackspacePressed;
			_textInput.EditorAction += OnTextInputEditorAction;
			_textInput.Click += OnTextInputClick;

			if (_textInput.ImportantForAccessibility == ImportantForAccessibility.Auto) {
				_textInput.ImportantForAccessibility = ImportantForAccessibility.Yes;
			}

			AddView(_textInput);
			_textInput.RequestFocus();

			// The soft keyboard is shown only in touch mode; with key or trackball navigation the
			// focus request alone is used.
			if (IsInTouchMode)
			{
				var im = (InputMethodManager) _textInput.Context.GetSystemService(Context.InputMethodService);
				im.ShowSoftInput(_textInput, 0);
			}

			RemoveSelection();

			if (this.IsAccessibilityEnabled()) {
				var provider = (LinkEditorAccessibilityNodeProvider)AccessibilityNodeProvider;
				if (provider != null) {
					provider.PerformAction (LinkEditorAccessibilityNodeProvider.IdInput, global::Android.Views.Accessibility.Action.AccessibilityFocus, null);
				}
			}

		}

		/// <summary>
		/// Every handler is unhooked before removal, so the focus loss caused by removing the view
		/// never reaches OnTextInputFocusChange and raises a second finish request.
		/// </summary>
		public void FinishEdit()
		{
			if(_textInput != null)
			{
				_textInput.AfterTextChanged -= OnAfterTextChanged;
				_textInput.FocusChange -= OnTextInputFocusChange;
				_textInput.BackspacePressed -= OnTextInputBackspacePressed;
				_textInput.EditorAction -= OnTextInputEditorAction;
				_textInput.Click -= OnTextInputClick;
				// If this view still records the input as its focused child after the input itself
				// lost focus, the record is cleared before the view is removed.
				if (FocusedChild == _textInput && !_textInput.IsFocused)
				{
					ClearChildFocus(_textInput);
				}
				RemoveView(_textInput);
				_textInput.Dispose();
				_textInput = null;
			}
			RemoveSelection();
		}

		/// <summary>
		/// Returns a rectangle at origin zero with the size of the parent detail item; a picker
		/// item uses LastMeasuredHeight instead of MeasuredHeight. While editing, the top moves
		/// down to the input row; for example, height 120 with the input at top 80 gives Y 80 and
		/// height 40. Outside a NewDetailItem it returns this view's own bounds in parent
		/// coordinates.
		/// </summary>
		public System.Drawing.Rectangle GetVisibleRect()
		{
			NewDetailItem item = Parent as NewDetailItem;
			if (item != null)
			{
				System.Drawing.Rectangle visibleRect = new System.Drawing.Rectangle(item.Left, item.Top, item.Width,
					item is NewDetailItemPicker ? ((NewDetailItemPicker)Parent).LastMeasuredHeight : item.MeasuredHeight);

				visibleRect.Location = System.Drawing.Point.Empty;

				if(_textInput != null)
				{
					int top = _textInput.Top;
					visibleRect.Height -= top;
					visibleRect.Y = top;
				}

				return visibleRect;
			}

			return new System.Drawing.Rectangle(Left, Top, Width, Height);
		}

		#endregion

		#region  Overriden


		/// <summary>
		/// Treats the input as sitting at the bottom of the editor; for example, height 90, input
		/// height 40 and input baseline 28 give 90 - 40 + 28 = 78.
		/// </summary>
		public override int Baseline
		{
			get
			{
				return _textInput != null ? MeasuredHeight - _textInput.MeasuredHeight + _textInput.Baseline : base.Baseline;
			}
		}

		/// <summary>
		/// Chips are measured AtMost the full size and packed into rows; a chip that would overflow
		/// starts a new row, and the height is the sum of the finished rows plus the current row.
		/// The width is always the full spec size, whatever the mode.
		/// </summary>
		protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
		{
			int widthSize = MeasureSpec.GetSize(widthMeasureSpec);
			int heightSize = MeasureSpec.GetSize(heightMeasureSpec);

			int itemWidthMeasureSpec = MeasureSpec.MakeMeasureSpec(widthSize, MeasureSpecMode.AtMost);
			int itemHeightMeasureSpec = MeasureSpec.MakeMeasureSpec(heightSize, MeasureSpecMode.AtMost);
			int w = 0;
			int h = 0;
			int hChild = 0;

			foreach (LinkItem item in _items)
			{
				item.Measure(itemWidthMeasureSpec, itemHeightMeasureSpec);
				int wChild = item.MeasuredWidth;
				if (w + wChild > widthSize)
				{
					w = 0;
					h += hChild;
					hChild = 0;
				}
				hChild = Math.Max(hChild, item.MeasuredHeight);
				w += wChild;
			}

			if (_textInput != null)
			{
				itemWidthMeasureSpec = MeasureSpec.MakeMeasureSpec(widthSize, MeasureSpecMode.AtMost);
				_textInput.Measure(itemWidthMeasureSpec, itemHeightMeasureSpec);
				int wChild = _textInput.MeasuredWidth;
				// Example: width 300 and chips 120 and 150 leave w = 270. An input with natural
				// width 20 has minimum 20, and 270 + 20 fits, so it is re-measured Exactly at 30
				// to fill the row.
				int minWidth = Math.Max(wChild, _minimumInputWidth);
				if (w + minWidth > widthSize)
				{
					// The input goes to a new row and is forced to the full width; the current
					// row's height is added to h first.
					h += hChild;
					hChild = 0;
					itemWidthMeasureSpec = MeasureSpec.MakeMeasureSpec(widthSize, MeasureSpecMode.Exactly);
					_textInput.Measure(itemWidthMeasureSpec, itemHeightMeasureSpec);
					wChild = widthSize;
				}
				else if (wChild < widthSize - w)
				{
					itemWidthMeasureSpec = MeasureSpec.MakeMeasureSpec(widthSize - w, MeasureSpecMode.Exactly);
					_textInput.Measure(itemWidthMeasureSpec, itemHeightMeasureSpec);
				}
				
				hChild = Math.Max(hChild, _textInput.MeasuredHeight);
			}
			// The input row height, or the last chip row height, is added here because rows are
			// only added to h when a wrap happens.
			SetMeasuredDimension(widthSize, h + hChild);
		}

		protected override void OnSizeChanged(int w, int h, int oldw, int oldh)
		{
			base.OnSizeChanged(w, h, oldw, oldh);

			if (h != oldh)
			{
				var handler = HeightChanged;
				if (handler != null)
				{
					handler(this, EventArgs.Empty);
				}
			}
		}

		/// <summary>
		/// Repeats OnMeasure's wrap rule using the measured widths, so positions agree with the
		/// height computed there. Coordinates are relative to this view, and each row starts at x
		/// 0.
		/// </summary>
		protected override void OnLayout(bool changed, int l, int t, int r, int b)
		{
			int x = 0;
			int y = 0;
			int hChild = 0;
			int width = r - l;

			foreach (LinkItem item in _items)
			{
				var child = item;
				var childWidth = child.MeasuredWidth;
				var childHeight = child.MeasuredHeight;
				if (x + childWidth > width)
				{
					x = 0;
					y += hChild;
					hChild = 0;
				}
				child.Layout(x, y, x + childWidth, y + childHeight);
				hChild = Math.Max(hChild, childHeight);
				x += childWidth;
			}
			if (_textInput != null)
			{
				var childWidth = _textInput.MeasuredWidth;
				var childHeight = _textInput.MeasuredHeight;
				// The input was measured to fill either the rest of the row or a full row, so this
				// test wraps exactly when OnMeasure did.
				if (x + childWidth > width)
				{
					x = 0;
					y += hChild;
				}
				_textInput.Layout(x, y, x + childWidth, y + childHeight);
			}
		}

		/// <summary>
		/// Down selects the chip under the finger, unless the finger is inside the chip already
		/// selected. Move keeps that chip selected only while the finger stays inside it. Up inside
		/// the view starts editing when IsEmpty is set. Otherwise it raises LinkSelected when not
		/// editing and the finger is released on the chip, or toggles editing when no chip is
		/// selected. Up outside the view and Cancel clear the selection. Every event returns true.
		/// </summary>
		public override bool OnTouchEvent(MotionEvent e)
		{
			var touchX = (int)e.GetX();
			var touchY = (int)e.GetY();

			MotionEventActions action = e.Action & MotionEventActions.Mask;
			bool handled = true;

			if (action == MotionEventActions.Down)
			{
				if (_selectedItem == null || touchX < _selectedItem.Left || touchX >= _selectedItem.Right || touchY < _selectedItem.Top || touchY >= _selectedItem.Bottom)
				{
					if (_selectedItem != null)
					{
						_selectedItem.DuplicateParentStateEnabled = true;
						_selectedItem.Selected = false;
						_selectedItem = null;
					}

					foreach (LinkItem item in _items)
					{
						if (touchX >= item.Left && touchX < item.Right && touchY >= item.Top && touchY < item.Bottom)
						{
							// Turning off parent-state duplication lets the chip show its own
							// selected colors.
							item.DuplicateParentStateEnabled = false;
							item.Selected = true;
							_selectedItem = item;
						}
					}
				}

				// Down is always consumed so that the Up arrives. When it lands on a chip the parent
				// is also kept from intercepting, so a scroll will not cancel the press.
				if (_selectedItem != null)
				{
					IViewParent parent = Parent;
					if (parent != null)
					{
						parent.RequestDisallowInterceptTouchEvent(true);
					}
				}
			}
			else if (action == MotionEventActions.Move)
			{
				if (_selectedItem != null)
				{
					_selectedItem.Selected = touchX >= _selectedItem.Left && touchX < _selectedItem.Right &&
					                         touchY >= _selectedItem.Top && touchY < _selectedItem.Bottom;
				}
			}
			else if (action == MotionEventActions.Up)
			{
				// Touch coordinates are local, so the view's own bounds are 0 to Width and 0 to
				// Height.
				if (touchX >= 0 && touchX < Width && touchY >= 0 && touchY < Height)
				{
					if (IsEmpty)
					{
						RemoveSelection();
						OnStartOrFinishEditing(true);
					}
					else
					{
						if (_textInput == null && _selectedItem != null && touchX >= _selectedItem.Left && touchX < _selectedItem.Right &&
						    touchY >= _selectedItem.Top && touchY < _selectedItem.Bottom)
						{
							var handler = LinkSelected;
							if (handler != null)
							{
								var args = new ChangedEventArgs
								{
									Text = string.Empty,
									EnterPressed = false,
									Index = _items.IndexOf(_selectedItem),
								};
								handler(this, args);
							}
						}
						else if (_selectedItem == null)
						{
							// With no input this asks to start editing; while editing it passes
							// false, a finish request.
							OnStartOrFinishEditing(_textInput == null);
						}

						// While editing, a chip picked by touch stays selected, so a following
						// backspace in OnTextInputBackspacePressed raises LinkRemoved for it.
						if (_textInput == null)
						{
							RemoveSelection();
						}
					}
				}
				else
				{
					RemoveSelection();
				}
			}
			else if (action == MotionEventActions.Cancel)
			{
				RemoveSelection();
			}
			return handled;
		}

		/// <summary>
		/// When accessibility is on, hit-tests the hover point against the input first and then the
		/// chips to get a virtual id, or -1 if nothing is hit. It sends hover enter and exit events
		/// and moves accessibility focus when the hovered id changes. It returns false without
		/// calling the base implementation.
		/// </summary>
		protected override bool DispatchHoverEvent(MotionEvent e)
		{
			if (this.IsAccessibilityEnabled())
			{
				var hoverX = (int)e.GetX();
				var hoverY = (int)e.GetY();
				int virtualViewId = -1;

				if (_textInput != null && GetViewRect(_textInput).Contains(hoverX, hoverY))
				{
					virtualViewId = LinkEditorAccessibilityNodeProvider.IdInput;
				}
				else
				{
					for (int i = 0; i < _items.Count; i++)
					{
						if (_items[i] != null && GetViewRect(_items[i]).Contains(hoverX, hoverY))
						{
							// Chip i maps to IdFirstItem + i; for example, the third chip (i = 2)
							// gets id 4.
							virtualViewId = LinkEditorAccessibilityNodeProvider.IdFirstItem + i;
							break;
						}
					}
				}

				var provider = (LinkEditorAccessibilityNodeProvider)AccessibilityNodeProvider;
				switch (e.ActionMasked)
				{
					case MotionEventActions.HoverEnter:
						provider.SendAccessibilityEventForVirtualView(virtualViewId, EventTypes.ViewHoverEnter);
						_lastHoveredChildVirtualId = virtualViewId;
						provider.PerformAction(virtualViewId, global::Android.Views.Accessibility.Action.AccessibilityFocus, null);
						break;
					case MotionEventActions.HoverMove:
						if (_lastHoveredChildVirtualId != virtualViewId)
						{
							if (_lastHoveredChildVirtualId != -1)
								provider.SendAccessibilityEventForVirtualView(_lastHoveredChildVirtualId, EventTypes.ViewHoverExit);
							provider.SendAccessibilityEventForVirtualView(virtualViewId, EventTypes.ViewHoverEnter);
							_lastHoveredChildVirtualId = virtualViewId;
							provider.PerformAction(virtualViewId, global::Android.Views.Accessibility.Action.AccessibilityFocus, null);
						}
						break;
					case MotionEventActions.HoverExit:
						provider.SendAccessibilityEventForVirtualView(virtualViewId, EventTypes.ViewHoverExit);
						_lastHoveredChildVirtualId = -1;
						break;
				}
			}
			return false;
		}

		#endregion

		#region Event handling

		/// <summary>
		/// Any non-empty text cancels chip selection, so backspace deletes characters rather than
		/// chips. Listeners get the full text with Index -1.
		/// </summary>
		private void OnAfterTextChanged(object sender, AfterTextChangedEventArgs e)
		{
			string newText = ((EditText)sender).Text;
			if (!string.IsNullOrEmpty(newText))
			{
				RemoveSelection();
			}

			var handler = TextChanged;
			if (handler != null)
			{
				var args = new ChangedEventArgs
				{
					Text = newText,
					EnterPressed = false,
					Index = -1,
				};
				handler(this, args);
			}
		}

		private void OnTextInputFocusChange(object sender, FocusChangeEventArgs e)
		{
			if (!e.HasFocus)
			{
				OnStartOrFinishEditing(false);
			}
		}

		/// <summary>
		/// With no chips and empty text the key is swallowed. Any typed text lets it through as a
		/// normal delete. With chips and empty text, the first press selects the last chip and the
		/// next press raises LinkRemoved for the selected chip. The chip itself stays until Values
		/// is reassigned.
		/// </summary>
		private void OnTextInputBackspacePressed(object sender, CancelEventArgs e)
		{
			if (_items.Count < 1 || sender != _textInput || _textInput.Text.Length > 0)
			{
				if (_items.Count == 0 && _textInput.Text.Length == 0)
				{
					e.Cancel = true;
				}
				return;
			}

			// Backspace press while cursor is at the start of text input
			e.Cancel = true;
			if (_selectedItem != null)
			{
				var handler = LinkRemoved;
				if (handler != null)
				{
					var args = new ChangedEventArgs
					{
						Index = _items.IndexOf(_selectedItem),
					};
					handler(this, args);
				}
			}
			else
			{
				// The last chip is the one just before the input in layout order.
				_selectedItem = _items[_items.Count - 1];
				_selectedItem.DuplicateParentStateEnabled = false;
				_selectedItem.Selected = true;
			}
		}

		/// <summary>
		/// Search, or Enter reported as ImeNull, raises TextChanged with EnterPressed set. If the
		/// listener leaves args.Text empty, the input is cleared. If the input was already empty,
		/// MoveToNextItem is raised, and the keyboard is hidden unless a listener cancels. If it
		/// held text, OnAfterTextChanged is called directly with the cleared input. Without a
		/// TextChanged listener, nothing happens except marking the action handled.
		/// </summary>
		private void OnTextInputEditorAction(object sender, TextView.EditorActionEventArgs e)
		{
			if (e.ActionId == ImeAction.Search || e.ActionId == ImeAction.ImeNull)
			{
				var handler = TextChanged;
				if (handler != null)
				{
					string newText = _textInput.Text;
					var args = new ChangedEventArgs
					{
						Text = newText,
						EnterPressed = true,
						Index = -1,
					};
					handler(this, args);
					if (string.IsNullOrEmpty(args.Text))
					{
						_textInput.Text = string.Empty;
						if (string.IsNullOrEmpty(newText))
						{
							var moveHandler = MoveToNextItem;
							if (moveHandler != null)
							{
								var moveArgs = new CancelEventArgs();
								moveHandler(this, moveArgs);
								if (!moveArgs.Cancel)
								{
									var im = (InputMethodManager) Context.GetSystemService(Context.InputMethodService);
									im.HideSoftInputFromWindow(WindowToken, HideSoftInputFlags.None);
								}
							}
						}
						else
						{
							var afterTextChanged = new AfterTextChangedEventArgs(_textInput.EditableText);
							OnAfterTextChanged(_textInput, afterTextChanged);
						}
					}
				}
				// Marked handled for both action ids, so the editor does not run its own action
				// handling.
				e.Handled = true;
			}
		}

		/// <summary>
		/// Acts only when the input already has focus, and calls RequestScrollToFocusedChild on the
		/// nearest ScrollView ancestor only.
		/// </summary>
		private void OnTextInputClick(object sender, EventArgs e)
		{
			if (_textInput.HasFocus)
			{
				for (IViewParent p = Parent; p != null; p = p.Parent)
				{
					var scrollView = p as ScrollView;
					if (scrollView != null)
					{
						scrollView.RequestScrollToFocusedChild();
						break;
					}
				}
			}
		}

		#endregion

		#region private

		/// <summary>
		/// Reports backspace through BackspacePressed from hardware keys (OnKeyDown), from keys
		/// seen before the IME (OnKeyPreIme) and from soft keyboards through a wrapped input
		/// connection. A listener that sets Cancel swallows the key on every path.
		/// </summary>
		internal class BackspaceEditText : EditText
		{
			/// <summary>
			/// Wraps the connection the base EditText creates; Disposing lets the owner drop its
			/// reference when the wrapper goes away.
			/// </summary>
			private class BackspaceInputConnection : InputConnectionWrapper
			{
				public event EventHandler Disposing;
				public event EventHandler<CancelEventArgs> BackspacePressed;

				public BackspaceInputConnection(IInputConnection target, bool mutable) : base(target, mutable)
				{	
				}

				protected override void Dispose(bool disposing)
				{
					if (disposing)
					{
						var handler = Disposing;
						if (handler != null)
						{
							handler(this, EventArgs.Empty);
						}
					}
					base.Dispose(disposing);
				}

				protected BackspaceInputConnection(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) {
				}

				public override bool DeleteSurroundingText(int beforeLength, int afterLength)
				{
					// Soft keyboards may send backspace as deleting one character before the
					// cursor, so exactly (1, 0) is treated as a backspace press.
					if (beforeLength == 1 && afterLength == 0)
					{
						var handler = BackspacePressed;
						if (handler != null)
						{
							var args = new CancelEventArgs();
							handler(this, args);
							if (args.Cancel)
							{
								return true;
							}
						}
					}
					return base.DeleteSurroundingText(beforeLength, afterLength);
				}

				public override bool SendKeyEvent(KeyEvent e)
				{
					if (e.Action == KeyEventActions.Down && e.KeyCode == Keycode.Del)
					{
						var handler = BackspacePressed;
						if (handler != null)
						{
							var args = new CancelEventArgs();
							handler(this, args);
							if (args.Cancel)
							{
								return true;
							}
						}
					}
					return base.SendKeyEvent(e);
				}
			}

			public event EventHandler<CancelEventArgs> BackspacePressed;
			/// <summary>
			/// Holds the most recent wrapper; it is replaced on every OnCreateInputConnection, and
			/// the old one is unhooked first so its events stop reaching this view.
			/// </summary>
			private BackspaceInputConnection _inputConnection;

			public BackspaceEditText(Context context) : base(context)
			{
				this.RemoveCursorDrawable();
			}

			protected override void Dispose(bool disposing)
			{
				if (disposing)
				{
					if (_inputConnection != null)
					{
						UnhookInputConnection();
					}
				}
				base.Dispose(disposing);
			}

			protected BackspaceEditText(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) {}

			public override IInputConnection OnCreateInputConnection(EditorInfo outAttrs)
			{
				IInputConnection ic = base.OnCreateInputConnection(outAttrs);
				// When the base returns null, no wrapper is made and null is returned.
				if(ic != null)
				{
					if(_inputConnection != null)
					{
						UnhookInputConnection();
					}
					_inputConnection = new BackspaceInputConnection(ic, true /* mutable*/);
					_inputConnection.Disposing += OnInputConnectionDisposing;
					_inputConnection.BackspacePressed += OnInputConnectionBackspacePressed;
					ic = _inputConnection;
				}
				return ic;
			}

			public override bool OnKeyDown(Keycode keyCode, KeyEvent e)
			{
				if (keyCode == Keycode.Del)
				{
					var handler = BackspacePressed;
					if (handler != null)
					{
						var args = new CancelEventArgs();
						handler(this, args);
						if (args.Cancel)
						{
							return true;
						}
					}
				}
				return base.OnKeyDown(keyCode, e);
			}

			public override bool OnKeyPreIme(Keycode keyCode, KeyEvent e)
			{
				if (e.Action == KeyEventActions.Down && keyCode == Keycode.Del)
				{
					var handler = BackspacePressed;
					if (handler != null)
					{
						var args = new CancelEventArgs();
						handler(this, args);
						if (args.Cancel)
						{
							return true;
						}
					}
				}
				return base.OnKeyPreIme(keyCode, e);
			}

			private void UnhookInputConnection()
			{
				_inputConnection.Disposing -= OnInputConnectionDisposing;
				_inputConnection.BackspacePressed -= OnInputConnectionBackspacePressed;
				_inputConnection = null;
			}

			private void OnInputConnectionBackspacePressed(object sender, CancelEventArgs e)
			{
				var handler = BackspacePressed;
				if (handler != null)
				{
					handler(this, e);
				}
			}

			private void OnInputConnectionDisposing(object sender, EventArgs e)
			{
				if (_inputConnection != null)
				{
					UnhookInputConnection();
				}
			}
		}

		/// <summary>
		/// A single-line, ellipsized, underlined chip. Its text comes from the delegate's
		/// FormatValue, or from ToString, or is empty when the value is null. When Selected, its
		/// background takes the text color and its text takes the background color, so selection
		/// shows as inverted colors.
		/// </summary>
		class LinkItem : TextView
		{
			private object _value;
			private Color _backgroundColor;
			private Color _focusedBackgroundColor;
			private Color _textColor;
			private IDetailViewItemDelegate _delegate;

			public LinkItem(Context context) : base(context)
			{
				_backgroundColor = AppColors.FormItemBackground;
				_focusedBackgroundColor = _backgroundColor.LightenOrDarken(0.05f);
				_textColor = AppColors.FormItemLink;
				SetBackground(_backgroundColor, _focusedBackgroundColor, _textColor);
				SetTextColor(_textColor, _backgroundColor);
				
				PaintFlags |= PaintFlags.UnderlineText;
				int padding = Platform.Scale(5);
				int paddingVert = Platform.Scale(2);
				// Padding is on the right only, so chips placed side by side are separated by
				// their right padding.
				SetPadding(0, paddingVert, padding, paddingVert);
				SetSingleLine(true);
				Ellipsize = TextUtils.TruncateAt.End;

				if (ImportantForAccessibility == ImportantForAccessibility.Auto)
				{
					ImportantForAccessibility = ImportantForAccessibility.Yes;
				}
			}

			protected LinkItem(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) {}

			public object Value
			{
				get { return _value; }
				set
				{
					_value = value;
					Text = ObtainText();
					UpdateColors();
				}
			}

			public IDetailViewItemDelegate Delegate
			{
				get { return _delegate; }
				set { _delegate = value; Text = ObtainText(); UpdateColors();}
			}

			public void SetColors(Color background, Color text)
			{
				_backgroundColor = background;
				_textColor = text;
				UpdateColors();
			}

			private void UpdateColors()
			{
				Color textColor = ObtainTextColor();
				SetBackground(_backgroundColor, _focusedBackgroundColor, textColor);
				SetTextColor(textColor, _backgroundColor);
			}

			private void SetBackground(Color bkgColor, Color focusedBkgColor, Color bkgSelColor)
			{
				using (var normal = new ColorDrawable(bkgColor))
				using (var focused = new ColorDrawable(focusedBkgColor))
				using (var selected = new ColorDrawable(bkgSelColor))
				using (StateListDrawable stateListDrawable = new StateListDrawable())
				{
					// A StateListDrawable uses the first matching entry, so selected wins over
					// focused, and the empty state set is the fallback.
					stateListDrawable.AddState(new[] { Android.Resource.Attribute.StateSelected }, selected);
					stateListDrawable.AddState(new[] { Android.Resource.Attribute.StateFocused }, focused);
					stateListDrawable.AddState(new int[] { }, normal);
					Background = stateListDrawable;
				}
			}

			private void SetTextColor(Color color, Color selColor)
			{
				// Same rule as the background: the selected entry comes first, then the default
				// color.
				using (var stateList = new Android.Content.Res.ColorStateList(new[] {new[] { Android.Resource.Attribute.StateSelected }, new int[] { }}, new int[]{selColor, color}))
				{
					SetTextColor(stateList);
				}
			}

			private string ObtainText()
			{
				object value = Value;
				string text = null;
				if (Delegate != null)
				{
					text = Delegate.FormatValue(value);
				}
				else if (value != null)
				{
					text = value.ToString();
				}
				if (text == null)
				{
					text = string.Empty;
				}
				return text;
			}

			/// <summary>
			/// An IDetailViewItemDelegate2 may choose a color per value; a result of 0 falls back
			/// to _textColor.
			/// </summary>
			private Color ObtainTextColor()
			{
				if (Delegate is IDetailViewItemDelegate2)
				{
					int color = ((IDetailViewItemDelegate2)Delegate).GetTextColor(Value);
					if (color != 0)
					{
						return new Color(color);
					}
				}
				return _textColor;
			}
		}

		private void OnStartOrFinishEditing(bool start)
		{
			var handler = StartOrFinishEditing;
			if (handler != null)
			{
				var args = new StartFinishEditingEventArgs()
				{
					StartEditing = start,
				};
				handler(this, args);
			}
		}

		/// <summary>
		/// Restores parent-state duplication so the chip again mirrors the editor's pressed and
		/// focused state.
		/// </summary>
		private void RemoveSelection()
		{
			if (_selectedItem != null)
			{
				_selectedItem.DuplicateParentStateEnabled = true;
				_selectedItem.Selected = false;
				_selectedItem = null;
			}
		}

		/// <summary>
		/// Bounds in this view's coordinates, the same space as the hover coordinates they are
		/// tested against.
		/// </summary>
		private static System.Drawing.Rectangle GetViewRect(View view)
		{
			return new System.Drawing.Rectangle(view.Left, view.Top, view.Width, view.Height);
		}

		/// <summary>
		/// At most one chip is selected at a time, and that chip has parent-state duplication
		/// turned off.
		/// </summary>
		private LinkItem _selectedItem;
		#endregion

		/// <summary>
		/// -1 means no child is hovered.
		/// </summary>
		int _lastHoveredChildVirtualId;
		LinkEditorAccessibilityNodeProvider _accessibilityNodeProvider;
		/// <summary>
		/// Created on first use and cached. After Dispose, the base provider is returned so a new
		/// provider is never created during teardown.
		/// </summary>
		public override AccessibilityNodeProvider AccessibilityNodeProvider
		{
			get
			{
				if (_disposed) {
					return base.AccessibilityNodeProvider;
				}
				if (_accessibilityNodeProvider == null) {
					_accessibilityNodeProvider = new LinkEditorAccessibilityNodeProvider (this);
				}
				return _accessibilityNodeProvider;
			}
		}
		bool _disposed;

		/// <summary>
		/// Exposes the editor as HostViewId, the input as IdInput and chip i as IdFirstItem + i.
		/// Only one virtual id at a time is recorded as accessibility-focused.
		/// </summary>
		class LinkEditorAccessibilityNodeProvider : AccessibilityNodeProvider
		{
			protected override void Dispose(bool disposing) {
				if (disposing) {
					_editor = null;
					if (_tmpRect != null) {
						_tmpRect.Dispose ();
						_tmpRect = null;
					}
				}
				base.Dispose(disposing);
			}
			/// <summary>
			/// Marks that no virtual view holds accessibility focus.
			/// </summary>
			private const int Undefined = int.MinValue;

			public const int IdInput = 1;

			public const int IdFirstItem = 2;

			private LinkEditor _editor;

			private int _accessibilityFocusedView;

			private Rect _tmpRect;
			private bool _updateTreeLater;

			public LinkEditorAccessibilityNodeProvider(LinkEditor editor)
			{
				this._editor = editor;
				this._accessibilityFocusedView = Undefined;
				this._tmpRect = new Rect();
			}

			/// <summary>
			/// Ids outside the host, input and chip ranges go to the base implementation.
			/// </summary>
			public override AccessibilityNodeInfo CreateAccessibilityNodeInfo(int virtualViewId)
			{
				if (virtualViewId == HostViewId)
				{
					return this.CreateAccessibilityNodeInfoForLinkEditor();
				}
				else if (virtualViewId == IdInput)
				{
					return this.CreateAccessibilityNodeInfoForInputText(virtualViewId);
				}
				else if ((virtualViewId >= IdFirstItem) && (virtualViewId < _editor._items.Count + IdFirstItem))
				{
					return this.CreateAccessibilityNodeInfoForItem(virtualViewId);
				}

				return base.CreateAccessibilityNodeInfo(virtualViewId);
			}

			/// <summary>
			/// On the host this only toggles accessibility focus. On the input it also handles real
			/// input focus and forwards other actions to the EditText. On a chip it forwards other
			/// actions to the chip. A request that matches the current state returns false.
			/// </summary>
			public override bool PerformAction(int virtualViewId, global::Android.Views.Accessibility.Action action, global::Android.OS.Bundle arguments)
			{
				if (virtualViewId == HostViewId) {
					if (action == global::Android.Views.Accessibility.Action.AccessibilityFocus) {
						if (this._accessibilityFocusedView == virtualViewId)
							return false;
						this._accessibilityFocusedView = virtualViewId;
						this._editor.PerformAccessibilityAction (global::Android.Views.Accessibility.Action.AccessibilityFocus, null);
						return true;
					} else if (action == global::Android.Views.Accessibility.Action.ClearAccessibilityFocus) {
						if (this._accessibilityFocusedView == virtualViewId) {
							this._accessibilityFocusedView = Undefined;
							this._editor.PerformAccessibilityAction (global::Android.Views.Accessibility.Action.ClearAccessibilityFocus, null);
						}
						return false;
					}
				} else if (virtualViewId == IdInput) {
					if (action == global::Android.Views.Accessibility.Action.Focus) {
						if (this._editor.Enabled && (this._editor._textInput != null) && (this._editor._textInput.IsFocused == false))
							return this._editor._textInput.RequestFocus ();
					} else if (action == global::Android.Views.Accessibility.Action.ClearFocus) {
						if (this._editor.Enabled && (this._editor._textInput != null) && (this._editor._textInput.IsFocused == true)) {
							this._editor._textInput.ClearFocus ();
							return true;
						}
					} else if (action == global::Android.Views.Accessibility.Action.AccessibilityFocus) {
						if (this._accessibilityFocusedView != virtualViewId) {
							this._accessibilityFocusedView = virtualViewId;
							this.SendAccessibilityEventForVirtualView (virtualViewId, EventTypes.ViewAccessibilityFocused);
							if (this._editor._textInput != null)
								this._editor._textInput.Invalidate ();
							return true;
						}
					} else if (action == global::Android.Views.Accessibility.Action.ClearAccessibilityFocus) {
						if (this._accessibilityFocusedView == virtualViewId) {
							this._accessibilityFocusedView = Undefined;
							this.SendAccessibilityEventForVirtualView (virtualViewId, EventTypes.ViewAccessibilityFocusCleared);
							if (this._editor._textInput != null)
								this._editor._textInput.Invalidate ();
							return true;
						}
					} else if (this._editor._textInput != null) {
						return this._editor._textInput.PerformAccessibilityAction (action, arguments);
					}
					return false;
				} else if ((virtualViewId >= IdFirstItem) && (virtualViewId < this._editor._items.Count + IdFirstItem)) {
					var item = this._editor._items[virtualViewId - IdFirstItem];
					if (action == global::Android.Views.Accessibility.Action.AccessibilityFocus) {
						if (this._accessibilityFocusedView != virtualViewId) {
							this._accessibilityFocusedView = virtualViewId;
							this.SendAccessibilityEventForVirtualView (virtualViewId, EventTypes.ViewAccessibilityFocused);
							if (item != null)
								item.Invalidate ();
							return true;
						}
					} else if (action == global::Android.Views.Accessibility.Action.ClearAccessibilityFocus) {
						if (this._accessibilityFocusedView == virtualViewId) {
							this._accessibilityFocusedView = Undefined;
							this.SendAccessibilityEventForVirtualView (virtualViewId, EventTypes.ViewAccessibilityFocusCleared);
							if (item != null)
								item.Invalidate ();
							return true;
						}
					} else if (item != null) {
						return item.PerformAccessibilityAction (action, arguments);
					}
					return false;
				}

				return base.PerformAction (virtualViewId, action, arguments);
			}

			/// <summary>
			/// Builds the event from the real child's content, gives it the editor plus the virtual
			/// id as its source and sends it through the parent. Nothing is sent when the editor is
			/// detached or accessibility is off.
			/// </summary>
			public void SendAccessibilityEventForVirtualView(int virtualViewId, EventTypes eventType)
			{
				var parent = this._editor.Parent;
				if (parent != null && this._editor.IsAccessibilityEnabled()) {
					if (virtualViewId == IdInput &&  this._editor._textInput != null) {
						var e = AccessibilityEvent.Obtain(eventType);
						this._editor._textInput.OnInitializeAccessibilityEvent(e);
						this._editor._textInput.OnPopulateAccessibilityEvent(e);
						e.SetSource(this._editor, IdInput);
						parent.RequestSendAccessibilityEvent(this._editor, e);
					} else if ((virtualViewId >= IdFirstItem) && (virtualViewId < this._editor._items.Count + IdFirstItem)) {
						var item = this._editor._items[virtualViewId - IdFirstItem];
						if (item != null) {
							var e = AccessibilityEvent.Obtain(eventType);
							item.OnInitializeAccessibilityEvent(e);
							item.OnPopulateAccessibilityEvent(e);
							e.SetSource(this._editor, virtualViewId);
							parent.RequestSendAccessibilityEvent(this._editor, e);
						}
					}
				}
			}

			/// <summary>
			/// Returns null when not editing, since the input does not exist.
			/// </summary>
			private AccessibilityNodeInfo CreateAccessibilityNodeInfoForInputText(int virtualViewId)
			{
				if (this._editor._textInput == null) {
					return null;
				}
				var node = this._editor._textInput.CreateAccessibilityNodeInfo();
				node.VisibleToUser = true;
				node.SetSource(this._editor, virtualViewId);
				if (this._accessibilityFocusedView != virtualViewId) {
					node.AddAction(global::Android.Views.Accessibility.Action.AccessibilityFocus);
				}
				if (this._accessibilityFocusedView == virtualViewId) {
					node.AddAction(global::Android.Views.Accessibility.Action.ClearAccessibilityFocus);
				}

				return node;
			}

			/// <summary>
			/// The node is copied from the real chip and marked clickable, so services can activate
			/// it.
			/// </summary>
			private AccessibilityNodeInfo CreateAccessibilityNodeInfoForItem(int virtualViewId)
			{
				var item = this._editor._items[virtualViewId - IdFirstItem];
				if (item == null) {
					return null;
				}
				var node = item.CreateAccessibilityNodeInfo();
				node.Clickable = true;
				node.VisibleToUser = true;
				node.SetSource(this._editor, virtualViewId);
				if (this._accessibilityFocusedView != virtualViewId) {
					node.AddAction(global::Android.Views.Accessibility.Action.AccessibilityFocus);
				}
				if (this._accessibilityFocusedView == virtualViewId) {
					node.AddAction(global::Android.Views.Accessibility.Action.ClearAccessibilityFocus);
				}

				return node;
			}

			/// <summary>
			/// The host text joins the chip texts, each followed by a space, for example "a b ".
			/// Children are listed as chip ids in order and then the input id when editing.
			/// </summary>
			private AccessibilityNodeInfo CreateAccessibilityNodeInfoForLinkEditor()
			{
				var node = AccessibilityNodeInfo.Obtain();
				node.ClassName = _editor.Class.Name;
				node.PackageName = _editor.Context.PackageName;
				node.SetSource(_editor);
				string text = string.Empty;
				foreach (var item in this._editor._items)
				{
					text += (item.Text ?? string.Empty) + " ";
				}

				node.Text = text;
				for (int i = 0; i < this._editor._items.Count; i++) {
					node.AddChild(_editor, (IdFirstItem + i));
				}
				if (this._editor._textInput != null) {
					node.AddChild(_editor, IdInput);
				}
				node.SetParent((View)_editor.ParentForAccessibility);
				node.Enabled = this._editor.Enabled;

				int scrollX = _editor.ScrollX;
				int scrollY = _editor.ScrollY;
				// _tmpRect is reused: first it holds the bounds in the parent, from the scroll
				// offset and size, and then it is shifted by the screen location to give the
				// screen bounds.
				_tmpRect.Set(scrollX, scrollY, scrollX + _editor.Width, scrollY + _editor.Height);
				node.SetBoundsInParent(_tmpRect);

				node.VisibleToUser = true;

				int[] screenLoc = new int[2];
				_editor.GetLocationOnScreen(screenLoc);
				_tmpRect.Offset(screenLoc[0], screenLoc[1]);
				node.SetBoundsInScreen(_tmpRect);
				if (_accessibilityFocusedView != HostViewId) {
					node.AddAction(global::Android.Views.Accessibility.Action.AccessibilityFocus);
				}
				if (_accessibilityFocusedView == HostViewId) {
					node.AddAction(global::Android.Views.Accessibility.Action.ClearAccessibilityFocus);
				}
				return node;
			}
		}
	}
}
