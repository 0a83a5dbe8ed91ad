/*
 * A custom Android view draws a row of equal-width segments from an IPickerDataSource and lets the
 * user pick one by touch, D-pad or accessibility actions. The DataSource, SelectedIndex and
 * Selectable setters call Reload, which rebuilds the _indices cache of labels and images and
 * repaints. OnDraw, hit testing and the measured height read that cache. When Selectable is false,
 * only the current selection is cached and drawn as one full-width segment. Selection changes go
 * through SetSelectedIndex, which clamps the index and can raise SelectedIndexChanged. A nested
 * node provider exposes each segment as a virtual button with id index + 1, and the host view as
 * id -1.
 */
using System;
using System.Drawing;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Views.Accessibility;
using Android.Widget;
using Java.Interop;
using Renvaren.Controls.PickerControl;
using Color = Android.Graphics.Color;
using Rect = Android.Graphics.Rect;
using RectF = Android.Graphics.RectF;

namespace Renvaren.UI.MonoDroid.NewDetailView
{
	public class SegmentedPicker : View
	{
		private IPickerDataSource _dataSource;
		/// <summary>
		/// Starts at 0 and is only changed through SetSelectedIndex, which clamps it to the data
		/// source's range.
		/// </summary>
		private int _selectedIndex;
		private bool _selectable;
		/// <summary>
		/// Full font height, recomputed by UpdateTextHeight whenever SetFont runs; used for the
		/// measured height and for vertical text placement.
		/// </summary>
		private int _textHeight;
		private int _maxImageHeight;
		/// <summary>
		/// Padding added on every side of an image, both when measuring and when drawing.
		/// </summary>
		private int _imgBorder;
		private Paint _paint;
		/// <summary>
		/// The selected segment is filled with the foreground color, and its label and image are
		/// drawn in this background color, so the two swap roles there.
		/// </summary>
		private int _backgroundColor;
		private int _foregroundColor;
		/// <summary>
		/// Both rects are reused by every PickerHelper.DrawItem call, so drawing allocates no
		/// rects.
		/// </summary>
		private Rect _imgSrcRect;
		private Rect _imgDstRect;
		/// <summary>
		/// Rounded outline of the whole view, rebuilt in OnSizeChanged; when Selectable it is
		/// stroked and then used as the clip for the segment fills.
		/// </summary>
		private Android.Graphics.Path _border;
		/// <summary>
		/// Segment under the last Down event, or -1 after Cancel; Up only selects when it lands on
		/// this same segment.
		/// </summary>
		private int _touchedIndex;
		/// <summary>
		/// Null when there is no data source; otherwise one entry per item when Selectable, or a
		/// single entry for the selected item.
		/// </summary>
		private PickerCacheValue[] _indices;
		/// <summary>
		/// Set at the start of Dispose so that the AccessibilityNodeProvider getter stops handing
		/// out or creating the nested provider.
		/// </summary>
		private bool _disposed;

		private SegmentedPickerAccessibilityNodeProvider _accessibilityNodeProvider;
		/// <summary>
		/// Virtual id of the segment last reported as hovered, reset to -1 on HoverExit.
		/// </summary>
		private int _lastHoveredChildVirtualId;

		public SegmentedPicker(Context context)
			: base(context)
		{
			SetBackgroundColor(Design.AppColors.FormItemBackground);

			// Draws into a software layer; OnDraw clips to a Path, which older
			// hardware-accelerated canvases did not support.
			SetLayerType(LayerType.Software, null);

			_maxImageHeight = Platform.Scale(150);
			_imgBorder = Platform.Scale(2);

			_paint = new Paint();
			_paint.AntiAlias = true;
			_paint.TextAlign = Paint.Align.Center;
			_paint.SetStyle(Paint.Style.FillAndStroke);
			SetForegroundColor((int)Design.AppColors.FormItemForeground);
			// A null font name with a scaled size of 16; this also sets _textHeight and requests
			// layout.
			SetFont(null, Platform.Scale(16));

			_imgSrcRect = new Rect();
			_imgDstRect = new Rect();

			_border = new Android.Graphics.Path();

			_touchedIndex = -1;

			// Makes the view reachable by accessibility services unless the caller has already
			// chosen a setting.
			if (ImportantForAccessibility == ImportantForAccessibility.Auto)
				ImportantForAccessibility = ImportantForAccessibility.Yes;
		}

