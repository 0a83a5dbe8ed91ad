using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Printing;
using Windows.Data.Pdf;
using Windows.Graphics.Printing;
using Windows.Storage;

namespace Renvaren.UI.WindowsRT
{
	/// <summary>
	/// Prints a document through the system print dialog of the main window: a PDF is rendered
	/// page by page into image pages, an image goes on one page, a web page is printed as the web
	/// view renders it. Errors go to the callback given at construction.
	/// </summary>
	internal class Printer
	{
		readonly Action<object> m_onError;
		readonly PrintDocument m_document = new PrintDocument();
		IList<Page> m_pages = new List<Page>();
		PrintManager m_manager;

		public Printer(Action<object> onError)
		{
			m_onError = onError;
			m_document.Paginate += (s, e) => m_document.SetPreviewPageCount(m_pages.Count, PreviewPageCountType.Final);
			m_document.GetPreviewPage += (s, e) => m_document.SetPreviewPage(e.PageNumber, m_pages[e.PageNumber - 1]);
			m_document.AddPages += (s, e) =>
			{
				foreach (var page in m_pages)
					m_document.AddPage(page);
				m_document.AddPagesComplete();
			};
		}

		public void RegisterForPrinting()
		{
			m_manager = PrintManagerInterop.GetForWindow(BaseApplication.GetCurrentWindowHandle());
			m_manager.PrintTaskRequested += OnPrintTaskRequested;
		}

		public void UnregisterForPrinting()
		{
			if (m_manager != null)
				m_manager.PrintTaskRequested -= OnPrintTaskRequested;
			m_manager = null;
		}

		void OnPrintTaskRequested(PrintManager sender, PrintTaskRequestedEventArgs args)
		{
			var source = m_document.DocumentSource;
			args.Request.CreatePrintTask("Print", request => request.SetSource(source));
		}

		/// <summary>The pages are laid out outside the form's visible area; nothing is needed for that here.</summary>
		public void PreparePrintCanvas(IForm form)
		{
			m_pages.Clear();
		}

		/// <summary>Builds the pages of the document; false (and the error reported) when it cannot be printed.</summary>
		public async Task<bool> PreparePrintContent(string path, DocumentKind kind, INativeWebView webView)
		{
			try
			{
				if (kind == DocumentKind.WebPage && webView != null)
					m_pages = await webView.Print() ?? new List<Page>();
				else if (kind == DocumentKind.Image)
					m_pages = new List<Page> { await CreateImagePage(await StorageFile.GetFileFromPathAsync(path)) };
				else
					m_pages = await RenderPdf(await StorageFile.GetFileFromPathAsync(path));
				return m_pages.Count > 0;
			}
			catch (Exception ex)
			{
				m_onError?.Invoke(ex);
				return false;
			}
		}

		public async Task ShowPrintUIAsync()
		{
			try
			{
				await PrintManagerInterop.ShowPrintUIForWindowAsync(BaseApplication.GetCurrentWindowHandle());
			}
			catch (Exception ex)
			{
				m_onError?.Invoke(ex);
			}
		}

		/// <summary>The pages of a PDF in the temporary folder, each rendered as an image page.</summary>
		public static async Task<IList<Page>> CreatePdfPages(string fileName)
		{
			var file = await ApplicationData.Current.TemporaryFolder.GetFileAsync(fileName);
			return await RenderPdf(file);
		}

		static async Task<IList<Page>> RenderPdf(StorageFile file)
		{
			var pdf = await PdfDocument.LoadFromFileAsync(file);
			var pages = new List<Page>();
			for (uint i = 0; i < pdf.PageCount; i++)
			{
				using (var pdfPage = pdf.GetPage(i))
				using (var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream())
				{
					await pdfPage.RenderToStreamAsync(stream);
					var bitmap = new BitmapImage();
					await bitmap.SetSourceAsync(stream);
					pages.Add(CreatePage(bitmap));
				}
			}
			return pages;
		}

		static async Task<Page> CreateImagePage(StorageFile file)
		{
			using (var stream = await file.OpenReadAsync())
			{
				var bitmap = new BitmapImage();
				await bitmap.SetSourceAsync(stream);
				return CreatePage(bitmap);
			}
		}

		static Page CreatePage(BitmapImage image)
		{
			var page = new ImagePage();
			((Image)((FrameworkElement)page.Content).FindName("printImage")).Source = image;
			return page;
		}
	}
}
