// Stand-in for CefSharp.WinForms.ChromiumWebBrowser (embedded Chromium, a renderer not served here).
// A plain control that loads no pages: its browser never gets initialized, so no page or script runs.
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

		class ObjectRepository : IJavascriptObjectRepository
		{
			readonly Dictionary<string, object> _objects = new Dictionary<string, object>();
			public JavascriptBindingSettings Settings { get; } = new JavascriptBindingSettings();
			public void Register(string name, object objectToBind, bool isAsync, BindingOptions options) => _objects[name] = objectToBind;
			public void UnRegisterAll() => _objects.Clear();
		}
	}
}