		/// <summary>
		/// Used by the runtime to wrap an existing Java object; no fields are set here, which is
		/// why the drawing and font members check _paint for null.
		/// </summary>
		protected SegmentedPicker(IntPtr javaReference, JniHandleOwnership transfer)
			: base(javaReference, transfer)
		{
		}

		/// <summary>
		/// Managed wrappers are released only when disposing is true, but _disposed is marked on
		/// both paths.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			_disposed = true;
			if (disposing)
			{
				if (_paint != null)
				{
					_paint.Dispose();
					_paint = null;
				}
				if (_imgSrcRect != null)
				{
					_imgSrcRect.Dispose();
					_imgSrcRect = null;
				}
				if (_imgDstRect != null)
				{
					_imgDstRect.Dispose();
					_imgDstRect = null;
				}
				if (_border != null)
				{
					_border.Dispose();
					_border = null;
				}
				if (_accessibilityNodeProvider != null)
				{
					_accessibilityNodeProvider.Dispose();
					_accessibilityNodeProvider = null;
				}
			}
			base.Dispose(disposing);
		}

		public event EventHandler<SelectedIndexChangedEventArgs> SelectedIndexChanged;

		/// <summary>
		/// Every assignment rebuilds the cache, even when the same source is assigned again.
		/// </summary>
		public IPickerDataSource DataSource
		{
			get { return _dataSource; }
			set
			{
				_dataSource = value;
				Reload();
			}
		}

		/// <summary>
		/// Setting does not raise SelectedIndexChanged, and the stored value is clamped: with 3
		/// items, assigning 7 stores 2.
		/// </summary>
		public int SelectedIndex
		{
			get { return _selectedIndex; }
			set
			{
				if (_selectedIndex != value)
				{
					SetSelectedIndex(value, false);
					Reload();
				}
			}
		}


		/// <summary>
		/// Alignment only affects drawing, so a repaint is enough and the cache stays as it is.
		/// </summary>
		public Paint.Align TextAlignment
		{
			get { return _paint.TextAlign; }
			set
			{
				if (_paint.TextAlign != value)
				{
					_paint.TextAlign = value;
					Invalidate();
				}
			}
		}

		/// <summary>
		/// Changing this neither reloads nor requests layout; the new style is used at the next
		/// measure or draw.
		/// </summary>
		public ComboBoxImageAlignment ImageStyle { get; set; }

		/// <summary>
		/// Switching the mode changes how many entries are cached, so the cache is rebuilt.
		/// </summary>
		public bool Selectable
		{
			get { return _selectable; }
			set
			{
				if (_selectable != value)
				{
					_selectable = value;
					Reload();
				}
			}
		}

		/// <summary>
		/// Images already in the cache keep the tint of the old color until the next Reload.
		/// </summary>
		public void SetForegroundColor(int color)
		{
			if (_foregroundColor != color)
			{
				_foregroundColor = color;
				if (_paint != null)
				{
					_paint.Color = new Color(color);
					Invalidate();
				}
			}
		}

		/// <summary>
		/// The text size feeds _textHeight and the measured height, hence the layout request.
		/// </summary>
		public void SetFont(string fontName, float size)
		{
			if (_paint != null)
			{
				_paint.SetTypeface(FontFactory.Get(FontFactory.DefaultVariation, TypefaceStyle.Normal,
					fontName));
				_paint.TextSize = size;
				UpdateTextHeight();
				RequestLayout();
			}
		}
		public void Reload()
		{
			InitializeIndices();
			Invalidate();
		}

