// Stands in for PDF Clown's PrimitiveComposer (org.pdfclown.documents.contents.composition): content
// drawing on a page or form, with top-left origin and points, done by PDFsharp's XGraphics.
using System;
using System.Collections.Generic;
using System.Drawing;
using PdfSharp.Drawing;
using org.pdfclown.documents;
using org.pdfclown.documents.contents.colorSpaces;
using Color = org.pdfclown.documents.contents.colorSpaces.Color;
using org.pdfclown.documents.contents.fonts;
using Font = org.pdfclown.documents.contents.fonts.Font;
using org.pdfclown.documents.contents.xObjects;
using org.pdfclown.objects;

namespace org.pdfclown.documents.contents.composition
{
	/// <summary>
	/// Draws with PDFsharp's XGraphics, either appended over a page's existing content or into a
	/// form. The graphics object is opened on first use and closed by Flush. Colours, line settings
	/// and font live in a State object: BeginLocalState clones it and pushes the copy with an
	/// XGraphics save, and End pops both back. Lines and rectangles are only buffered until Stroke
	/// or Fill, which draws all of them with the current pen or brush and then clears both buffers.
	/// Path and rectangle calls must therefore come before the painting call that should use them.
	/// </summary>
	public sealed class PrimitiveComposer
	{
		sealed class State
		{
			public XColor Stroke = XColors.Black;
			public XColor Fill = XColors.Black;
			public double LineWidth = 1;
			public XLineCap LineCap = XLineCap.Flat;
			public XLineJoin LineJoin = XLineJoin.Miter;
			public Font Font;
			public double FontSize;
			public XFont XFont;
			public State Clone() { return (State)MemberwiseClone(); }
		}

		readonly Page m_page;
		readonly FormXObject m_form;
		XGraphics m_gfx;
		State m_state = new State();
		readonly Stack<KeyValuePair<State, XGraphicsState>> m_states = new Stack<KeyValuePair<State, XGraphicsState>>();
		readonly List<XPoint[]> m_lines = new List<XPoint[]>();
		readonly List<XRect> m_rects = new List<XRect>();

		public PrimitiveComposer(Page page) { m_page = page; }

		public PrimitiveComposer(FormXObject form) { m_form = form; }

		internal XGraphics Graphics
		{
			get
			{
				if (m_gfx == null)
					m_gfx = m_page != null ? XGraphics.FromPdfPage(m_page.PdfPage, XGraphicsPdfPageOptions.Append) : XGraphics.FromForm(m_form.Form);
				return m_gfx;
			}
		}

		internal XColor FillColor { get { return m_state.Fill; } }

		internal XFont XFont { get { return m_state.XFont; } }

		/// <summary>
		/// Ends the drawing on the target; a later call starts a new drawing appended to it.
		/// </summary>
		public void Flush()
		{
			if (m_gfx != null)
				m_gfx.Dispose();
			m_gfx = null;
			m_states.Clear();
		}

		public void BeginLocalState()
		{
			m_states.Push(new KeyValuePair<State, XGraphicsState>(m_state.Clone(), Graphics.Save()));
		}

		public void End()
		{
			if (m_states.Count == 0)
				return;
			var saved = m_states.Pop();
			m_state = saved.Key;
			Graphics.Restore(saved.Value);
		}

		public void ApplyMatrix(double a, double b, double c, double d, double e, double f)
		{
			Graphics.MultiplyTransform(new XMatrix(a, b, c, d, e, f));
		}

		public void SetStrokeColor(Color color) { m_state.Stroke = color.ToXColor(); }

		public void SetFillColor(Color color) { m_state.Fill = color.ToXColor(); }

		public void SetLineWidth(double width) { m_state.LineWidth = width; }

		public void SetLineCap(LineCapEnum cap)
		{
			m_state.LineCap = cap == LineCapEnum.Round ? XLineCap.Round : cap == LineCapEnum.Square ? XLineCap.Square : XLineCap.Flat;
		}

