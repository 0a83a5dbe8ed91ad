// Stand-in for the Renvaren.Drawing part of the Renvaren.UIElements toolkit library: alignment flags,
// gradient colours and aligned text drawing.
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;

namespace Renvaren.Drawing
{
    /// <summary>Low two bits: horizontal (centre 0, left 1, fill 2, right 3); next two: vertical (middle 0, top 4, fill 8, bottom 12).</summary>
    public enum Alignment
    {
        Center = 0, Left = 1, Right = 3, Top = 4, Bottom = 12,
        MiddleCenter = 0, MiddleLeft = 1, MiddleRight = 3,
        CenterLeft = 1, CenterRight = 3,
        TopLeft = 5, TopCenter = 4, TopRight = 7,
        BottomLeft = 13, BottomCenter = 12, BottomRight = 15
    }

    [Flags]
    public enum RoundedCornerStyles { None = 0, TopLeft = 1, TopRight = 2, BottomLeft = 4, BottomRight = 8, All = 15 }

    [Flags]
    public enum DrawStringOptions { None = 0, NoPrefix = 1, EllipsisEnd = 2, WordWrap = 4, SingleLine = 8 }

    public enum FillDirection { Vertical, Horizontal }

    /// <summary>A two-colour gradient; equal colours fill plainly.</summary>
    public class GradientColor
    {
        public GradientColor() { }
        public GradientColor(Color start, Color end, FillDirection direction) { StartColor = start; EndColor = end; FillDirection = direction; }
        public Color StartColor { get; set; }
        public Color EndColor { get; set; }
        public FillDirection FillDirection { get; set; }

        public void Fill(Graphics g, Rectangle r)
        {
            if (r.Width <= 0 || r.Height <= 0 || (StartColor.A == 0 && EndColor.A == 0)) return;
            if (StartColor == EndColor) { using (var b = new SolidBrush(StartColor)) g.FillRectangle(b, r); return; }
            var mode = FillDirection == FillDirection.Vertical ? LinearGradientMode.Vertical : LinearGradientMode.Horizontal;
            using (var b = new LinearGradientBrush(r, StartColor, EndColor, mode)) g.FillRectangle(b, r);
        }
    }

    public static class GraphicsEx
    {
        /// <summary>Size of text wrapped at width.</summary>
        public static Size MeasureString(Graphics g, string text, Font font, int width) => Size.Ceiling(g.MeasureString(text, font, width));

        /// <summary>Draws the src part of an image into dest.</summary>
        public static void DrawImageEx(this Graphics g, Image image, Rectangle dest, Rectangle src) { g.DrawImage(image, dest, src, GraphicsUnit.Pixel); }

        public static StringFormat CreateFormat(Alignment a, DrawStringOptions opt)
        {
            var sf = new StringFormat();
            int h = (int)a & 3, v = (int)a & 12;
            sf.Alignment = h == 1 ? StringAlignment.Near : h == 3 ? StringAlignment.Far : h == 2 ? StringAlignment.Near : StringAlignment.Center;
            sf.LineAlignment = v == 4 ? StringAlignment.Near : v == 12 ? StringAlignment.Far : v == 8 ? StringAlignment.Near : StringAlignment.Center;
            if ((opt & DrawStringOptions.EllipsisEnd) != 0) sf.Trimming = StringTrimming.EllipsisCharacter;
            sf.HotkeyPrefix = System.Drawing.Text.HotkeyPrefix.None;
            if ((opt & DrawStringOptions.SingleLine) != 0) sf.FormatFlags |= StringFormatFlags.NoWrap;
            return sf;
        }

        public static void DrawAlignedString(this Graphics g, string text, Font font, Brush brush, Brush backBrush, Rectangle rect, Alignment alignment, DrawStringOptions options)
        {
            if (string.IsNullOrEmpty(text)) return;
            using (var sf = CreateFormat(alignment, options))
            {
                if (backBrush != null) g.FillRectangle(backBrush, rect);
                g.DrawString(text, font, brush, rect, sf);
            }
        }

        /// <summary>Draws text and highlights the first occurrence of marker with the selected brushes.</summary>
        public static void DrawAlignedString(this Graphics g, string text, string marker, CompareOptions compare, Font font, Brush brush,
            Brush selectedForeBrush, Brush selectedBackBrush, Rectangle rect, Alignment alignment, DrawStringOptions options, out Rectangle drawBounds)
        {
            drawBounds = Rectangle.Empty;
            if (string.IsNullOrEmpty(text)) return;
            using (var sf = CreateFormat(alignment, options))
            {
                int i = string.IsNullOrEmpty(marker) ? -1 : CultureInfo.CurrentCulture.CompareInfo.IndexOf(text, marker, compare);
                if (i >= 0)
                {
                    sf.SetMeasurableCharacterRanges(new[] { new CharacterRange(0, text.Length), new CharacterRange(i, marker.Length) });
                    var regions = g.MeasureCharacterRanges(text, font, rect, sf);
                    drawBounds = Rectangle.Round(regions[0].GetBounds(g));
                    g.FillRegion(selectedBackBrush, regions[1]);
                    g.DrawString(text, font, brush, rect, sf);
                    var clip = g.Clip;
                    g.SetClip(regions[1], CombineMode.Intersect);
                    g.DrawString(text, font, selectedForeBrush, rect, sf);
                    g.Clip = clip;
                    foreach (var r in regions) r.Dispose();
                }
                else g.DrawString(text, font, brush, rect, sf);
            }
        }

        public static GraphicsPath CreateRoundedRect(Rectangle r, int radius, RoundedCornerStyles corners)
        {
            var p = new GraphicsPath();
            int d = Math.Min(radius * 2, Math.Min(r.Width, r.Height));
            if (d <= 0 || corners == RoundedCornerStyles.None) { p.AddRectangle(r); return p; }
            if ((corners & RoundedCornerStyles.TopLeft) != 0) p.AddArc(r.X, r.Y, d, d, 180, 90); else p.AddLine(r.X, r.Y, r.X, r.Y);
            if ((corners & RoundedCornerStyles.TopRight) != 0) p.AddArc(r.Right - d, r.Y, d, d, 270, 90); else p.AddLine(r.Right, r.Y, r.Right, r.Y);
            if ((corners & RoundedCornerStyles.BottomRight) != 0) p.AddArc(r.Right - d, r.Bottom - d, d, d, 0, 90); else p.AddLine(r.Right, r.Bottom, r.Right, r.Bottom);
            if ((corners & RoundedCornerStyles.BottomLeft) != 0) p.AddArc(r.X, r.Bottom - d, d, d, 90, 90); else p.AddLine(r.X, r.Bottom, r.X, r.Bottom);
            p.CloseFigure();
            return p;
        }
    }
}

namespace Renvaren.Drawing
{
    public static class GraphicsAlignedStringExtensions
    {
        public static void DrawAlignedString(this Graphics g, string text, Font font, Brush brush, Rectangle rect, Alignment alignment)
        {
            GraphicsEx.DrawAlignedString(g, text, font, brush, null, rect, alignment, DrawStringOptions.NoPrefix);
        }
    }
}
