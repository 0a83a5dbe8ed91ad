/*
 * Connects a WinForms WebBrowser page to the shared bridge logic using the IE script engine's
 * eval. Commands from the page come in through ProcessCommand and script calls go out through
 * InvokeScript; both are normally posted to the browser's UI thread with BeginInvoke, but the page
 * can switch to direct calls with the "disableAsync" command.
 */
using System;

using System.Globalization;
using System.Windows.Forms;

namespace Renvaren.UI.WindowsMobile
{
	[System.Runtime.InteropServices.ComVisible(true)]
	public class IEJSBridge : BaseJSBridge, IJavascriptBridge
	{
		bool _disableAsync;
		WebBrowser _Browser;

		internal IEJSBridge(WebBrowser browser)
			: base(browser)
		{
			_Browser = browser;
			_Browser.DocumentCompleted += OnDocumentLoaded;
			RegisterCallback("enableDebug", (d, s, f) => { _Browser.ScriptErrorsSuppressed = false; s("null"); });
			// Any value other than a case-insensitive "false" turns direct mode on: "False" clears
			// it, while "true", "1" or null set it.
			RegisterCallback("disableAsync", (d, s, f) => { _disableAsync = String.Compare(d, "false", true) != 0; s("null"); });
			RegisterCallback("getWindowSize", (d, s, f) => s(String.Format(CultureInfo.InvariantCulture, "{{ 'width':{0}, 'height':{1} }}", _Browser.Width, _Browser.Height)));
		}

		private void OnDocumentLoaded(object sender, WebBrowserDocumentCompletedEventArgs e)
		{
			// Blank-page loads are skipped, so IsDocumentLoaded and DocumentLoaded reflect only
			// real documents.
			if (e.Url.AbsoluteUri != "about:blank")
			{
				IsDocumentLoaded = true;
				var doc = _Browser.Document;
				if (doc != null)
					doc.BackColor = Platform.AppStyle.ListBackground;

				OnDocumentLoaded(e.Url.AbsoluteUri);
			}
		}


		/// <summary>
		/// Invokes script in browser. Works only for IE.
		/// </summary>
		/// <param name="jsScript">Javascript command to execute on eval.</param>
		public void InvokeScript(string jsScript, Action<object> resultCallback, Action<string> errorCallback = null)
		{
			Action<WebBrowser> action =
				(browser) =>
				{
					try
					{
						object result = browser.Document.InvokeScript("eval", new object[] { jsScript });
						if (resultCallback != null)
							resultCallback(result);
					}
					catch (Exception ex)
					{
						var error = ex.Message;
						if (errorCallback != null)
							errorCallback(error);
						LogError(error);
					}
				};

			if (_disableAsync)
			{
				// no invoke needed but needed for PocketBrowser
				action(_Browser);
				return;
			}

			_Browser.BeginInvoke(action, _Browser);
		}

		protected override void TrySyncInvokeScript(string script, Action<string> callback)
		{
			// Runs eval on the calling thread and hands the callback its result at once, as text,
			// or null when eval returned null.
			var retObj = _Browser.Document.InvokeScript("eval", new object[] { script });
			if (callback != null)
				callback(retObj == null ? null : retObj.ToString());
		}

		public void ProcessCommand(string commandID, string command, string data)
		{
			// Only one thread is available (some are still there, but something new is blocking). So must use invoke.
			if (_disableAsync)
			{
				//for PB
				_ProcessCommand(commandID, command, data);
				return;
			}

			_Browser.BeginInvoke(new Action<string, string, string>(_ProcessCommand), commandID, command, data);
		}

		protected override bool HandleInternalCommand(string commandID, string command, string data)
		{
			// No command is handled here, so every one goes on to the base callback handling.
			return false;
		}
	}
}
