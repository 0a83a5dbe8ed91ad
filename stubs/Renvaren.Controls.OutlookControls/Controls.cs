// Stand-in for the Renvaren.Controls.OutlookControls toolkit library: signature ink box (SVG load/save),
// image button (the client certificate wrapper is in ClientCertificate.cs).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml;
using Renvaren.Controls.OutlookControls.SVG;
using Alignment = Renvaren.Controls.AdvancedList.Alignment;

namespace Renvaren.Controls.OutlookControls
{
    public class ContentsChangedEventArgs : EventArgs { }

    /// <summary>Draws strokes with the mouse; the strokes are saved and loaded as SVG paths.</summary>
    public class InkBox : Control
    {
        public enum BitmapType { SVG }
        public delegate void ContentsChangedEventHandler(object sender, ContentsChangedEventArgs args);

        private SVGPathInfo m_current;

        public InkBox()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        }

        public event ContentsChangedEventHandler ContentsChanged;
        public List<SVGPathInfo> Segments { get; } = new List<SVGPathInfo>();
        public int PenWidth { get; set; } = 2;
        public bool IsReadOnly { get; set; }
        public bool IsEmpty => Segments.Count == 0;

        public void Clear() { Segments.Clear(); Invalidate(); OnContentsChanged(); }
        private void OnContentsChanged() { ContentsChanged?.Invoke(this, new ContentsChangedEventArgs()); }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(BackColor);
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using (var pen = new Pen(ForeColor, PenWidth) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round, LineJoin = System.Drawing.Drawing2D.LineJoin.Round })
                foreach (var s in Segments)
                {
                    if (s.PathData.Count > 1) e.Graphics.DrawLines(pen, s.PathData.ToArray());
                    else if (s.PathData.Count == 1) e.Graphics.FillEllipse(new SolidBrush(ForeColor), s.PathData[0].X - PenWidth / 2f, s.PathData[0].Y - PenWidth / 2f, PenWidth, PenWidth);
                }
            base.OnPaint(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (IsReadOnly || e.Button != MouseButtons.Left) return;
            m_current = new SVGPathInfo();
            m_current.PathData.Add(e.Location);
            Segments.Add(m_current);
            Invalidate();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (m_current == null) return;
            m_current.PathData.Add(e.Location);
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (m_current == null) return;
            m_current = null;
            OnContentsChanged();
        }

        /// <summary>Writes the strokes as an SVG document of polyline paths.</summary>
        public void Save(Stream output, BitmapType type, bool closeStream)
        {
            var sb = new StringBuilder();
            string color = "#" + (ForeColor.ToArgb() & 0xFFFFFF).ToString("X6", CultureInfo.InvariantCulture);
            sb.AppendFormat(CultureInfo.InvariantCulture, "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{0}\" height=\"{1}\" viewBox=\"0 0 {0} {1}\">\n", Width, Height);
            foreach (var s in Segments)
            {
                sb.Append("<path fill=\"none\" stroke=\"").Append(color).AppendFormat(CultureInfo.InvariantCulture, "\" stroke-width=\"{0}\" d=\"", PenWidth);
                for (int i = 0; i < s.PathData.Count; i++)
                    sb.AppendFormat(CultureInfo.InvariantCulture, "{0}{1:0.#} {2:0.#} ", i == 0 ? "M" : "L", s.PathData[i].X, s.PathData[i].Y);
                sb.Append("\"/>\n");
            }
            sb.Append("</svg>\n");
            byte[] bytes = Encoding.UTF8.GetBytes(sb.ToString());
            output.Write(bytes, 0, bytes.Length);
            if (closeStream) output.Close();
        }

        /// <summary>Reads the paths (M/L commands) of an SVG document as strokes.</summary>
        public void Load(Stream input, BitmapType type, bool closeStream)
        {
            Segments.Clear();
            var doc = new XmlDocument();
            doc.Load(input);
            foreach (XmlElement path in doc.GetElementsByTagName("path"))
            {
                SVGPathInfo seg = null;
                foreach (Match m in Regex.Matches(path.GetAttribute("d"), @"([MLml])?\s*(-?[\d.]+)[ ,]+(-?[\d.]+)"))
                {
                    string cmd = m.Groups[1].Value;
                    var p = new PointF(float.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture), float.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture));
                    if (seg == null || cmd == "M" || cmd == "m") { seg = new SVGPathInfo(); Segments.Add(seg); }
                    seg.PathData.Add(p);
                }
            }
            if (closeStream) input.Close();
            Invalidate();
            OnContentsChanged();
        }
    }

    /// <summary>A button showing an image and a text.</summary>
    public class ImageButton : Control
    {
        public enum ButtonType { Button, View, Link }
        private bool m_pressed;

        public ImageButton()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
        }

        public ButtonType ButtonStyle { get; set; }
        public Image ImageDefault { get { return m_image; } set { m_image = value; Invalidate(); } }
        private Image m_image;
        public Alignment ImageAlignment { get; set; } = Alignment.MiddleCenter;
        public Alignment TextAlignment { get; set; } = Alignment.BottomCenter;
        public bool StretchImage { get; set; }
        public Size MaxStretchImageSize { get; set; }
        public bool AutoTransparent { get; set; }
        public Size VistaButtonInflate { get; set; }
        public RenvarenBorderStyle BorderStyle { get; set; } = RenvarenBorderStyle.FixedSingle;
        public Color FocusedBorderColor { get; set; } = SystemColors.Highlight;
        public Color FocusedBackColor { get; set; }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Focused && FocusedBackColor.A != 0 ? FocusedBackColor : BackColor);
            Rectangle r = ClientRectangle;
            if (m_image != null)
            {
                Rectangle ir;
                if (StretchImage)
                {
                    Size max = MaxStretchImageSize.IsEmpty ? r.Size : new Size(Math.Min(r.Width, MaxStretchImageSize.Width), Math.Min(r.Height, MaxStretchImageSize.Height));
                    float f = Math.Min((float)max.Width / m_image.Width, (float)max.Height / m_image.Height);
                    ir = Renvaren.Controls.AdvancedList.AdvancedList.AlignRect(new Size((int)(m_image.Width * f), (int)(m_image.Height * f)), r, ImageAlignment);
                }
                else ir = Renvaren.Controls.AdvancedList.AdvancedList.AlignRect(m_image.Size, r, ImageAlignment);
                if (m_pressed) ir.Offset(1, 1);
                g.DrawImage(m_image, ir);
            }
            if (!string.IsNullOrEmpty(Text))
                using (var sf = Renvaren.Controls.AdvancedList.AdvancedList.CreateStringFormat(TextAlignment))
                using (var b = new SolidBrush(ForeColor))
                    g.DrawString(Text, Font, b, r, sf);
            if (BorderStyle != RenvarenBorderStyle.None)
                using (var pen = new Pen(Focused ? FocusedBorderColor : SystemColors.ControlDark)) g.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
            base.OnPaint(e);
        }

        protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }
        protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); m_pressed = true; Invalidate(); }
        protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); m_pressed = false; Invalidate(); }
    }
}

namespace Renvaren.Controls.OutlookControls.SVG
{
    /// <summary>One stroke: the points of an SVG path.</summary>
    public class SVGPathInfo
    {
        public List<PointF> PathData { get; } = new List<PointF>();
    }
}
