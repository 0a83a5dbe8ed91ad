/*
 * Shows a bitmap as the editor part of a detail item and raises ImageClick when the item is tapped
 * or a confirm key is pressed. The bitmap comes from one of three places: an image query run
 * against the detail view's data source, an image path resolved through the image provider, or a
 * bitmap passed as the item's value. SetImage swaps the bitmap in and tells the item whether it
 * needs only a repaint or also a relayout. MeasureEditor sizes the item from the bitmap.
 * LayoutEditor records the frame that OnDraw paints into. Refresh runs again when the width
 * changes, when there is no bitmap, or when its native handle is gone.
 */
using System;
using System.Drawing;

using Android.Content;
using Android.Graphics;
using Android.Views;
using Android.Runtime;
using Android.Views.Accessibility;
using Android.OS;

using Point = System.Drawing.Point;

namespace Renvaren.UI.MonoDroid.NewDetailView
{
	[Android.Runtime.Register("reco.monodroid/ui/NewDetailItemImage")]
	public class NewDetailItemImage : NewDetailItem, IDetailItemImage
	{
		string _imageQuery;

		Bitmap _image;
		/// <summary>
		/// True when this item must recycle and dispose _image on replacement or disposal; every
		/// SetImage call here passes false.
		/// </summary>
		bool _disposeImage;
		/// <summary>
		/// Frame from the last LayoutEditor call; while it is empty, OnDraw paints nothing.
		/// </summary>
		Rectangle _editorArea;
		/// <summary>
		/// A width that differs from this value makes MeasureEditor call Refresh again.
		/// </summary>
		int _lastMeasureWidth;

		Paint _paint;
		Rect _dstRect; //cached instance of destination rect for better performance


		public NewDetailItemImage(Android.Content.Context context) : base(context) 
		{
			_paint = new Paint();
			_dstRect = new Rect();
		}

		protected NewDetailItemImage(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer)
		{
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (_image != null)
				{
					if (_disposeImage)
					{
						_image.Recycle();
						_image.Dispose();
					}
					_image = null;
					_disposeImage = false;
				}
				if (_paint != null)
				{
					_paint.Dispose();
					_paint = null;
				}
				if (_dstRect != null) 
				{
					_dstRect.Dispose ();
					_dstRect = null;
				}
			}
			base.Dispose(disposing);
		}

		public string ImageQuery
		{
			get
			{
				return _imageQuery;
			}

			set
			{
				_imageQuery = value;
				Refresh();
			}
		}

		public void Refresh()
		{
			// Starts from the held bitmap, so with no query or no data source SetImage gets the
			// same reference and does nothing.
			object imageData = _image;
			if (!string.IsNullOrEmpty(ImageQuery))
			{
				var detailView = DetailView;
				if (detailView != null && detailView.DataSource != null)
				{
					// Both dimensions ask for the longer screen side; for example, a 1080x1920
					// screen requests 1920x1920.
					int size = Math.Max(Renvaren.UI.Platform.Instance.ScreenWidth, Renvaren.UI.Platform.Instance.ScreenHeight);
					imageData = Renvaren.UI.Platform.ExecuteImageQuery(detailView.DataSource, ImageQuery, size, size);
				}
			}

			// A query result may be a bitmap or a path string; a path is loaded with color 0, and
			// any other result gives null, which clears the image.
			Bitmap image =imageData as Bitmap;
			if (image == null)
			{
				string imagePath = imageData as string;
				if (imagePath != null)
				{
					image = BaseForm.ImageProvider.GetImage(imagePath, 0);
				}
			}

			SetImage(image, false);
		}

		public event EventHandler ImageClick;

		public void ClearImage()
		{
			SetImage(null, false);
		}

		private void SetImage(Bitmap image, bool dispose)
		{
			if (image != _image)
			{
				NewDetailItem.PropertyChangeType changed = PropertyChangeType.Repaint;
				// A relayout is needed when either bitmap is missing, the old handle is released,
				// or the heights differ; an equal-height swap only repaints.
				if (image == null || _image == null || _image.Handle == IntPtr.Zero || image.Height != _image.Height)
				{
					changed = PropertyChangeType.RepaintAndRelayout;
				}
				// The change is announced before _image is replaced.
				this.OnPropertyChanged(changed);
				if (_image != null && _disposeImage)
				{
					_image.Recycle();
					_image.Dispose();
				}

				_image = image;
				_disposeImage = dispose;
			}
		}


