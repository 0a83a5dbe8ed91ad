namespace EnhancedMetafile
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    /// <summary>
    /// Writes an Enhanced Metafile (EMF) to a stream: the drawing calls are recorded, and Dispose
    /// writes the header (with the bounds of all points), the records and the end-of-file record.
    /// Coordinates are device pixels of a 100 dpi reference device.
    /// </summary>
    public class EnhancedMetafile : IDisposable
    {
        const int DevicePixels = 1000;
        const int DeviceMillimeters = 254;

        readonly Stream m_output;
        readonly MemoryStream m_records = new MemoryStream();
        readonly BinaryWriter m_writer;
        int m_recordCount;
        int m_maxHandle;
        int m_left = int.MaxValue, m_top = int.MaxValue, m_right = int.MinValue, m_bottom = int.MinValue;

        public EnhancedMetafile(Stream output)
        {
            m_output = output;
            m_writer = new BinaryWriter(m_records);
        }

        void Record(MetaChunkType type, params uint[] values)
        {
            m_writer.Write((uint)type);
            m_writer.Write((uint)(8 + 4 * values.Length));
            foreach (uint v in values)
                m_writer.Write(v);
            m_recordCount++;
        }

        public void SaveDC() { Record(MetaChunkType.EMR_SAVEDC); }

        public void RestoreDC(int savedDC) { Record(MetaChunkType.EMR_RESTOREDC, unchecked((uint)savedDC)); }

        public void SetICMode(int mode) { Record(MetaChunkType.EMR_SETICMMODE, (uint)mode); }

        public void SetMiterLimit(int limit) { Record(MetaChunkType.EMR_SETMITERLIMIT, (uint)limit); }

        public void SelectObject(StockObject stockObject) { Record(MetaChunkType.EMR_SELECTOBJECT, (uint)stockObject); }

        public void SelectObject(int handle) { Record(MetaChunkType.EMR_SELECTOBJECT, (uint)handle); }

        public void DeleteObject(int handle) { Record(MetaChunkType.EMR_DELETEOBJECT, (uint)handle); }

        /// <summary>
        /// Creates a solid pen of the given width, COLORREF color and style in handle slot handle.
        /// </summary>
        public void ExtCreatePen(int handle, int width, int color, PenStyle style, int hatch)
        {
            m_maxHandle = Math.Max(m_maxHandle, handle);
            // ihPen, offBmi, cbBmi, offBits, cbBits, then LOGPEN_EX: style, width, brush style (solid), color, hatch, no style entries
            Record(MetaChunkType.EMR_EXTCREATEPEN, (uint)handle, 0, 0, 0, 0, (uint)style, (uint)width, 0, (uint)color, (uint)hatch, 0);
        }

        /// <summary>
        /// Draws a polyline through the points given as x, y pairs.
        /// </summary>
        public void DrawPolyLine(List<int> points)
        {
            int count = points.Count / 2;
            int left = int.MaxValue, top = int.MaxValue, right = int.MinValue, bottom = int.MinValue;
            for (int i = 0; i < count; i++)
            {
                left = Math.Min(left, points[2 * i]);
                right = Math.Max(right, points[2 * i]);
                top = Math.Min(top, points[2 * i + 1]);
                bottom = Math.Max(bottom, points[2 * i + 1]);
            }
            m_left = Math.Min(m_left, left);
            m_top = Math.Min(m_top, top);
            m_right = Math.Max(m_right, right);
            m_bottom = Math.Max(m_bottom, bottom);

            m_writer.Write((uint)MetaChunkType.EMR_POLYLINE16);
            m_writer.Write((uint)(28 + 4 * count));
            m_writer.Write(left); m_writer.Write(top); m_writer.Write(right); m_writer.Write(bottom);
            m_writer.Write((uint)count);
            for (int i = 0; i < count; i++)
            {
                m_writer.Write((short)points[2 * i]);
                m_writer.Write((short)points[2 * i + 1]);
            }
            m_recordCount++;
        }

        public void Dispose()
        {
            if (m_left > m_right)
                m_left = m_top = m_right = m_bottom = 0;
            Record(MetaChunkType.EMR_EOF, 0, 16, 20);
            m_writer.Flush();

            const int headerSize = 88;
            var w = new BinaryWriter(m_output);
            w.Write((uint)MetaChunkType.EMR_HEADER);
            w.Write((uint)headerSize);
            w.Write(m_left); w.Write(m_top); w.Write(m_right); w.Write(m_bottom);
            // frame in 0.01 mm: 100 dpi gives 25.4 per pixel
            w.Write((int)(m_left * 25.4)); w.Write((int)(m_top * 25.4)); w.Write((int)(m_right * 25.4)); w.Write((int)(m_bottom * 25.4));
            w.Write(0x464D4520u);               // " EMF"
            w.Write(0x00010000u);               // version
            w.Write((uint)(headerSize + m_records.Length));
            w.Write((uint)(m_recordCount + 1));
            w.Write((ushort)(m_maxHandle + 1));
            w.Write((ushort)0);
            w.Write(0u); w.Write(0u); w.Write(0u);  // no description, no palette
            w.Write(DevicePixels); w.Write(DevicePixels);
            w.Write(DeviceMillimeters); w.Write(DeviceMillimeters);
            w.Write(m_records.ToArray());
            w.Flush();
            m_writer.Dispose();
        }
    }
}
