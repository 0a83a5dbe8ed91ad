/*
 * Contract for a native web view. Callers initialize it with a frame id and an
 * IWebViewEventHandler, then navigate to URLs or HTML strings, build content and storage URIs, run
 * scripts by frame id, and print to pages.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI.Xaml;
using System.Threading.Tasks;
using Windows.Foundation;
using Microsoft.UI.Xaml.Controls;

namespace Renvaren.UI.WindowsRT
{
	interface INativeWebView
	{
		string ExplicitUserAgent { get; set; }
		void Initialize(Guid iFrameId, IWebViewEventHandler handler);
		void Clear();

		bool IsDocumentLoaded { get; set; }
		bool ReportInnerFrameLoads { get; set; }
		void Focus(FocusState keyboard);

		void Navigate(string url);
		Task NavigateToString(string htmlContent);
		string MakeContentUri(string path);
		string MakeStorageUri(string path);
		/// <summary>
		/// The error callback may be left out, since it defaults to null.
		/// </summary>
		Task InvokeScript(Guid iFrameId, string jsScript, Action<object> resultCallback, Action<string> errorCallback = null);
		Task<System.Collections.Generic.IList<Microsoft.UI.Xaml.Controls.Page>> Print();
	}
}
