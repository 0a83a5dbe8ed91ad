/*
 * Shows an ink surface over an image and saves the result as PNG. Load(Stream) writes the stream
 * to a temporary file, decodes it at screen size, gives a mutable copy to a new WSInkBox and uses
 * the file as its background; on any exception it falls back to the base SVG loader.
 * ShowViewForDocumentType swaps in a new WSInkBox for Signature documents, and Save writes PNG,
 * with the string overload returning it as base64.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Util;
using Android.Views;

namespace Renvaren.UI.MonoDroid
{
	public class MarkupView : DocumentView, IMarkupView
	{
		public MarkupView(Context context) : base(context)
		{
			Initialize();
			SetBackgroundColor(Color.White);
		}

		protected override void OnLayout(bool changed, int left, int top, int right, int bottom)
		{
			base.OnLayout(changed, left, top, right, bottom);

			// Exact type test, so the ink box gets the full bounds only when it is a WSInkBox and
			// not a subclass.
			if (_documentView.GetType() == typeof(WSInkBox))
				((WSInkBox)_documentView).Layout(0, 0, right - left, bottom - top);
		}

		public void Load(Stream stream, string fileName = "")
		{
			// An empty name keeps the earlier _filePath.
			if (!String.IsNullOrEmpty(fileName))
			{
				_filePath = fileName;
			}
			Load(stream);
		}

		public void Load(Stream stream)
		{
			try
			{
				ShowViewForDocumentType(DocumentType.Signature);

				String path = null;

				path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), FileName);

				// The cast needs a MemoryStream; any other stream type throws and goes to the SVG
				// fallback. Copying starts at the stream's current position.
				WriteStream((MemoryStream)stream, path);

				Bitmap image = DecodeBitmap(path, Renvaren.UI.Platform.Instance.ScreenWidth, Renvaren.UI.Platform.Instance.ScreenHeight);

				// A mutable ARGB_8888 copy is what the ink box and MarkupViewUtils.Bitmap receive.
				image = image.Copy(Bitmap.Config.Argb8888, true);

				if (_documentView.GetType() == typeof(WSInkBox))
					((WSInkBox)_documentView).LoadMarkup(image);

				MarkupViewUtils.Bitmap = image;

				DisplayMetrics displayMetrics = new DisplayMetrics();
				Activity.WindowManager.DefaultDisplay.GetMetrics(displayMetrics);

				Android.Content.Res.Resources file = new Android.Content.Res.Resources(Context.Assets, displayMetrics, Context.Resources.Configuration);
				// The background is decoded again from the temporary file, without the screen-size
				// arguments.
				Bitmap bitmap = BitmapFactory.DecodeFile(path);
				BitmapDrawable drawable = new BitmapDrawable(file, bitmap);

				_documentView.SetBackgroundDrawable(drawable.Current);

				_documentView.Invalidate();
				IsDirty = false;
			}
			catch
			{
				// The earlier write may have consumed the stream, so it is rewound when possible
				// before the SVG fallback.
				if (stream != null && stream.CanSeek)
					stream.Position = 0;
				base.Load("File.svg", "image/svg+xml", stream);
			}
		}

		protected static void WriteStream(Stream input, string path)
		{
			using (Stream output = File.Create(path))
			{
				// Copies in 32 KB chunks; the output file is closed even if copying throws.
				input.CopyTo(output, 32768);
			}
		}

		public string Save()
		{
			using (MemoryStream stream = new MemoryStream())
			{
				Save(stream);
				return Convert.ToBase64String(stream.ToArray());
			}
		}

		public override void Save(Stream output)
		{
			// Any view that is not exactly WSInkBox is cast to InkBox.
			if (_documentView.GetType() == typeof(WSInkBox))
				((WSInkBox)_documentView).SaveAsPNG(output);
			else
				((InkBox)_documentView).SaveAsPNG(output);
		}

		public void ReloadImage()
		{
		}

		protected override void ShowViewForDocumentType(DocumentType type)
		{
			try
			{
				if (type == DocumentType.Signature)
				{
					if (_documentView != null)
					{
						RemoveView(_documentView);
						// The old view may not be a WSInkBox; the failed cast is ignored so
						// removal and disposal still happen.
						try
						{
							((WSInkBox)_documentView).ContentChanged -= inkBox_ContentChanged;
						}
						catch
						{ }
						_documentView.Dispose();
						_documentView = null;
					}

					WSInkBox inkBox = new WSInkBox(Context);
					inkBox.IsReadOnly = IsReadOnly;
					inkBox.ContentChanged += inkBox_ContentChanged;
					_documentView = inkBox;

					// NaN means no stroke width was set, leaving the ink box default.
					if (!Single.IsNaN(_strokeWidth))
						inkBox.StrokeWidth = _strokeWidth;

					if (_documentView != null)
						AddView(_documentView, -1, -1);
				}
				else
					base.ShowViewForDocumentType(type);
			}
			catch
			{
				base.ShowViewForDocumentType(type);
			}
		}

		public override void Load(string fileName, string mimeType, Stream input)
		{
			try
			{
				ShowViewForDocumentType(DocumentType.Signature);

				((WSInkBox)_documentView).Load(input);
				IsDirty = false;
			}
			catch
			{
				// The fallback reads the same stream, which the failed ink-box load may already
				// have advanced.
				base.Load(fileName, mimeType, input);
			}
		}

		public override void Clear()
		{
			try
			{
				// A fresh ink box replaces the drawing, then a content change is raised; the base
				// Clear runs only if that throws.
				ShowViewForDocumentType(DocumentType.Signature);
				OnContentChanged();
			}
			catch
			{
				base.Clear();
			}
		}
	}
}