		/// <summary>
		/// The color is kept as an int so that SolidColor, OnDraw and the tinting of the selected
		/// image can reuse it.
		/// </summary>
		public override void SetBackgroundColor(Color color)
		{
			_backgroundColor = (int)color;
			base.SetBackgroundColor(color);
		}

		/// <summary>
		/// Width is taken from the spec as is. Height is only shrunk in AtMost mode, to the text
		/// height plus the first image found; other modes keep the spec's height. For example, with
		/// a text height of 20, Top style and an image scaled to 40 px with a border of 2, the
		/// height is 20 + 44 = 64, capped by the spec.
		/// </summary>
		protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
		{
			var width = MeasureSpec.GetSize(widthMeasureSpec);
			var heightMode = MeasureSpec.GetMode(heightMeasureSpec);
			var height = MeasureSpec.GetSize(heightMeasureSpec);

			if (heightMode == MeasureSpecMode.AtMost)
			{
				var calcHeight = _textHeight;
				var source = DataSource;
				if (ImageStyle != ComboBoxImageAlignment.None && source != null)
				{
					// A 600 px width with 3 cached segments gives 100 px; without cached segments,
					// half the full width is used.
					var maxWidth = width / (2 * (_indices != null && _indices.Length != 0 ? _indices.Length : 1)); //max image width is half the segment
					var itemCount = source.GetCount(this);
					for (int i = 0; i < itemCount; i++)
					{
						var image = source.GetImage(this, i, _foregroundColor);
						if (image != null)
						{
							var imageSize = PickerHelper.AdjustImageSize(image.Width, image.Height, maxWidth, _maxImageHeight);
							imageSize.Width += 2 * _imgBorder;
							imageSize.Height += 2 * _imgBorder;
							switch (ImageStyle)
							{
								case ComboBoxImageAlignment.Top:
								case ComboBoxImageAlignment.Bottom:
									calcHeight += imageSize.Height;
									break;
								case ComboBoxImageAlignment.Left:
								case ComboBoxImageAlignment.Right:
									// An image beside the text needs only the taller of the two.
									calcHeight = Math.Max(calcHeight, imageSize.Height);
									break;
								case ComboBoxImageAlignment.Absolute:
									//absolute means only image, no text
									calcHeight = imageSize.Height;
									break;
							}
							// Leaves the loop after the first non-null image, so only that image
							// sizes the view.
							break;
						}
					}
				}
				height = Math.Min(height, calcHeight);
			}

			SetMeasuredDimension(width, height);
		}
		protected override void OnSizeChanged(int w, int h, int oldw, int oldh)
		{
			base.OnSizeChanged(w, h, oldw, oldh);

			// The path is recreated if Dispose has already released it.
			if (_border == null)
				_border = new Android.Graphics.Path();
			_border.Reset();

			using (var rect = new RectF(0, 0, w, h))
			{
				var radius = Platform.Scale(5);
				_border.AddRoundRect(rect, radius, radius, Android.Graphics.Path.Direction.Cw);
			}
		}