		protected override bool SetValue(object newValue, SetValueSource valueSource)
		{
			Bitmap image = newValue as Bitmap;
			string imagePath = newValue as string;
			// A string value is an image path tinted with the editor foreground color; a null or
			// other value keeps the current bitmap, while base.SetValue still receives the raw
			// value.
			if (imagePath != null && image == null)
			{
				image = BaseForm.ImageProvider.GetImage(imagePath, ItemStyle.EditorForegroundColor);
			}
			if (image != null)
			{
				SetImage(image, false);
			}
			return base.SetValue(newValue, valueSource);
		}

		protected override Size MeasureEditor(Size size)
		{
			if (_lastMeasureWidth != size.Width || _image == null || _image.Handle == IntPtr.Zero)
			{
				Refresh();
			}
			_lastMeasureWidth = size.Width;

			if (_image != null)
			{
				// A wide bitmap scales down to the width and keeps its ratio; for example, 800x600
				// at width 400 gives height 300. A narrower bitmap keeps its own height.
				if (_image.Width > size.Width)
				{
					size.Height = _image.Height * size.Width / _image.Width;
				}
				else
				{
					size.Height = _image.Height;
				}
			}
			else
				size.Height = 0;
			return size;
		}

		protected override void LayoutEditor(Rectangle frame)
		{
			base.LayoutEditor(frame);
			_editorArea = frame;
		}

		protected override void OnDraw(Canvas canvas)
		{
			base.OnDraw(canvas);
			if (_image == null || _image.Handle == IntPtr.Zero)
				Refresh();
			if (_image != null && !_editorArea.IsEmpty)
			{
				int newWidth = _image.Width;
				int newHeight = _image.Height;
				// Drawing only shrinks to fit the height; for example, 400x300 in a 150-high area
				// draws at 200x150.
				if (newHeight > _editorArea.Height)
				{
					newWidth = newWidth * _editorArea.Height / newHeight;
					newHeight = _editorArea.Height;
				}
				int l = _editorArea.Left;
				int t = _editorArea.Top;

				// Leftover width shifts the image for centered or right alignment; any other
				// alignment stays at the left, and the vertical position is always centered.
				int r2l = _editorArea.Width - newWidth;
				if (r2l > 0 && ItemStyle.EditorHorizontalAlignment == ContentAlignment.MiddleCenter)
					l += r2l / 2;
				else if (r2l > 0 && ItemStyle.EditorHorizontalAlignment == ContentAlignment.MiddleRight)
					l += r2l;

				int b2t = _editorArea.Height - newHeight;
				t += b2t / 2;

				_dstRect.Set (l, t, l + newWidth, t + newHeight);
				// A null source rect draws the whole bitmap scaled into _dstRect.
				canvas.DrawBitmap(_image, null, _dstRect, _paint);
			}
		}

		protected override void ActiveAreaClicked(Point location, bool longPress)
		{
			var imageClick = ImageClick;
			if (imageClick != null)
				imageClick(this, EventArgs.Empty);
		}

		protected override bool			ProcessKeyEvent		(Android.Views.Keycode keyCode, int repeatCount, KeyEvent e)
		{
			// The key is consumed only when ImageClick has a subscriber; otherwise it goes to the
			// base class.
			if (e.Action == KeyEventActions.Down && KeyEventEx.IsConfirmKey(keyCode) && e.HasNoModifiers)
			{
				var imageClick = ImageClick;
				if (imageClick != null)
				{
					imageClick(this, EventArgs.Empty);
					return true;
				}
			}
			return base.ProcessKeyEvent(keyCode, repeatCount, e);
		}


		public override void OnInitializeAccessibilityNodeInfo(Android.Views.Accessibility.AccessibilityNodeInfo info)
		{
			base.OnInitializeAccessibilityNodeInfo(info);
			// The item is reported clickable to accessibility services only while ImageClick has
			// subscribers.
			if (ImageClick != null)
				info.Clickable = true;
		}
	}
}
