/*
 * Connects a ChromiumWebView page to the shared bridge logic through asynchronous script
 * evaluation. A script with a result callback is wrapped so the page sends its value back as a
 * "$InvokeRes" command, and HandleInternalCommand then finds the stored callback by its numeric id
 * and runs it once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using CefSharp;

namespace Renvaren.UI.WindowsMobile
{
	internal class ChromiumJSBridge : BaseJSBridge, IJavascriptBridge
	{
		private ChromiumWebView _Browser;
		public ChromiumWebView Browser
		{
			get { return _Browser; }
			set { _Browser = value; BrowserCtrl = value; }
		}

		private Dictionary<int, Action<object>> _internalHandlers = new Dictionary<int, Action<object>>();
		/// <summary>
		/// Ids start at 1 and grow by one per wrapped call; each id maps to one handler in
		/// _internalHandlers until its result arrives.
		/// </summary>
		int _lastInternalCmdId;
		const string InternalInvokeResult = "$InvokeRes";

		internal ChromiumJSBridge(ChromiumWebView browser)
			: base(browser)
		{
			_Browser = browser;
			RegisterCallback("enableDebug", (d, s, f) => 
			{ 
				_Browser?.EnableDebug();
				s("null");
			});
			RegisterCallback("disableAsync", DummyCallback);
			RegisterCallback("getWindowSize", (d, s, f) => s(String.Format(CultureInfo.InvariantCulture, "{{ 'width':{0}, 'height':{1} }}", _Browser?.Width, _Browser?.Height)));
		}

		internal void OnDocumentLoaded(string address)
		{
			IsDocumentLoaded = true;
			base.OnDocumentLoaded(address);
		}

		private static void DummyCallback(string d, Action<string> s, Action<string> f)
		{
			s("null");
		}

		public async void InvokeScript(string jsScript, Action<object> resultCallback, Action<string> errorCallback = null)
		{
			// A missing browser also returns here: the null-conditional gives null, and ?? makes
			// the test true, so the callback gets null at once.
			if (!_Browser?.CanEvaluateJavascript ?? true)
			{
				resultCallback?.Invoke(null);
				return;
			}
			
			if (resultCallback != null)
			{
				int cmdId = ++_lastInternalCmdId;
				_internalHandlers[cmdId] = resultCallback;
				// For id 3 and script "a+b" this yields
				// CrmBridge.processCommand('3','$InvokeRes',(a+b)).
				jsScript = "CrmBridge.processCommand('" + cmdId + "','" + InternalInvokeResult + "',(" + jsScript + "))";
			}
			
			string error = null;

			try
			{
				var result = await _Browser.EvaluateJavascript(jsScript);
				if (result?.Success == false)
				{
					error = result.Message;
				}
				else
				{
					return;
				}
			}
			catch (Exception e)
			{
				error = "InvokeScript error: " + e.Message;
			}
			errorCallback?.Invoke(error);
			LogError(error);
		}

		protected override bool HandleInternalCommand(string commandID, string command, string data)
		{
			if (command == InternalInvokeResult)
			{
				int cmdId;
				Action<object> callback;
				if (Int32.TryParse(commandID, out cmdId) && _internalHandlers.TryGetValue(cmdId, out callback))
				{
					_internalHandlers.Remove(cmdId);
					callback(data);
				}
				return true;
			}
			return false;
		}

		protected override void TrySyncInvokeScript(string script, Action<string> callback)
		{
			// The callback may run after this returns, once the result command comes back; a null
			// result stays null rather than becoming text.
			var cb = callback == null ? null : (Action<object>)(o => callback(o?.ToString()));
			InvokeScript(script, cb);
		}
	}
}