		/// <summary>
		/// Returns false when disabled or not selectable so the touch goes elsewhere; otherwise it
		/// consumes every event.
		/// </summary>
		public override bool OnTouchEvent(MotionEvent e)
		{
			if (!Enabled || !Selectable)
				return false;

			switch (e.ActionMasked)
			{
				case MotionEventActions.Down:
					_touchedIndex = GetIndexFromXPos((int)e.GetX());
					break;
				case MotionEventActions.Up:
					int index = GetIndexFromXPos((int)e.GetX());
					// A press that is dragged onto another segment selects nothing. Because of
					// integer division, with a width of 100 and 3 segments, x = 99 gives index 3,
					// which SetSelectedIndex clamps to 2.
					if (index == _touchedIndex && index != SelectedIndex)
					{
						SetSelectedIndex(index, true);
						Reload();
					}
					break;
				case MotionEventActions.Cancel:
					_touchedIndex = -1;
					break;
			}
			return true;
		}
		/// <summary>
		/// Segment width is Width / count in integer pixels. When Selectable, the border is stroked
		/// and used as a clip, the selected segment is filled, and dividers are drawn at the right
		/// edge of the other segments except the last. A second pass then draws every label and
		/// image.
		/// </summary>
		protected override void OnDraw(Canvas canvas)
		{
			if (_paint != null && _indices != null && _indices.Length != 0)
			{
				var selectedColor = new Color(_foregroundColor);
				var deselectedColor = new Color(_backgroundColor);

				int count = _indices.Length;
				int w = Width / count;
				var x = 0f;
				var y = 0f;
				var h = Height;
				// Saving the clip lets RestoreToCount remove the ClipPath applied to the border.
				int old = canvas.Save(SaveFlags.Clip);
				if (Selectable)
				{
					var savedStyle = _paint.GetStyle();
					_paint.Color = selectedColor;
					_paint.SetStyle(Paint.Style.Stroke);
					canvas.DrawPath(_border, _paint);
					canvas.ClipPath(_border);
					_paint.SetStyle(Paint.Style.FillAndStroke);

					for (var i = 0; i < count; i++)
					{
						var xx = x + w;
						if (i == SelectedIndex)
							canvas.DrawRect(x, 0, xx, h, _paint);
						else if (i < count - 1)
							canvas.DrawLine(xx, 0, xx, h, _paint);
						x += w;
					}
					// Restores the style saved before the border stroke, since the shared paint is
					// used again for text.
					_paint.SetStyle(savedStyle);
					// Content is drawn from the left edge again in the second pass.
					x = 0;
				}

				var imgStyle = ImageStyle;
				float dy = 0;
				if (imgStyle != ComboBoxImageAlignment.Absolute)
				{
					var fm = _paint.GetFontMetrics();
					// Baseline offset that centres the ascent-to-descent box within _textHeight: a
					// height of 22, ascent -15 and descent 4 give (22 - 4 - 15) / 2 + 15 = 16.5.
					// Absolute style has no text, so the offset stays 0.
					dy = (_textHeight - fm.Descent + fm.Ascent) / 2f - fm.Ascent;
				}

				for (var i = 0; i < count; i++)
				{
					var indexValue = _indices[i];

					// Only a selected segment in selectable mode uses the background color; the
					// single segment of the non-selectable mode uses the foreground color.
					_paint.Color = Selectable && SelectedIndex == i ? deselectedColor : selectedColor;
					PickerHelper.DrawItem(canvas, x, y, w, h, indexValue.Label, _textHeight, dy, indexValue.Image, 
						imgStyle, _maxImageHeight, _imgBorder, _paint, _imgSrcRect, _imgDstRect);
					
					x += w;
				}
				canvas.RestoreToCount(old);
			}
		}

		/// <summary>
		/// Reports the color stored by SetBackgroundColor as this view's solid background.
		/// </summary>
		public override int SolidColor
		{
			get { return _backgroundColor; }
		}

		/// <summary>
		/// Left and right move the selection by one with notification. Key presses with modifiers,
		/// presses at either end and all other keys return false so they propagate.
		/// </summary>
		public override bool OnKeyDown(Keycode keyCode, KeyEvent e)
		{
			if (!Enabled || !Selectable)
				return false;

			if (!e.HasNoModifiers)
				return false;

			if (keyCode == Keycode.DpadLeft)
			{
				var newIndex = SelectedIndex - 1;
				if (newIndex >= 0)
				{
					SetSelectedIndex(newIndex, true);
					Reload();
					return true;
				}
				return false;
			}

			if (keyCode == Keycode.DpadRight)
			{
				var newIndex = SelectedIndex + 1;
				if (newIndex < (DataSource != null ? DataSource.GetCount(this) : 0))
				{
					SetSelectedIndex(newIndex, true);
					Reload();
					return true;
				}
				return false;
			}

			return false;
		}

