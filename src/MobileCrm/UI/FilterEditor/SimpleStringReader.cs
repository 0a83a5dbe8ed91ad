/*
 * Wraps a TextReader with a one-line lookahead, so PeekLine can test for more input without
 * consuming the line.
 */
using System.IO;


namespace MobileCrm.UI.FilterEditor {
	public class SimpleStringReader {
		TextReader m_reader;
		string m_peekLine;
		public SimpleStringReader(TextReader reader) { m_reader = reader; }
		public string ReadLine() {
			if(m_peekLine != null) {
				string result = m_peekLine;
				m_peekLine = null;
				return result;
			}
			return m_reader.ReadLine();
		}
		public string PeekLine() {
			// A buffered line is returned again by the next ReadLine.
			if(m_peekLine == null) m_peekLine = m_reader.ReadLine();
			return m_peekLine;
		}
	}
}
