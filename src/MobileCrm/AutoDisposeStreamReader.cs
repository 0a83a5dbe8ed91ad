/*
 * StreamReader that disposes the stream it was built on; Create also disposes that stream if
 * building the reader throws.
 */
using System;
using System.IO;

namespace MobileCrm
{
	internal class AutoDisposeStreamReader : StreamReader
	{
		private Stream m_baseStream;

		public static StreamReader Create(Func<Stream> getStream)
		{
			Stream stream = null;
			try
			{
				stream = getStream();
				return new AutoDisposeStreamReader(stream);
			}
			catch
			{
				stream?.Dispose();
				throw;
			}
		}

		public AutoDisposeStreamReader(Stream stream)
			: base(stream)
		{
			m_baseStream = stream;
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && m_baseStream != null)
			{
				m_baseStream.Dispose();
				// Nulled so a second Dispose call does not dispose the stream again.
				m_baseStream = null;
			}
			base.Dispose(disposing);
		}
	}
}