		/// <summary>
		/// Maps the hover position to a virtual id, index + 1; with no cached segments the index is
		/// -1, giving id 0. The method returns false on every path.
		/// </summary>
		protected override bool DispatchHoverEvent(MotionEvent e)
		{
			if (this.IsAccessibilityEnabled())
			{
				var provider = (SegmentedPickerAccessibilityNodeProvider)AccessibilityNodeProvider;
				if (provider != null)
				{
					int virtualViewId = GetIndexFromXPos((int)e.GetX()) + 1;

					switch (e.ActionMasked)
					{
						case MotionEventActions.HoverEnter:
							provider.SendAccessibilityEventForVirtualView(virtualViewId, EventTypes.ViewHoverEnter);
							_lastHoveredChildVirtualId = virtualViewId;
							provider.PerformAction(virtualViewId, Android.Views.Accessibility.Action.AccessibilityFocus, null);
							break;
						case MotionEventActions.HoverMove:
							// Events are sent only when the pointer crosses into a different
							// segment while a hover is in progress.
							if (_lastHoveredChildVirtualId != virtualViewId && _lastHoveredChildVirtualId != -1)
							{
								provider.SendAccessibilityEventForVirtualView(_lastHoveredChildVirtualId, EventTypes.ViewHoverExit);
								provider.SendAccessibilityEventForVirtualView(virtualViewId, EventTypes.ViewHoverEnter);
								_lastHoveredChildVirtualId = virtualViewId;
								provider.PerformAction(virtualViewId, Android.Views.Accessibility.Action.AccessibilityFocus, null);
							}
							break;
						case MotionEventActions.HoverExit:
							provider.SendAccessibilityEventForVirtualView(virtualViewId, EventTypes.ViewHoverExit);
							_lastHoveredChildVirtualId = -1;
							break;
					}
				}

			}

			return false;
		}

		/// <summary>
		/// The comparison happens before clamping. The result is clamped to [0, count - 1], or to 0
		/// without a source; with a source of 0 items the upper bound is -1, so the index becomes
		/// -1.
		/// </summary>
		private void SetSelectedIndex(int index, bool notifyChange)
		{
			if (_selectedIndex != index)
			{
				index = Math.Max(index, 0);
				index = Math.Min(index, DataSource != null ? DataSource.GetCount(this) - 1 : 0);

				int oldIndex = _selectedIndex;
				_selectedIndex = index;
				if (notifyChange)
				{
					var handler = SelectedIndexChanged;
					if (handler != null)
					{
						var args = new SelectedIndexChangedEventArgs
						{
							OldIndex = oldIndex,
							NewIndex = _selectedIndex
						};
						handler(this, args);
					}
				}
			}
		}

		/// <summary>
		/// Returns -1 without cached segments. The upper end is not clamped, and negative x values
		/// truncate toward zero.
		/// </summary>
		private int GetIndexFromXPos(int x)
		{
			var index = -1;
			if (_indices != null && _indices.Length != 0)
			{
				var w = Width / _indices.Length;
				index = x / w;
			}
			return index;
		}

		/// <summary>
		/// Entries are filled in place on the new array. In selectable mode, the entry at the
		/// selected position gets its image tinted with the background color, matching the swapped
		/// colors in OnDraw.
		/// </summary>
		private void InitializeIndices()
		{
			if (DataSource == null)
				_indices = null;
			else
			{
				_indices = new PickerCacheValue[Selectable ? DataSource.GetCount(this) : 1];
				for (int i = 0; i < _indices.Length; i++)
				{
					var index = Selectable ? i : SelectedIndex;
					_indices[i].Index = index;
					_indices[i].Label = GetLabel(index);
					_indices[i].Image = GetImage(index, Selectable && i == SelectedIndex);
				}
			}
		}

