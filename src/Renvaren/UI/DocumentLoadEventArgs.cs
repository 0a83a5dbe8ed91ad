using System;

namespace Renvaren.UI
{
	/// <summary>
	/// Arguments of document loaded event
	/// </summary>
	public class DocumentLoadedEventArgs : EventArgs
	{
		private string _url;
		/// <summary>
		/// URL of the document.
		/// </summary>
		public string Url
		{
			get { return this._url; }
		}

		public DocumentLoadedEventArgs(string url)
		{
			this._url = url;
		}
	}

	/// <summary>
	/// Arguments of document load started event
	/// </summary>
	public class DocumentLoadStartedEventArgs : DocumentLoadedEventArgs
	{
		/// <summary>
		/// Set <see langword="true"/> to stop document loading.
		/// </summary>
		public bool Cancel { get; set; }

		public DocumentLoadStartedEventArgs(string url) : base(url)
		{
		}
	}
}
