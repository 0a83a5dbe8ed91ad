/*
 * Renders one tab of a custom tab bar as a single view: a centred icon above a title, which is cut
 * down with "..." when it is too wide. Icons come from `BaseForm.ImageProvider` in the "Tabs"
 * folder and are tinted with the normal or selected colour. `SetTabImage` reloads both bitmaps
 * whenever the image name or the colours change, or when a cached bitmap's native handle is found
 * to be gone. Disabling the tab also hides it and raises `EnableStateChanged`.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Android.Content;
using Android.Graphics;
using Android.Media;
using Android.Util;
using Android.Views;
using Android.Views.Accessibility;
namespace Renvaren.UI.MonoDroid.Forms.Tools
{
	using Color = Android.Graphics.Color;
	using Math = System.Math;
	using RectangleF = System.Drawing.RectangleF;

	public class TabBarItem : View
	{
		Paint _paint;
		string _title;
		float _textSize;
		Color _color;
		Color _selectedColor;
		/// <summary>
		/// Tinted icons for the normal and selected states; both are rebuilt together by
		/// `SetTabImage`.
		/// </summary>
		Bitmap _image, _selectedImage;
		/// <summary>
		/// True for the tab that opens the overflow list; reported to accessibility services as
		/// able to open a popup.
		/// </summary>
		bool _moreItem;
		string _tabImage;

		public event EventHandler EnableStateChanged;

		public string Title
		{
			get { return _title; }
			set
			{
				_title = value;
				// The title also serves as the accessibility description.
				ContentDescription = value;
				Invalidate();
			}
		}

		public float TextSize
		{
			get { return _textSize; }
			set
			{
				_textSize = value;
				_paint.TextSize = value;
				Invalidate();
			}
		}

		public void SetColors(Color color, Color selectedColor)
		{
			// Icons are tinted with these colours, so a real change must reload them.
			var changed = _color != color || _selectedColor != selectedColor;
			_color = color;
			_selectedColor = selectedColor;
			if (changed)
			{
				SetTabImage(_tabImage);
				Invalidate();
			}
		}

		public string TabImage
		{
			get { return _tabImage; }
			set
			{
				if (value != _tabImage)
				{
					SetTabImage(value);
					Invalidate();
				}
			}
		}

		public Bitmap Image
		{
			get
			{
				// A zero handle means the Java bitmap behind the wrapper is gone, so both icons
				// are rebuilt before returning.
				if (_image != null && _image.Handle == IntPtr.Zero)
				{
					SetTabImage(_tabImage);
				}
				return _image;
			}
		}

		public Bitmap SelectedImage
		{
			get
			{
				if (_selectedImage != null && _selectedImage.Handle == IntPtr.Zero)
				{
					SetTabImage(_tabImage);
				}
				return _selectedImage;
			}
		}


		public override bool Enabled
		{
			get
			{
				return base.Enabled;
			}
			set
			{
				// Acts only on a real change, so the event is not raised for repeated sets of the
				// same value.
				if (value != base.Enabled)
				{
					base.Enabled = value;
					// A disabled tab is removed from layout (Gone), not just greyed out.
					if (!value)
						Visibility = ViewStates.Gone;
					else
						Visibility = ViewStates.Visible;
					var handler = EnableStateChanged;
					if (handler != null)
						handler(this, EventArgs.Empty);
				}
			}
		}

		internal TabBarItem(Context context, bool moreItem)
			: base(context)
		{
			Focusable = true;
			_moreItem = moreItem;
			_textSize = Platform.Scale(10);
			_color = Color.White;
			_selectedColor = Color.Black;
			_paint = new Paint();
			_paint.AntiAlias = true;
			_paint.SubpixelText = true;
			_paint.TextSize = _textSize;
			_paint.SetTypeface(FontFactory.Default);
			SetPadding(PaddingLeft, Platform.Scale(5), PaddingRight, PaddingBottom);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && _paint != null)
			{
				_paint.Dispose();
				_paint = null;
			}
			base.Dispose(disposing);
		}

		protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
		{
			var width = MeasureSpec.GetSize(widthMeasureSpec);
			var height = MeasureSpec.GetSize(heightMeasureSpec);
			// Outside an exact size, the view asks for the icon's width plus horizontal padding,
			// capped by the offered size.
			if (MeasureSpec.GetMode(widthMeasureSpec) != MeasureSpecMode.Exactly)
			{
				width = Math.Min((Image != null ? Image.Width : 0) + PaddingLeft + PaddingRight, width);
			}
			if (MeasureSpec.GetMode(heightMeasureSpec) != MeasureSpecMode.Exactly)
			{
				int imgHeight = Image != null ? Image.Height : 0;
				// Height is one text line (rounded up) plus the icon and vertical padding. For
				// example, with a 48 px icon, font spacing 13.2 and padding 5 and 0, that is 14 +
				// 48 + 5 = 67, capped by the offered size.
				height = Math.Min((int)Math.Ceiling(_paint.FontSpacing) + imgHeight + PaddingTop + PaddingBottom, height);
			}
			SetMeasuredDimension(width, height);
		}

		protected override void OnDraw(Canvas canvas)
		{
			base.OnDraw(canvas);
			// In the selected state the plain icon is used when there is no selected variant.
			var img = Selected ? (SelectedImage != null ? SelectedImage : Image) : Image;
			if (img != null)				
				canvas.DrawBitmap(img, (Width - img.Width) / 2, PaddingTop + (Height - PaddingTop - PaddingBottom - (int)_paint.FontSpacing - img.Height) / 2, _paint);

			string title = Title;
			if (!string.IsNullOrEmpty(title))
			{
				_paint.Color = new Color((int)(Selected ? _selectedColor : _color));
				var h = _paint.GetFontMetrics(_paint.GetFontMetrics());
				// The text box sits on the bottom padding. Subtracting the negative ascent moves Y
				// down from the box top to the text baseline.
				var rc = new RectangleF(0, this.Height - h - PaddingBottom, this.Width, h);
				rc.Y -= _paint.Ascent();

				title = title.Trim();
				var indicatorWidth = 0f;
				var textWidth = 0f;
				// Titles longer than one character are trimmed from the end until text plus "..."
				// fits the width. At least one character is always kept.
				if (title.Length > 1)
				{
					const string indicator = "...";
					indicatorWidth = _paint.MeasureText(indicator);
					if (rc.Width > indicatorWidth)
					{
						var length = title.Length;
						bool shortened = false;
						// Example: with a width of 60, "..." measuring 10 and "Settings" measuring
						// 70, characters are dropped until the text is 50 or less, and then "..."
						// is appended.
						while ((textWidth = _paint.MeasureText(title)) + indicatorWidth > rc.Width && length > 1)
						{
							title = title.Remove(length - 1);
							length = title.Length;
							shortened = true;
						}
						// The ellipsis is added only if something was removed and more than one
						// character remains. Otherwise its width is dropped from the centring.
						if (shortened && length > 1)
							title += indicator;
						else
							indicatorWidth = 0;
					}
				}
				else
				{
					textWidth = _paint.MeasureText(title);
				}
				// Centring uses the trimmed text's width plus the ellipsis width, because
				// `textWidth` was measured before "..." was appended.
				var x = rc.X + (rc.Width - textWidth - indicatorWidth) / 2;
				canvas.DrawText(title, x, rc.Y, _paint);
			}
		}

		/// <summary>
		/// Picks an image name that exists in `folder`. It tries the full tab name, then the part
		/// before its first dot, and falls back to "General". Example: "Orders.Open" becomes
		/// "Orders" if only that image exists.
		/// </summary>
		public static string GetImageName(string folder, string tabName)
		{
			string img = tabName;
			if (string.IsNullOrEmpty(img))
				img = "General";
			else if (!BaseForm.ImageProvider.ImageExists($"{folder}/{img}"))
			{
				var dot = img.IndexOf('.');
				if (dot < 0)
					img = "General";
				else
				{
					img = img.Substring(0, dot);
					if (!BaseForm.ImageProvider.ImageExists($"{folder}/{img}"))
						img = "General";
				}
			}
			return img;
		}

		void SetTabImage(string name)
		{
			// Both icons are cleared first, so an empty name or a missing provider leaves the tab
			// without an icon.
			_image = _selectedImage = null;
			_tabImage = name;
			if (string.IsNullOrEmpty(name) || BaseForm.ImageProvider == null)
				return;
			string img = name;
			if (string.IsNullOrEmpty(img))
				img = "General";
			else
			{
				// Uses the same fallback as `GetImageName` (full name, then the text before the
				// first dot, then "General") but tests by loading the image. The selected icon
				// then uses whichever name won.
				_image = LoadTabImage(img, false);
				if (_image == null)
				{
					var dot = img.IndexOf('.');
					if (dot < 0)
						img = "General";
					else
					{
						img = img.Substring(0, dot);
						_image = LoadTabImage(img, false);
						if (_image == null)
							img = "General";
					}
				}
			}
			if (_image == null)
				_image = LoadTabImage(img, false);
			_selectedImage = LoadTabImage(img, true);
		}

		Bitmap LoadTabImage(string name, bool selected)
		{
			if (selected)
				name += "-";
			// The current state's colour is passed as an int so the provider can tint the image.
			return BaseForm.ImageProvider.GetImage("Tabs", name, (int)(selected ? _selectedColor : _color));
		}

		public override void OnInitializeAccessibilityNodeInfo(AccessibilityNodeInfo info)
		{
			base.OnInitializeAccessibilityNodeInfo(info);
			info.SetCanOpenPopup(_moreItem);
		}
	}
}