		public void SetLineJoin(LineJoinEnum join)
		{
			m_state.LineJoin = join == LineJoinEnum.Round ? XLineJoin.Round : join == LineJoinEnum.Bevel ? XLineJoin.Bevel : XLineJoin.Miter;
		}

		public void SetFont(Font font, double size)
		{
			m_state.Font = font;
			m_state.FontSize = size;
			m_state.XFont = font == null || size <= 0 ? null : font.ToXFont(size);
		}

		public void StartPath(PointF point)
		{
			m_lines.Add(new[] { new XPoint(point.X, point.Y) });
		}

		public void DrawLine(PointF to)
		{
			int last = m_lines.Count - 1;
			var line = m_lines[last];
			Array.Resize(ref line, line.Length + 1);
			line[line.Length - 1] = new XPoint(to.X, to.Y);
			m_lines[last] = line;
		}

		public void DrawPolyline(PointF[] points)
		{
			m_lines.Add(Array.ConvertAll(points, p => new XPoint(p.X, p.Y)));
		}

		public void DrawRectangle(RectangleF rect)
		{
			m_rects.Add(new XRect(rect.X, rect.Y, rect.Width, rect.Height));
		}

		public void Stroke()
		{
			var pen = new XPen(m_state.Stroke, m_state.LineWidth) { LineCap = m_state.LineCap, LineJoin = m_state.LineJoin };
			foreach (var line in m_lines)
				if (line.Length > 1)
					Graphics.DrawLines(pen, line);
			foreach (var rect in m_rects)
				Graphics.DrawRectangle(pen, rect);
			m_lines.Clear();
			m_rects.Clear();
		}

		public void Fill()
		{
			var brush = new XSolidBrush(m_state.Fill);
			foreach (var rect in m_rects)
				Graphics.DrawRectangle(brush, rect);
			foreach (var line in m_lines)
				if (line.Length > 2)
					Graphics.DrawPolygon(brush, line, XFillMode.Winding);
			m_lines.Clear();
			m_rects.Clear();
		}

		/// <summary>
		/// Draws an external object into the box at location, anchored by the alignments and
		/// turned by rotation degrees (counterclockwise) around the location.
		/// </summary>
		public void ShowXObject(XObject xObject, PointF location, SizeF size, XAlignmentEnum xAlignment, YAlignmentEnum yAlignment, double rotation)
		{
			double x = location.X, y = location.Y;
			if (xAlignment == XAlignmentEnum.Center) x -= size.Width / 2;
			else if (xAlignment == XAlignmentEnum.Right) x -= size.Width;
			if (yAlignment == YAlignmentEnum.Middle) y -= size.Height / 2;
			else if (yAlignment == YAlignmentEnum.Bottom) y -= size.Height;
			var gfx = Graphics;
			var saved = gfx.Save();
			gfx.TranslateTransform(location.X, location.Y);
			gfx.RotateTransform(-rotation);
			gfx.DrawImage(xObject.Image, x - location.X, y - location.Y, size.Width, size.Height);
			gfx.Restore(saved);
		}

		/// <summary>
		/// Draws a named XObject of the form's resources over the whole form.
		/// </summary>
		public void ShowXObject(PdfName name)
		{
			var xObject = m_form.Resources.XObjects[name];
			var form = xObject as FormXObject;
			if (form != null)
				Graphics.DrawImage(form.Image, 0, 0, form.Size.Width, form.Size.Height);
			else
				Graphics.DrawImage(xObject.Image, 0, 0, m_form.Size.Width, m_form.Size.Height);
		}

		/// <summary>
		/// Height of the text wrapped to width; height holds the limit and gets the height of the
		/// lines that fit under it.
		/// </summary>
		public void GetTextHeight(string text, Font font, double size, float width, ref float height)
		{
			var xfont = font.ToXFont(size);
			double lineHeight = xfont.GetHeight();
			int lines = TextLayout.Wrap(text, xfont, width).Count;
			double total = lines * lineHeight;
			if (total > height)
				total = Math.Floor(height / lineHeight) * lineHeight;
			height = (float)total;
		}
	}
}
