// Stands in for PDF Clown's BlockComposer (org.pdfclown.documents.contents.composition): text wrapped
// and aligned in a box, drawn through the PrimitiveComposer's PDFsharp graphics.
using System;
using System.Collections.Generic;
using System.Drawing;
using PdfSharp.Drawing;
using org.pdfclown.documents.contents.colorSpaces;
using Color = org.pdfclown.documents.contents.colorSpaces.Color;

namespace org.pdfclown.documents.contents.composition
{
	public sealed class BlockComposer
	{
		readonly PrimitiveComposer m_composer;
		RectangleF m_frame;
		XAlignmentEnum m_xAlignment;
		YAlignmentEnum m_yAlignment;

		public BlockComposer(PrimitiveComposer composer)
		{
			m_composer = composer;
		}

		public LineAlignmentEnum LineAlignment { get; set; }

		/// <summary>
		/// Box taken by the text shown so far.
		/// </summary>
		public RectangleF BoundBox { get; private set; }

		public void Begin(RectangleF frame, XAlignmentEnum xAlignment, YAlignmentEnum yAlignment)
		{
			m_frame = frame;
			m_xAlignment = xAlignment;
			m_yAlignment = yAlignment;
			BoundBox = new RectangleF(frame.X, frame.Y, frame.Width, 0);
		}

		/// <summary>
		/// Shows as many whole lines of text as fit in the box, in the composer's font and fill
		/// color, and returns the number of characters shown.
		/// </summary>
		public int ShowText(string text, LineAlignmentEnum lineAlignment, bool underline, Color color)
		{
			var font = m_composer.XFont;
			if (font == null || string.IsNullOrEmpty(text))
				return 0;
			double lineHeight = font.GetHeight();
			var lines = TextLayout.Wrap(text, font, m_frame.Width);
			int fit = Math.Min(lines.Count, (int)Math.Floor((m_frame.Height + 0.01) / lineHeight));
			double height = fit * lineHeight;
			double y = m_frame.Y;
			if (m_yAlignment == YAlignmentEnum.Middle) y += (m_frame.Height - height) / 2;
			else if (m_yAlignment == YAlignmentEnum.Bottom) y += m_frame.Height - height;
			BoundBox = new RectangleF(m_frame.X, (float)y, m_frame.Width, (float)height);

			var gfx = m_composer.Graphics;
			var brush = new XSolidBrush(m_composer.FillColor);
			var pen = new XPen(m_composer.FillColor, Math.Max(0.5, font.Size / 15));
			for (int i = 0; i < fit; i++)
			{
				string line = lines[i].Text;
				double width = gfx.MeasureString(line, font).Width;
				double x = m_frame.X;
				if (m_xAlignment == XAlignmentEnum.Center) x += (m_frame.Width - width) / 2;
				else if (m_xAlignment == XAlignmentEnum.Right) x += m_frame.Width - width;
				gfx.DrawString(line, font, brush, x, y, XStringFormats.TopLeft);
				if (underline)
				{
					double baseLine = y + lineHeight * font.CellAscent / (font.CellAscent + font.CellDescent) + pen.Width;
					gfx.DrawLine(pen, x, baseLine, x + width, baseLine);
				}
				y += lineHeight;
			}
			return fit == 0 ? 0 : lines[fit - 1].End;
		}

		public void End()
		{
		}
	}

	/// <summary>
	/// Word wrapping of text to a width: explicit line breaks are kept, words that do not fit go
	/// to the next line and a word wider than the line is cut.
	/// </summary>
	static class TextLayout
	{
		internal struct Line
		{
			public string Text;
			public int End;
		}

		static readonly XGraphics s_measure = XGraphics.CreateMeasureContext(new XSize(10000, 10000), XGraphicsUnit.Point, XPageDirection.Downwards);

		static double Measure(string text, XFont font)
		{
			lock (s_measure)
				return s_measure.MeasureString(text, font).Width;
		}

		internal static List<Line> Wrap(string text, XFont font, double width)
		{
			var lines = new List<Line>();
			int pos = 0;
			while (pos < text.Length)
			{
				int lineEnd = text.IndexOf('\n', pos);
				if (lineEnd < 0) lineEnd = text.Length;
				int start = pos;
				while (true)
				{
					string rest = text.Substring(start, lineEnd - start).TrimEnd('\r');
					if (Measure(rest, font) <= width)
					{
						lines.Add(new Line { Text = rest, End = Math.Min(lineEnd + 1, text.Length) });
						break;
					}
					// longest prefix ending before a space that fits, else the longest prefix of characters
					int cut = -1;
					for (int i = start + 1; i < lineEnd; i++)
					{
						if (text[i] == ' ' && Measure(text.Substring(start, i - start), font) <= width)
							cut = i;
						else if (text[i] == ' ')
							break;
					}
					int next;
					if (cut > start)
						next = cut + 1;
					else
					{
						cut = start + 1;
						while (cut < lineEnd && Measure(text.Substring(start, cut + 1 - start), font) <= width)
							cut++;
						next = cut;
					}
					lines.Add(new Line { Text = text.Substring(start, cut - start), End = next });
					start = next;
					while (start < lineEnd && text[start] == ' ')
						start++;
					if (start >= lineEnd)
					{
						var last = lines[lines.Count - 1];
						last.End = Math.Min(lineEnd + 1, text.Length);
						lines[lines.Count - 1] = last;
						break;
					}
				}
				pos = lineEnd + 1;
			}
			return lines;
		}
	}
}