		private string GetLabel(int index)
		{
			return DataSource != null ? DataSource.GetText(this, index) : null;
		}

		private Bitmap GetImage(int index, bool selected)
		{
			return DataSource != null ? DataSource.GetImage(this, index, selected ? _backgroundColor : _foregroundColor) : null;
		}

		/// <summary>
		/// Asks the data source every time rather than reading the cache, so it counts all items
		/// even when only one is cached.
		/// </summary>
		private int Count
		{
			get { return DataSource != null ? DataSource.GetCount(this) : 0; }
		}

		private void UpdateTextHeight()
		{
			var fm = _paint.GetFontMetrics();
			// Bottom - Top covers the full font extent, and rounding up keeps glyphs from being
			// cut: -18.2 and 4.9 give 23.1, stored as 24.
			_textHeight = (int)Math.Ceiling(fm.Bottom - fm.Top);
		}

		public override void OnInitializeAccessibilityNodeInfo(AccessibilityNodeInfo info)
		{
			base.OnInitializeAccessibilityNodeInfo(info);
			// The host node speaks the label of the current selection.
			info.Text = GetLabel(SelectedIndex);
		}

		/// <summary>
		/// Gets the AccessibilityNodeProvier associated with this View. Provides 
		/// support for the accessibility APIs on Jelly Bean and higher.
		/// </summary>
		public override AccessibilityNodeProvider AccessibilityNodeProvider
		{
			// A custom provider exists only while the view is selectable and not disposed; it is
			// created once and then reused.
			get
			{
				if (_disposed || !Selectable)
				{
					return base.AccessibilityNodeProvider;
				}

				if (_accessibilityNodeProvider == null)
				{
					_accessibilityNodeProvider = new SegmentedPickerAccessibilityNodeProvider(this);
				}

				return _accessibilityNodeProvider;
			}
		}

		/// <summary>
		/// Id -1 is the host and ids 1..Count are the segments. The provider tracks one focused
		/// virtual id, with Undefined meaning none.
		/// </summary>
		private class SegmentedPickerAccessibilityNodeProvider : AccessibilityNodeProvider
		{
			private const int Undefined = int.MinValue;
			private const int HostId = -1;
			private SegmentedPicker _picker;
			private int _accessibilityFocusedView;
			private Rect _tmpRect;

			public SegmentedPickerAccessibilityNodeProvider(SegmentedPicker picker)
			{
				_picker = picker;
				_accessibilityFocusedView = Undefined;
				_tmpRect = new Rect();
			}

			protected override void Dispose(bool disposing)
			{
				if (disposing)
				{
					_picker = null;
					if (_tmpRect != null)
					{
						_tmpRect.Dispose();
						_tmpRect = null;
					}
				}
				base.Dispose(disposing);
			}

			public override AccessibilityNodeInfo CreateAccessibilityNodeInfo(int virtualViewId)
			{
				// According to the docs we have two cases in which we need to 
				// [1] create a node for the host
				// [2] create a node for the views laid out in this one
				// All other values passed by the system are invalid.
				if (virtualViewId == HostId)
				{
					return CreateAccessibilityNodeInfoForPicker();
				}
				else if (virtualViewId > 0 && virtualViewId <= _picker.Count)
				{
					return CreateAccessibilityNodeInfoForVirtualButton(virtualViewId - 1);
				}

				// Any other id is passed to the base implementation.
				return base.CreateAccessibilityNodeInfo(virtualViewId);
			}

