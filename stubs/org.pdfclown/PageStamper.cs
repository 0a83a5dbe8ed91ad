// Stands in for PDF Clown's PageStamper (org.pdfclown.tools): draws over an existing page.
using org.pdfclown.documents;
using org.pdfclown.documents.contents.composition;

namespace org.pdfclown.tools
{
	public sealed class PageStamper
	{
		Page m_page;
		PrimitiveComposer m_foreground;

		public Page Page
		{
			get { return m_page; }
			set
			{
				Flush();
				m_page = value;
				m_foreground = value == null ? null : new PrimitiveComposer(value);
			}
		}

		/// <summary>
		/// Composer drawing on top of the page's contents.
		/// </summary>
		public PrimitiveComposer Foreground { get { return m_foreground; } }

		public void Flush()
		{
			if (m_foreground != null)
				m_foreground.Flush();
		}
	}
}
