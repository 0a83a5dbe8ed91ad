/*
 * Abstracts a browser control: address, JavaScript bridge, link-opening switches and user agent;
 * document-completed and drag-over events; and clearing, loading a stream by MIME type, setting
 * credentials, and header padding.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace Renvaren.UI.WindowsMobile
{
	public interface IWebBrowser
	{				
		string Address { get; }

		IJavascriptBridge JSBridge { get; }

		bool OpenExternalURLs { get; set; }

		bool OpenLinksInBrowser { get; set; }

		string UserAgent { get; set; }

		event WebBrowserDocumentCompletedEventHandler DocumentCompleted;

		event EventHandler DragOver;

		void Clear(bool force);

		void Load(string fileName, string mimeType, Stream input);

		void SetCredentials(string url, string userName, string password);

		void UpdateHeaderPadding(Control header);
	}
}
