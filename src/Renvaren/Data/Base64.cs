using System;

namespace Renvaren.Data
{
	/// <summary>
	/// Streaming base64 decoding over byte buffers (ASCII base64 text in, binary out).
	/// </summary>
	public static class Base64
	{
		/// <summary>
		/// Decodes the complete 4-character groups of src[0..length) into dest (dest may be src: output never overtakes input).
		/// Characters outside the base64 alphabet (line breaks, spaces) are skipped. Returns the bytes written;
		/// consumed gets the count of input bytes used, so an incomplete trailing group can be kept for the next call.
		/// </summary>
		public static int DecodeBytes(byte[] src, ref int consumed, int length, byte[] dest)
		{
			int written = 0, n = 0, bits = 0, pad = 0;
			consumed = 0;
			for (int i = 0; i < length; i++)
			{
				int c = src[i], v;
				if (c >= 'A' && c <= 'Z') v = c - 'A';
				else if (c >= 'a' && c <= 'z') v = c - 'a' + 26;
				else if (c >= '0' && c <= '9') v = c - '0' + 52;
				else if (c == '+' || c == '-') v = 62;
				else if (c == '/' || c == '_') v = 63;
				else if (c == '=') { v = 0; pad++; }
				else continue;
				bits = (bits << 6) | v;
				if (++n == 4)
				{
					dest[written++] = (byte)(bits >> 16);
					if (pad < 2) dest[written++] = (byte)(bits >> 8);
					if (pad < 1) dest[written++] = (byte)bits;
					n = bits = pad = 0;
					consumed = i + 1;
				}
			}
			return written;
		}
	}
}
