// Stands in for PDF Clown's org.pdfclown.documents (Document, Pages, Page): PDFsharp document and pages.
using System.Collections.Generic;
using System.Drawing;
using PdfSharp.Drawing;
using org.pdfclown.documents.interaction.forms;

namespace org.pdfclown.documents
{
	/// <summary>
	/// Wraps a PDFsharp document and its pages as Document, Pages and Page. On save, WriteForm
	/// draws the normal appearance of each field that has a widget onto its page. It then adds a
	/// widget annotation for each such field, plus an AcroForm dictionary that lists them and
	/// carries the Form's extra entries.
	/// </summary>
	public sealed class Document
	{
		internal Document(PdfSharp.Pdf.PdfDocument pdf)
		{
			Pdf = pdf;
			Pages = new Pages(this);
			Form = new Form(this);
		}

		internal PdfSharp.Pdf.PdfDocument Pdf { get; }

		public Pages Pages { get; }

		/// <summary>
		/// The interactive form (AcroForm) of the document.
		/// </summary>
		public Form Form { get; }

		/// <summary>
		/// Puts the fields added to Form into the PDF: each widget's appearance is drawn on its page
		/// and the fields go into the page annotations and the AcroForm dictionary.
		/// </summary>
		internal void WriteForm()
		{
			if (Form.Fields.Count == 0 || Form.Fields.Written)
				return;
			Form.Fields.Written = true;
			var fieldArray = new PdfSharp.Pdf.PdfArray(Pdf);
			foreach (var field in Form.Fields.Values)
			{
				var widget = field.Widget;
				if (widget == null)
					continue;
				var page = widget.Page.PdfPage;
				var box = widget.Box;
				var appearance = widget.Appearance.Normal[null];
				if (appearance != null)
				{
					using (var gfx = XGraphics.FromPdfPage(page, XGraphicsPdfPageOptions.Append))
						gfx.DrawImage(appearance.Form, box.X, box.Y, box.Width, box.Height);
				}
				var annot = new PdfSharp.Pdf.PdfDictionary(Pdf);
				Pdf.Internals.AddObject(annot);
				annot.Elements["/Type"] = new PdfSharp.Pdf.PdfName("/Annot");
				annot.Elements["/Subtype"] = new PdfSharp.Pdf.PdfName("/Widget");
				annot.Elements["/FT"] = new PdfSharp.Pdf.PdfName("/" + field.FieldType);
				annot.Elements["/T"] = new PdfSharp.Pdf.PdfString(field.Name);
				annot.Elements["/F"] = new PdfSharp.Pdf.PdfInteger(4);
				annot.Elements["/P"] = page.Reference;
				double h = page.Height.Point;
				annot.Elements["/Rect"] = new PdfSharp.Pdf.PdfRectangle(new XRect(box.Left, h - box.Bottom, box.Width, box.Height));
				var annots = page.Elements.GetArray("/Annots");
				if (annots == null)
				{
					annots = new PdfSharp.Pdf.PdfArray(Pdf);
					page.Elements["/Annots"] = annots;
				}
				annots.Elements.Add(annot.Reference);
				fieldArray.Elements.Add(annot.Reference);
			}
			var acroForm = new PdfSharp.Pdf.PdfDictionary(Pdf);
			Pdf.Internals.AddObject(acroForm);
			acroForm.Elements["/Fields"] = fieldArray;
			foreach (var entry in Form.BaseDataObject)
				acroForm.Elements["/" + entry.Key.Value] = entry.Value.ToPdfSharp();
			Pdf.Internals.Catalog.Elements["/AcroForm"] = acroForm.Reference;
		}
	}

	public sealed class Pages
	{
		readonly Document m_document;
		readonly List<Page> m_pages = new List<Page>();

		internal Pages(Document document)
		{
			m_document = document;
			foreach (var p in document.Pdf.Pages)
				m_pages.Add(new Page(p));
		}

		public int Count { get { return m_pages.Count; } }

		public Page this[int index] { get { return m_pages[index]; } }

		public void Add(Page page)
		{
			m_document.Pdf.Pages.Add(page.PdfPage);
			m_pages.Add(page);
		}
	}

	public sealed class Page
	{
		public Page(Document document)
		{
			PdfPage = new PdfSharp.Pdf.PdfPage(document.Pdf);
		}

		internal Page(PdfSharp.Pdf.PdfPage page)
		{
			PdfPage = page;
		}

		internal PdfSharp.Pdf.PdfPage PdfPage { get; private set; }

		/// <summary>
		/// Page size in points.
		/// </summary>
		public SizeF Size
		{
			get { return new SizeF((float)PdfPage.Width.Point, (float)PdfPage.Height.Point); }
			set
			{
				PdfPage.Width = XUnit.FromPoint(value.Width);
				PdfPage.Height = XUnit.FromPoint(value.Height);
			}
		}
	}
}