			/// <summary>
			/// Focus on the host is forwarded to the picker's own accessibility action. Click or
			/// Select on a segment selects it with notification, tells the parent the subtree
			/// changed, and sends Selected and Clicked events. Focus changes on a segment send an
			/// event and repaint. Unhandled segment actions return false.
			/// </summary>
			public override bool PerformAction(int virtualViewId, Android.Views.Accessibility.Action action, Bundle arguments)
			{
				if (virtualViewId == HostId)
				{
					switch (action)
					{
						case Android.Views.Accessibility.Action.AccessibilityFocus:
							if (_accessibilityFocusedView != virtualViewId)
							{
								_accessibilityFocusedView = virtualViewId;
								_picker.PerformAccessibilityAction(Android.Views.Accessibility.Action.AccessibilityFocus, null);
								return true;
							}
							return false;
						case Android.Views.Accessibility.Action.ClearAccessibilityFocus:
							if (_accessibilityFocusedView == virtualViewId)
							{
								_accessibilityFocusedView = Undefined;
								_picker.PerformAccessibilityAction(Android.Views.Accessibility.Action.ClearAccessibilityFocus, null);
							}
							return false;
						default:
							break;
					}
				}
				else if (virtualViewId > 0 && virtualViewId <= _picker.Count)
				{
					switch (action)
					{
						case Android.Views.Accessibility.Action.Click:
						case Android.Views.Accessibility.Action.Select:
							if (_picker.Enabled)
							{
								_picker.SetSelectedIndex(virtualViewId - 1, true);
								_picker.Reload();
								var parent = _picker.Parent;
								// A change type of 0 is passed to
								// NotifySubtreeAccessibilityStateChanged.
								parent?.NotifySubtreeAccessibilityStateChanged(_picker, _picker, 0);
								SendAccessibilityEventForVirtualView(virtualViewId, EventTypes.ViewSelected);
								SendAccessibilityEventForVirtualView(virtualViewId, EventTypes.ViewClicked);
								return true;
							}
							break;
						case Android.Views.Accessibility.Action.AccessibilityFocus:
							if (_accessibilityFocusedView != virtualViewId)
							{
								_accessibilityFocusedView = virtualViewId;
								SendAccessibilityEventForVirtualView(virtualViewId, EventTypes.ViewAccessibilityFocused);
								_picker.Invalidate();
								return true;
							}
							break;
						case Android.Views.Accessibility.Action.ClearAccessibilityFocus:
							if (_accessibilityFocusedView == virtualViewId)
							{
								_accessibilityFocusedView = Undefined;
								SendAccessibilityEventForVirtualView(virtualViewId, EventTypes.ViewAccessibilityFocusCleared);
								_picker.Invalidate();
								return true;
							}
							break;
						default:
							break;
					}
					return false;
				}
				return base.PerformAction(virtualViewId, action, arguments);
			}

			/// <summary>
			/// Sends only while the view is attached to a parent and accessibility is enabled. The
			/// event presents the segment as a Button carrying its label, sourced from the given
			/// virtual id.
			/// </summary>
			public void SendAccessibilityEventForVirtualView(int virtualViewId, EventTypes eventType)
			{
				var parent = _picker.Parent;

				if (parent != null && _picker.IsAccessibilityEnabled())
				{
					var index = virtualViewId - 1;
					AccessibilityEvent @event = AccessibilityEvent.Obtain(eventType);
					@event.ClassName = Java.Lang.Class.FromType(typeof(Button)).Name;
					@event.PackageName = _picker.Context.PackageName;
					@event.Text.Add(new Java.Lang.String(_picker.GetLabel(index)));
					@event.Enabled = _picker.Enabled;
					@event.SetSource(_picker, virtualViewId);

					parent.RequestSendAccessibilityEvent(_picker, @event);
				}
			}

