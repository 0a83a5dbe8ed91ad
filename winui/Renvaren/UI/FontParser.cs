/*
 * Reads a TrueType/OpenType font's table directory and takes the family, subfamily, full and
 * PostScript names from its "name" table. Parse must see the stream from the start of the font,
 * because table offsets are later sought from the beginning, and the stream must be seekable.
 * ReadTables fills the table map that every GetName call then uses to seek into the name table.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Renvaren.UI
{
    internal class FontParser
	{
        private const string CFF_Table = "CFF ";

        /// <summary>
        /// The values are the name IDs stored in name records.
        /// </summary>
        private enum Names
        {
            Family = 1,
            SubFamily = 2,
            UniqueIdentifier = 3,
            FullName = 4,
            PostScript = 6,
        }

        private enum FontPlatform
        {
            Unicode = 0,
            Macintosh = 1,
            Iso = 2,
            Microsoft = 3,
            Custom = 4,
        }

        private struct TableInfo
        {
            public int Offset;
            public int Length;
        }
        /// <summary>
        /// Any failure, including a missing file, an unknown header or a missing name table, yields
        /// null.
        /// </summary>
        public static string GetFamilyNameFromFile(string filePath)
        {
            try
            {
                FontParser fparser = new FontParser();
                using (FileStream reader = File.OpenRead(filePath))
                {
                    fparser.Parse(reader);
                }

                return fparser.FamilyName;
            }
            catch { }
            return null;
        }

        public string FullName { get; private set; }

        public string PostScriptName { get; private set; }

        public string FamilyName { get; private set; }

        public string SubFamilyName { get; private set; }

        public void Parse(Stream stream)
        {
            // The first four bytes hold the font version tag, read big-endian.
            int i = ReadInt4(stream);
            switch (i)
            {
                case 0x00010000:
                case 0x4F54544F:    // 'OTTO'
                case 0x74727565:    // 'true'
                    ReadTables(stream);
                    FamilyName = GetName(Names.Family, stream);
                    SubFamilyName = GetName(Names.SubFamily, stream);
                    FullName = GetName(Names.FullName, stream);
                    PostScriptName = GetName(Names.PostScript, stream);
                    break;
                default:
                    throw new System.InvalidOperationException("InvalidFont Invalid Font Header :" + i.ToString("X"));
            }

        }

        Dictionary<string, TableInfo> m_tableOffset;
        /// <summary>
        /// The directory begins with a 2-byte table count and three 2-byte search fields, then
        /// 16-byte records of tag, checksum, offset and length. A repeated tag keeps the last
        /// record.
        /// </summary>
        void ReadTables(Stream stream)
        {
            m_tableOffset = new Dictionary<string, TableInfo>();
            char[] tbuf = new char[4];

            int count = ReadInt2(stream);
            stream.Seek(6, SeekOrigin.Current);//<--skip search range

            for (int i = 0; i < count; i++)
            {
                for (int j = 0; j < 4; j++)
                {
                    // Each tag byte becomes one character, so the four bytes of "name" give the
                    // key "name".
                    tbuf[j] = (char)stream.ReadByte();
                }

                string name = new string(tbuf);
                TableInfo tbl = new TableInfo();
                ReadInt4(stream); //skip chechsum
                tbl.Offset = ReadInt4(stream);
                tbl.Length = ReadInt4(stream);
                m_tableOffset[name] = tbl;
            }
        }
        const int EnglishLangId = 0x0409;

        /// <summary>
        /// Seeks to the name table on every call, so the four lookups are independent. The header
        /// holds format, record count and string-storage offset, and each record has six 2-byte
        /// fields. The first Microsoft-platform record with English language and the requested ID
        /// wins; null if none matches.
        /// </summary>
        string GetName(Names id, Stream stream)
        {
            TableInfo info;
            GetTableInfo("name", out info);
            stream.Seek(info.Offset, SeekOrigin.Begin);
            ReadInt2(stream);
            int nameCount = ReadInt2(stream);
            int strBase = ReadInt2(stream);
            for (int i = 0; i < nameCount; i++)
            {
                FontPlatform pfid = (FontPlatform)ReadInt2(stream);

                if (pfid == FontPlatform.Microsoft)
                {
                    ReadInt2(stream); //encoding ID
                    int langId = ReadInt2(stream);
                    int nameId = ReadInt2(stream);
                    int lenght = ReadInt2(stream);
                    int offset = ReadInt2(stream);
                    if (langId == EnglishLangId && nameId == (int)id)
                    {
                        // A string's offset is relative to the storage area, which is relative to
                        // the table start: with the table at 1000, storage at 200 and a record
                        // offset of 16, reading starts at 1216.
                        stream.Seek(info.Offset + (strBase + offset), SeekOrigin.Begin);
                        return ReadString(stream, lenght, (pfid == FontPlatform.Microsoft || pfid == FontPlatform.Unicode));
                    }
                }
                else
                {
                    //for Windows-only platform
                    stream.Seek(10, SeekOrigin.Current);
                }

            }

            return null;
        }

        bool GetTableInfo(string name, out TableInfo info, bool mustExist = true)
        {
            if (!m_tableOffset.TryGetValue(name, out info))
            {
                if (mustExist)
                {
                    throw new System.InvalidOperationException("InvalidFont Name header not found");
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Decodes the bytes as UTF-16 big-endian when unicode is set, otherwise as UTF-8.
        /// </summary>
        static string ReadString(Stream s, int length, bool unicode)
        {
            byte[] buf = new byte[length];
            s.Read(buf, 0, length);
            var enc = Encoding.UTF8;
            if (unicode)
                enc = Encoding.BigEndianUnicode;
            return enc.GetString(buf);
        }

        /// <summary>
        /// Big-endian by default, as font files store integers: bytes 00 01 00 00 give 0x00010000.
        /// </summary>
        static int ReadInt4(Stream s, bool big = true)
        {
            int b1 = s.ReadByte();
            int b2 = s.ReadByte();
            int b3 = s.ReadByte();
            int b4 = s.ReadByte();
            if (big)
            {
                return (b1 << 24) | (b2 << 16) | (b3 << 8) | b4;
            }
            else
            {
                return (b4 << 24) | (b3 << 16) | (b2 << 8) | b1;
            }
        }

        /// <summary>
        /// This is the two-byte variant: big-endian bytes 01 02 give 0x0102 (258).
        /// </summary>
        static int ReadInt2(Stream s, bool big = true)
        {
            int b1 = s.ReadByte();
            int b2 = s.ReadByte();
            if (big)
            {
                return (b1 << 8) | b2;
            }
            else
            {
                return (b2 << 8) | b1;
            }
        }
	}
}
