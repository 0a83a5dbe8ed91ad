/*
 * Turns pointer strokes into Polylines on a transparent canvas and keeps them in order in
 * m_strokes, which is what IsEmpty, Save and SaveAsPng read. A press starts a stroke, moves extend
 * it, and release, cancel or capture loss end it and raise ContentChanged. Load rebuilds the
 * strokes from an SVG document's path data. SaveAsPng rasterises the stored points itself into an
 * encoded image instead of rendering the canvas.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Renvaren.UI;

namespace Renvaren.Controls
{
	/// <summary>
	/// Ink (signature) surface: pointer strokes are drawn as lines in StrokeColor and StrokeWidth.
	/// IsEmpty tells whether anything was drawn, IsDirty whether that changed since the last Clear
	/// or reset of the flag.
	/// </summary>
	public class InkBox : Grid
	{
		/// <summary>
		/// A transparent brush rather than none, so the canvas receives pointer presses on its
		/// empty area.
		/// </summary>
		readonly Canvas m_canvas = new Canvas { Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent) };
		/// <summary>
		/// Same Polylines as the canvas children, in drawing order; Clear and Load empty both lists
		/// together.
		/// </summary>
		readonly List<Polyline> m_strokes = new List<Polyline>();
		/// <summary>
		/// The stroke being drawn; null between a release and the next press.
		/// </summary>
		Polyline m_current;

		public InkBox()
		{
			Children.Add(m_canvas);
			m_canvas.PointerPressed += OnPointerPressed;
			m_canvas.PointerMoved += OnPointerMoved;
			m_canvas.PointerReleased += OnPointerEnded;
			m_canvas.PointerCanceled += OnPointerEnded;
			// Releasing capture in OnPointerEnded can raise PointerCaptureLost again; the null
			// check there ends the second call early.
			m_canvas.PointerCaptureLost += OnPointerEnded;
		}

		public float StrokeWidth { get; set; } = 2;
		public AppColor<SolidColorBrush> StrokeColor { get; set; } = (AppColor<SolidColorBrush>)unchecked((int)0xFF000000);
		public bool AutoScale { get; set; }
		public bool AutoRotate { get; set; }
		public bool IsReadOnly { get; set; }
		public bool IsDirty { get; set; }
		public bool IsEmpty => m_strokes.Count == 0;

		public event EventHandler ContentChanged;

		/// <summary>
		/// Raises ContentChanged even when the box was already empty.
		/// </summary>
		public void Clear()
		{
			m_canvas.Children.Clear();
			m_strokes.Clear();
			IsDirty = true;
			ContentChanged?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>Writes the strokes as an SVG document of polyline paths.</summary>
		public void Save(Stream output)
		{
			// Every path gets the current StrokeColor and StrokeWidth, and only R, G and B are
			// written, so alpha is dropped.
			var c = ((SolidColorBrush)StrokeColor).Color;
			var sb = new StringBuilder();
			sb.AppendFormat(CultureInfo.InvariantCulture, "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{0:0}\" height=\"{1:0}\" viewBox=\"0 0 {0:0} {1:0}\">\n", ActualWidth, ActualHeight);
			foreach (var stroke in m_strokes)
			{
				sb.AppendFormat(CultureInfo.InvariantCulture, "<path fill=\"none\" stroke=\"#{0:X2}{1:X2}{2:X2}\" stroke-width=\"{3}\" d=\"", c.R, c.G, c.B, StrokeWidth);
				// The first point becomes an M command and the rest L. Coordinates keep at most
				// one decimal, so 12.34 is written as 12.3.
				for (int i = 0; i < stroke.Points.Count; i++)
					sb.AppendFormat(CultureInfo.InvariantCulture, "{0}{1:0.#} {2:0.#} ", i == 0 ? "M" : "L", stroke.Points[i].X, stroke.Points[i].Y);
				sb.Append("\"/>\n");
			}
			sb.Append("</svg>\n");
			byte[] bytes = Encoding.UTF8.GetBytes(sb.ToString());
			output.Write(bytes, 0, bytes.Length);
			IsDirty = false;
		}

		/// <summary>Reads the paths (M/L commands) of an SVG document as strokes.</summary>
		public void Load(Stream input)
		{
			m_canvas.Children.Clear();
			m_strokes.Clear();
			var doc = new XmlDocument();
			doc.Load(input);
			foreach (XmlElement path in doc.GetElementsByTagName("path"))
			{
				Polyline stroke = null;
				// Each match is one coordinate pair with an optional command letter. A new stroke
				// starts at the path's first pair or at an M or m, and pairs without a letter
				// extend the current stroke.
				foreach (Match m in Regex.Matches(path.GetAttribute("d"), @"([MLml])?\s*(-?[\d.]+)[ ,]+(-?[\d.]+)"))
				{
					string cmd = m.Groups[1].Value;
					if (stroke == null || cmd == "M" || cmd == "m")
					{
						// Loaded strokes take the current colour and width; stroke attributes in
						// the file are not read.
						stroke = NewStroke();
						m_canvas.Children.Add(stroke);
						m_strokes.Add(stroke);
					}
					stroke.Points.Add(new Windows.Foundation.Point(double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture), double.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture)));
				}
			}
			IsDirty = false;
			ContentChanged?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>Writes the strokes as a PNG image of the box's size (transparent background).</summary>
		public void SaveAsPng(Stream output)
		{
			int width = Math.Max(1, (int)ActualWidth), height = Math.Max(1, (int)ActualHeight);
			var c = ((SolidColorBrush)StrokeColor).Color;
			byte[] raw = new byte[(width * 4 + 1) * height]; // each row: filter byte 0, then RGBA
			// The 0.5 floor still marks a pixel for each dot when StrokeWidth is 0.
			double r = Math.Max(0.5, StrokeWidth / 2.0);
			// Fills every pixel within r of the centre. With StrokeWidth 2 (r = 1), a dot at (5,5)
			// scans x and y from 4 to 6 and skips the four corners, so it fills 5 pixels.
			void Dot(double cx, double cy)
			{
				for (int y = (int)(cy - r); y <= (int)(cy + r); y++)
					for (int x = (int)(cx - r); x <= (int)(cx + r); x++)
						if (x >= 0 && y >= 0 && x < width && y < height && (x - cx) * (x - cx) + (y - cy) * (y - cy) <= r * r)
						{
							// Rows are width*4+1 bytes long. With width 10, pixel (2,1) starts at
							// 41 + 1 + 8 = 50.
							int i = y * (width * 4 + 1) + 1 + x * 4;
							raw[i] = c.R; raw[i + 1] = c.G; raw[i + 2] = c.B; raw[i + 3] = c.A;
						}
			}
			foreach (var stroke in m_strokes)
				for (int i = 0; i < stroke.Points.Count; i++)
				{
					var a = stroke.Points[i];
					// The last point pairs with itself, so a one-point stroke still leaves a dot.
					var b = i + 1 < stroke.Points.Count ? stroke.Points[i + 1] : a;
					// Keeps dots under a pixel apart. From (0,0) to (3,1), steps is 4, giving dots
					// at x 0, 0.75, 1.5, 2.25 and 3.
					int steps = (int)Math.Ceiling(Math.Max(Math.Abs(b.X - a.X), Math.Abs(b.Y - a.Y))) + 1;
					for (int k = 0; k <= steps; k++)
						Dot(a.X + (b.X - a.X) * k / steps, a.Y + (b.Y - a.Y) * k / steps);
				}
			var zipped = new MemoryStream();
			// leaveOpen keeps zipped usable, and disposing the zlib stream flushes its data before
			// ToArray reads it.
			using (var z = new ZLibStream(zipped, CompressionLevel.Optimal, true))
				z.Write(raw, 0, raw.Length);
			var header = new byte[13];
			// Header bytes 10 to 12 stay 0: the default compression and filter methods and no
			// interlacing.
			WriteInt(header, 0, width); WriteInt(header, 4, height);
			header[8] = 8; header[9] = 6; // 8 bits a channel, RGBA
			output.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, 0, 8);
			WriteChunk(output, "IHDR", header);
			WriteChunk(output, "IDAT", zipped.ToArray());
			WriteChunk(output, "IEND", new byte[0]);
			IsDirty = false;
		}

		/// <summary>
		/// Big-endian, as PNG lengths, sizes and CRCs require.
		/// </summary>
		static void WriteInt(byte[] buffer, int offset, int value)
		{
			buffer[offset] = (byte)(value >> 24); buffer[offset + 1] = (byte)(value >> 16); buffer[offset + 2] = (byte)(value >> 8); buffer[offset + 3] = (byte)value;
		}

		static void WriteChunk(Stream output, string type, byte[] data)
		{
			byte[] chunk = new byte[data.Length + 12];
			WriteInt(chunk, 0, data.Length);
			Encoding.ASCII.GetBytes(type, 0, 4, chunk, 4);
			Buffer.BlockCopy(data, 0, chunk, 8, data.Length);
			// Bitwise CRC-32 over the chunk type and data but not the length, starting from all
			// ones and inverted at the end.
			uint crc = 0xFFFFFFFF;
			for (int i = 4; i < chunk.Length - 4; i++)
			{
				crc ^= chunk[i];
				for (int k = 0; k < 8; k++)
					crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
			}
			WriteInt(chunk, chunk.Length - 4, (int)~crc);
			output.Write(chunk, 0, chunk.Length);
		}

		Polyline NewStroke()
		{
			return new Polyline
			{
				Stroke = (SolidColorBrush)StrokeColor,
				StrokeThickness = StrokeWidth,
				StrokeLineJoin = PenLineJoin.Round,
				StrokeStartLineCap = PenLineCap.Round,
				StrokeEndLineCap = PenLineCap.Round,
			};
		}

		void OnPointerPressed(object sender, PointerRoutedEventArgs e)
		{
			if (IsReadOnly)
				return;
			// Capture keeps moves and the release coming to the canvas after the pointer leaves
			// it.
			m_canvas.CapturePointer(e.Pointer);
			m_current = NewStroke();
			m_current.Points.Add(e.GetCurrentPoint(m_canvas).Position);
			m_canvas.Children.Add(m_current);
			m_strokes.Add(m_current);
			IsDirty = true;
			e.Handled = true;
		}

		void OnPointerMoved(object sender, PointerRoutedEventArgs e)
		{
			if (m_current == null)
				return;
			// Intermediate points add the positions batched since the last event, so fast strokes
			// keep their detail.
			foreach (var point in e.GetIntermediatePoints(m_canvas))
				m_current.Points.Add(point.Position);
			e.Handled = true;
		}

		void OnPointerEnded(object sender, PointerRoutedEventArgs e)
		{
			if (m_current == null)
				return;
			// Cleared before the release so the capture-lost event it raises returns early and
			// ContentChanged fires once per stroke.
			m_current = null;
			m_canvas.ReleasePointerCapture(e.Pointer);
			ContentChanged?.Invoke(this, EventArgs.Empty);
		}
	}
}