			/// <summary>
			/// The host node lists every segment as a child with ids 1..Count and reports the
			/// enabled state and the label of the current selection.
			/// </summary>
			private AccessibilityNodeInfo CreateAccessibilityNodeInfoForPicker()
			{
				var info = AccessibilityNodeInfo.Obtain();
				info.ClassName = _picker.Class.Name;
				info.PackageName = _picker.Context.PackageName;
				info.SetSource(_picker);

				for (int index = 0; index < _picker.Count; index++)
				{
					info.AddChild(_picker, index + 1);
				}
				info.SetParent(_picker.ParentForAccessibility as View);
				info.Enabled = _picker.Enabled;
				info.Text = _picker.GetLabel(_picker.SelectedIndex);

				// Both sets of bounds reuse _tmpRect: it is first set to the box shifted by the
				// scroll offset, then moved in place by the on-screen location.
				var boundsInParent = _tmpRect;
				var locationInParentX = _picker.ScrollX;
				var locationInParentY = _picker.ScrollY;
				boundsInParent.Set(locationInParentX, locationInParentY,
					locationInParentX + _picker.Width, locationInParentY + _picker.Height);
				info.SetBoundsInParent(boundsInParent);

				info.VisibleToUser = true;

				int[] locationOnScreen = new int[2];
				_picker.GetLocationOnScreen(locationOnScreen);
				var boundsInScreen = _tmpRect;
				boundsInScreen.Offset(locationOnScreen[0], locationOnScreen[1]);
				info.SetBoundsInScreen(boundsInScreen);

				var focusedView = _accessibilityFocusedView;

				if (focusedView != View.AccessibilityCursorPositionUndefined)
				{
					info.AddAction(Android.Views.Accessibility.Action.AccessibilityFocus);
				}

				if (focusedView == View.AccessibilityCursorPositionUndefined)
				{
					info.AddAction(Android.Views.Accessibility.Action.ClearAccessibilityFocus);
				}

				return info;

			}

			/// <summary>
			/// The node is built for index, reported as virtual id index + 1. Click and Select are
			/// offered only while the picker is enabled, and the focus action offered depends on
			/// whether this segment holds accessibility focus.
			/// </summary>
			private AccessibilityNodeInfo CreateAccessibilityNodeInfoForVirtualButton(int index)
			{
				var enabled = _picker.Enabled;

				AccessibilityNodeInfo info = AccessibilityNodeInfo.Obtain();
				info.ClassName = Java.Lang.Class.FromType(typeof(Button)).Name;
				info.PackageName = _picker.Context.PackageName;
				info.SetSource(_picker, index + 1);
				info.SetParent(_picker);
				info.Text = _picker.GetLabel(index);
				info.Clickable = true;
				info.Selected = index == _picker.SelectedIndex;
				info.Enabled = enabled;

				var boundsInParent = _tmpRect;
				var height = _picker.ScrollY;
				var count = _picker.Count;
				var width = _picker.Width;
				var blockWidth = width / count;
				var left = index * blockWidth;
				// The last segment absorbs the leftover pixels: a width of 100 with 3 segments
				// gives 33, 33 and 34.
				if (index == count - 1)
					blockWidth = width - left;
				left += _picker.ScrollX;
				boundsInParent.Set(left, height, left + blockWidth, height + _picker.Height);
				info.SetBoundsInParent(boundsInParent);

				info.VisibleToUser = true;
				int[] locationOnScreen = new int[2];
				_picker.GetLocationOnScreen(locationOnScreen);
				var BoundsInScreen = _tmpRect;
				BoundsInScreen.Offset(locationOnScreen[0], locationOnScreen[1]);
				info.SetBoundsInScreen(BoundsInScreen);

				var id = index + 1;
				var focusedView = _accessibilityFocusedView;
				if (focusedView != id)
				{
					info.AddAction(Android.Views.Accessibility.Action.AccessibilityFocus);
				}

				if (focusedView == id)
				{
					info.AddAction(Android.Views.Accessibility.Action.ClearAccessibilityFocus);
				}

				if (enabled)
				{
					info.AddAction(Android.Views.Accessibility.Action.Click);
					info.AddAction(Android.Views.Accessibility.Action.Select);
				}
				return info;
			}
		}
	}
}
