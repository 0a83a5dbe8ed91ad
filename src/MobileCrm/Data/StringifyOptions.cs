using System;

namespace MobileCrm.Data
{
	/// <summary>
	/// How JsonFactory writes JSON.
	/// </summary>
	public class StringifyOptions
	{
		public StringifyOptions()
		{
		}

		public StringifyOptions(bool addIndent = false, bool tryObjToString = false, bool escapeNonAscii = false)
		{
			AddIndent = addIndent;
			TryObjToString = tryObjToString;
			EscapeNonAscii = escapeNonAscii;
		}

		/// <summary>
		/// Members on new, indented lines.
		/// </summary>
		public bool AddIndent { get; set; }

		/// <summary>
		/// Objects that are no dictionary, list or simple value are written as their ToString() text instead of their properties.
		/// </summary>
		public bool TryObjToString { get; set; }

		/// <summary>
		/// Characters above 126 written as \uXXXX.
		/// </summary>
		public bool EscapeNonAscii { get; set; }
	}
}
