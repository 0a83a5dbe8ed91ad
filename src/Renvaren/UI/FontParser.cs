/*
 * FontParser reads a TrueType or OpenType file's table directory and, from its name table, the
 * family, subfamily, full and PostScript names of Microsoft-platform records with language id
 * 1033. Parse must run first: it checks the header, fills m_tableOffset through ReadTables, then
 * calls GetName once per name. All integers are read big-endian.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Renvaren.UI
{
    internal class FontParser
    {
        enum FontPlatform
        {
            Unicode = 0,
            Macintosh = 1,
            Iso = 2,
            Microsoft = 3,
            Custom = 4
        }

        enum Names
        {
            Family = 1,
            SubFamily = 2,
            UniqueIdentifier = 3,
            FullName = 4,
            PostScript = 6,
        }

        /// <summary>
        /// Returns null instead of throwing when the file can't be opened or parsed, and also when
        /// no family record matches.
        /// </summary>
        public static string GetFamilyNameFromFile(string filePath)
        {
            try
            {
                FontParser fp = new FontParser();
                using (FileStream fs = File.OpenRead(filePath))
                    fp.Parse(fs);
                return fp.FamilyName;
            }
            catch { }
            return null;
        }

        public string FullName { get; private set; }
        public string PostScriptName { get; private set; }
        public string FamilyName { get; private set; }
        public string SubFamilyName { get; private set; }

        const string CFF_Table = "CFF ";
        struct TableInfo
        {
            public int Offset;
            public int Length;
        }
        Dictionary<string, TableInfo> m_tableOffset;

        /// <summary>
        /// The stream must be positioned at the start of the font; any other four-byte tag throws.
        /// </summary>
        public void Parse(Stream stream)
        {

            int header = ReadInt4(stream);
            switch (header)
            {
                case 0x00010000:
                case 0x4F54544F: //CFF outlines
                case 0x74727565: //true type
                    ReadTables(stream);
                    FamilyName = GetName(Names.Family, stream);
                    SubFamilyName = GetName(Names.SubFamily, stream);
                    FullName = GetName(Names.FullName, stream);
                    PostScriptName = GetName(Names.PostScript, stream);
                    break;

                default:
                    throw new InvalidOperationException("InvalidFont " + "Invalid Font Header :" + header.ToString("X"));
            }
        }

        /// <summary>
        /// Reads the 2-byte table count and skips the three remaining 2-byte header fields. It then
        /// reads 16-byte records, each holding a 4-character tag, an ignored checksum, an offset
        /// and a length. When a tag repeats, the last record wins.
        /// </summary>
        private void ReadTables(Stream stream)
        {
            m_tableOffset = new Dictionary<string, TableInfo>();

            char[] tag = new char[4];
            int numTables = ReadInt2(stream);
            stream.Seek(6, SeekOrigin.Current);

            for (int i = 0; i < numTables; ++i)
            {
                for (int j = 0; j < 4; ++j)
                    tag[j] = ((char)stream.ReadByte());
                string stag = new string(tag);

                TableInfo info = new TableInfo();
                ReadInt4(stream);
                info.Offset = ReadInt4(stream);
                info.Length = ReadInt4(stream);
                m_tableOffset[stag] = info;
            }
        }

        /// <summary>
        /// Each call seeks from the start of the name table, so the calls can come in any order.
        /// Records are 12 bytes; non-Microsoft ones are passed over by skipping the 10 bytes after
        /// their platform field. A match's text lies at the table offset plus the storage offset
        /// plus its own offset. Throws if the font has no name table.
        /// </summary>
        private string GetName(Names id, Stream stream)
        {
            const int EnglishLangId = 1033;

            TableInfo tinfo;
            GetTableInfo("name", out tinfo);
            stream.Seek(tinfo.Offset, SeekOrigin.Begin);
            ReadInt2(stream); //format ignored
            int count = ReadInt2(stream);
            int offset = ReadInt2(stream);

            for (int i = 0; i < count; ++i)
            {
                FontPlatform platform = (FontPlatform)ReadInt2(stream);
                if (platform == FontPlatform.Microsoft)
                {
                    ReadInt2(stream); //encoding
                    int langId = ReadInt2(stream);
                    int name = ReadInt2(stream);
                    int length = ReadInt2(stream);
                    int textOffset = ReadInt2(stream);
                    if (langId == EnglishLangId && name == (int)id)
                    {
                        stream.Seek(tinfo.Offset + offset + textOffset, SeekOrigin.Begin);
                        // Only Microsoft records reach this point, so the text is always decoded
                        // as UTF-16 big-endian.
                        return ReadString(stream, length, platform == FontPlatform.Microsoft || platform == FontPlatform.Unicode);
                    }
                }
                else
                {
                    stream.Seek(10, SeekOrigin.Current);
                }
            }
            return null;
        }

        /// <summary>
        /// With mustExist false, a missing table returns false instead of throwing.
        /// </summary>
        private bool GetTableInfo(string name, out TableInfo info, bool mustExist = true)
        {
            if (!m_tableOffset.TryGetValue(name, out info))
            {
                if (mustExist)
                    throw new InvalidOperationException("InvalidFont " + "Name header not found");
                return false;
            }
            return true;
        }

        static string ReadString(Stream s, int length, bool unicode)
        {
            byte[] bytes = new byte[length];
            s.Read(bytes, 0, length);

            Encoding enc = Encoding.UTF8;
            if (unicode)
                enc = Encoding.BigEndianUnicode;

            return enc.GetString(bytes);
        }

        /// <summary>
        /// With big true, the bytes 00 01 00 00 give 0x00010000.
        /// </summary>
        static int ReadInt4(Stream s, bool big = true)
        {
            int b1 = s.ReadByte();
            int b2 = s.ReadByte();
            int b3 = s.ReadByte();
            int b4 = s.ReadByte();

            if (big)
                return (b1 << 24) | (b2 << 16) | (b3 << 8) | b4;
            else
                return (b4 << 24) | (b3 << 16) | (b2 << 8) | b1;
        }

        static int ReadInt2(Stream s, bool big = true)
        {
            int b1 = s.ReadByte();
            int b2 = s.ReadByte();

            if (big)
                return (b1 << 8) | b2;
            else
                return (b2 << 8) | b1;
        }
    }
}
