// Stands in for ZipStorer (a small zip reader/writer), with the members the program calls, on
// System.IO.Compression.ZipArchive.
using System;
using System.Collections.Generic;
using System.IO;

namespace System.IO.Compression
{
	public class ZipStorer : IDisposable
	{
		public enum Compression : ushort
		{
			Store = 0,
			Deflate = 8
		}

		public struct ZipFileEntry
		{
			public Compression Method;
			public string FilenameInZip;
			public long FileSize;
			public long CompressedSize;
			public DateTime ModifyTime;
			public string Comment;

			public override string ToString() { return FilenameInZip; }
		}

		readonly Stream m_stream;
		ZipArchive m_archive;

		ZipStorer(Stream stream, ZipArchiveMode mode)
		{
			m_stream = stream;
			m_archive = new ZipArchive(stream, mode, true);
		}

		/// <summary>
		/// Starts a new zip written to the stream.
		/// </summary>
		public static ZipStorer Create(Stream stream, string comment)
		{
			return new ZipStorer(stream, ZipArchiveMode.Create);
		}

		public static ZipStorer Open(Stream stream, FileAccess access)
		{
			return new ZipStorer(stream, access == FileAccess.Read ? ZipArchiveMode.Read : ZipArchiveMode.Update);
		}

		/// <summary>
		/// Adds the rest of source (from its current position) as a file of the zip.
		/// </summary>
		public void AddStream(Compression method, string filenameInZip, Stream source, DateTime modTime, string comment)
		{
			var entry = m_archive.CreateEntry(filenameInZip, method == Compression.Store ? CompressionLevel.NoCompression : CompressionLevel.Optimal);
			entry.LastWriteTime = modTime;
			using (var target = entry.Open())
				source.CopyTo(target);
		}

		public List<ZipFileEntry> ReadCentralDir()
		{
			var result = new List<ZipFileEntry>();
			foreach (var e in m_archive.Entries)
				result.Add(new ZipFileEntry
				{
					Method = e.CompressedLength == e.Length ? Compression.Store : Compression.Deflate,
					FilenameInZip = e.FullName,
					FileSize = e.Length,
					CompressedSize = e.CompressedLength,
					ModifyTime = e.LastWriteTime.DateTime
				});
			return result;
		}

		public bool ExtractFile(ZipFileEntry entry, Stream target)
		{
			var e = m_archive.GetEntry(entry.FilenameInZip);
			if (e == null)
				return false;
			using (var source = e.Open())
				source.CopyTo(target);
			return true;
		}

		/// <summary>
		/// Writes the central directory; closeStream also closes the underlying stream.
		/// </summary>
		public void Close(bool closeStream = true)
		{
			if (m_archive == null)
				return;
			m_archive.Dispose();
			m_archive = null;
			if (closeStream)
				m_stream.Dispose();
		}

		public void Dispose()
		{
			Close();
		}
	}
}
