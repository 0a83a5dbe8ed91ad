// Stand-in for CefSharp.WinForms.ChromiumWebBrowser (embedded Chromium, a renderer not served here).
// A plain control that loads no pages and runs no script: its browser is initialized when the control's
// window is made, as Chromium's is, and its main frame answers every script with a failed response.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CefSharp.WinForms
{
	public class ChromiumWebBrowser : Control, IWebBrowser
	{
		public ChromiumWebBrowser()
		{
			JavascriptObjectRepository = new ObjectRepository();
		}

		public string Address { get; private set; }
		public bool IsBrowserInitialized { get; private set; }
		public bool IsLoading { get; private set; }
		public IBrowser BrowserCore { get; private set; }

		public IRequestHandler RequestHandler { get; set; }
		public IFocusHandler FocusHandler { get; set; }
		public IJsDialogHandler JsDialogHandler { get; set; }
		public IDragHandler DragHandler { get; set; }
		public IKeyboardHandler KeyboardHandler { get; set; }
		public IJavascriptObjectRepository JavascriptObjectRepository { get; }

		public event EventHandler<FrameLoadEndEventArgs> FrameLoadEnd;
		public event EventHandler IsBrowserInitializedChanged;

		public IBrowser GetBrowser() => BrowserCore;

		public IFrame GetMainFrame() => BrowserCore?.MainFrame;

		protected override void OnHandleCreated(EventArgs e)
		{
			base.OnHandleCreated(e);
			if (IsBrowserInitialized)
				return;
			BrowserCore = new EmptyBrowser();
			IsBrowserInitialized = true;
			IsBrowserInitializedChanged?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// Load only records the address. Unlike CefSharp, it navigates nowhere, so FrameLoadEnd is
		/// never raised.
		/// </summary>
		public void Load(string url)
		{
			Address = url;
		}

		public bool LoadHtml(string html, string url)
		{
			Address = url;
			return false;
		}

		public Task LoadUrlAsync(string url)
		{
			Address = url;
			return Task.FromResult(0);
		}

		public void ShowDevTools()
		{
		}

		class EmptyBrowser : IBrowser, IFrame
		{
			public bool IsValid => true;
			public IFrame MainFrame => this;
			public string Identifier => "main";
			public void Reload(bool ignoreCache) { }
			public void ShowDevTools() { }
			/// <summary>
			/// Every script fails here with Success false and no Result, whereas CefSharp runs it
			/// in the frame.
			/// </summary>
			public Task<JavascriptResponse> EvaluateScriptAsync(string script, string scriptUrl, int startLine) =>
				Task.FromResult(new JavascriptResponse { Success = false, Message = "No script engine" });
		}

		class ObjectRepository : IJavascriptObjectRepository
		{
			readonly Dictionary<string, object> _objects = new Dictionary<string, object>();
			public JavascriptBindingSettings Settings { get; } = new JavascriptBindingSettings();
			public void Register(string name, object objectToBind, bool isAsync, BindingOptions options) => _objects[name] = objectToBind;
			public void UnRegisterAll() => _objects.Clear();
		}
	}
}
