// Stands in for PDF Clown's org.pdfclown.files.File: a PDF file to create or open, kept as a PDFsharp
// document.
using System;
using PdfSharp.Pdf.IO;

namespace org.pdfclown.files
{
	public enum SerializationModeEnum
	{
		Standard,
		Incremental,
		Compact
	}

	public sealed class File : IDisposable
	{
		public File()
		{
			Document = new org.pdfclown.documents.Document(new PdfSharp.Pdf.PdfDocument());
		}

		/// <summary>
		/// Opens an existing PDF for reading.
		/// </summary>
		public File(System.IO.Stream stream)
		{
			Document = new org.pdfclown.documents.Document(PdfReader.Open(stream, PdfDocumentOpenMode.Import));
		}

		public org.pdfclown.documents.Document Document { get; private set; }

		/// <summary>
		/// Writes the document to the stream, which stays open.
		/// </summary>
		public void Save(System.IO.Stream stream, SerializationModeEnum mode)
		{
			Document.WriteForm();
			Document.Pdf.Save(stream, false);
		}

		public void Dispose()
		{
			if (Document != null)
				Document.Pdf.Dispose();
			Document = null;
		}
	}
}
