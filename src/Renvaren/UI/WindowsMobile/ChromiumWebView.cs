/*
 * Provides a WinForms control that hosts a pooled ReusableCefBrowser, obtained lazily the first
 * time Browser is read and returned to the pool on Dispose or a forced Clear. Content requested
 * before the browser has initialized is held as a pending URL or HTML string and loaded when
 * initialization completes. Navigation, user agent and credential settings are forwarded to the
 * browser's BrowserRequestHandler. CEF events arrive off the UI thread and are marshalled through
 * AppForm before they raise DocumentCompleted or notify the ChromiumJSBridge.
 */
using CefSharp;
using CefSharp.Enums;
using CefSharp.WinForms.Host;
using CefSharp.Web;
using CefSharp.WinForms;
using System;
using System.IO;
using System.Windows.Forms;
using System.Globalization;
using Renvaren.Controls.OutlookControls;
using Renvaren.Controls.AdvancedList;
using System.Threading.Tasks;
using System.Collections;
using System.Collections.Generic;
using Renvaren.Controls.AccessibleControls;

namespace Renvaren.UI.WindowsMobile
{
    internal class ChromiumWebView : Control, IWebBrowser, IDragHandler
    {
        internal const string BlankPage = "about:blank";
        /// <summary>
        /// This is the script-visible name under which each ReusableCefBrowser registers its
        /// CEFBoundObject.
        /// </summary>
        internal const string JSObjectName = "CrmBridge";

        /// <summary>
        /// Stays null until Browser is first read, and is reset to null when the browser is
        /// detached or discarded.
        /// </summary>
        private ReusableCefBrowser _browser;
        private ChromiumJSBridge _jsBridge;
        /// <summary>
        /// Holds a pending load until the browser initializes. When both this and _htmlDataToLoad
        /// are set, the URL wins and the HTML is not loaded.
        /// </summary>
        private string _urlToLoad;
        private string _htmlDataToLoad;
        private bool _debugEnabled;

        public string Address
        {
            get
            {
                var uri = _browser?.Address;
                return uri ?? BlankPage;
            }
        }

        public event WebBrowserDocumentCompletedEventHandler DocumentCompleted;

        /// <summary>
        /// Reading this creates a browser through Browser if none exists yet. The cast relies on
        /// ReusableCefBrowser installing a BrowserRequestHandler.
        /// </summary>
        private BrowserRequestHandler RequestHandler => (BrowserRequestHandler)Browser.RequestHandler;

        /// <summary>
        /// Creates the bridge lazily and attaches it to the current browser. A browser obtained
        /// later gets it from the Browser getter instead.
        /// </summary>
        public IJavascriptBridge JSBridge
        {
            get
            {
                if (_jsBridge == null)
                {
                    _jsBridge = new ChromiumJSBridge(this);
                    _browser?.SetJSBridge(_jsBridge);
                }
                return _jsBridge;
            }
        }

        public bool OpenExternalURLs
        {
            // These settings live on the pooled browser's handler rather than on this control, so
            // they stay with that browser instance.
            get { return RequestHandler.OpenExternalURLs; }
            set { RequestHandler.OpenExternalURLs = value; }
        }

        public bool OpenLinksInBrowser
        {
            get { return RequestHandler.OpenLinksInBrowser; }
            set { RequestHandler.OpenLinksInBrowser = value; }
        }

        public string UserAgent
        {
            get { return RequestHandler.UserAgent; }
            set { RequestHandler.UserAgent = value; }
        }

        public event EventHandler DragOver;

        /// <summary>
        /// Set to true after Clear and false once content is loaded or a main frame finishes.
        /// UpdateHeaderPadding skips pages that are still empty.
        /// </summary>
        private bool _isEmpty = true;
        /// <summary>
        /// The first read takes a browser from the pool, wires its request, drag, keyboard and load
        /// events, attaches the bridge (possibly null), and adds it as a docked child control.
        /// </summary>
        private ReusableCefBrowser Browser
        {
            get
            {
                if (_browser == null)
                {
                    _browser = ReusableCefBrowser.GetInstance();
                    var requestHandler = (BrowserRequestHandler)_browser.RequestHandler;
                    requestHandler.DocumentLoadStarted += OnDocumentLoadStarted;
                    _browser.SetJSBridge(_jsBridge);
                    _browser.DragHandler = this;
                    if (_debugEnabled)
                        _browser.KeyboardHandler = new BrowserKeyboardHandler();
                    _browser.FrameLoadEnd += OnFrameLoadEnd;
                    _browser.IsBrowserInitializedChanged += ChromiumWebView_IsBrowserInitializedChanged;
                    Controls.Add(_browser);
                }
                return _browser;
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The browser is detached and removed from Controls before base.Dispose, so it goes
            // back to the pool instead of being disposed along with the child controls.
            DetachBrowser(disposing);
            base.Dispose(disposing);
        }
        
        /// <summary>
        /// Clears _browser first so handlers still running see that this view no longer owns the
        /// browser, then removes every subscription made in Browser. The bridge is unbound and the
        /// browser removed and recycled only when disposing is true.
        /// </summary>
        private void DetachBrowser(bool disposing = true)
        {
            var browser = _browser;
            if (browser != null)
            {
                _browser = null;
                if (browser.RequestHandler is BrowserRequestHandler requestHandler)
                    requestHandler.DocumentLoadStarted -= OnDocumentLoadStarted;
                browser.DragHandler = null;
                browser.KeyboardHandler = null;
                browser.FrameLoadEnd -= OnFrameLoadEnd;
                browser.IsBrowserInitializedChanged -= ChromiumWebView_IsBrowserInitializedChanged;

                if (disposing)
                {
                    browser.SetJSBridge(null);
                    Controls.Remove(browser);
                    browser.Recycle();
                }
            }
        }

        /// <summary>
        /// This is a one-shot handler. If the sender was replaced meanwhile, nothing is loaded;
        /// otherwise the pending content is loaded on the UI thread.
        /// </summary>
        private void ChromiumWebView_IsBrowserInitializedChanged(object sender, EventArgs e)
        {
            var browser = (ChromiumWebBrowser)sender;
            browser.IsBrowserInitializedChanged -= ChromiumWebView_IsBrowserInitializedChanged;
            if (browser == _browser)
            {
                InvokeOnMainThread(new Action(() =>
                {
                    if (!string.IsNullOrEmpty(_urlToLoad))
                    {
                        Load(_urlToLoad);
                        _urlToLoad = null;
                    }
                    else if (!string.IsNullOrEmpty(_htmlDataToLoad))
                    {
                        LoadHtml(_htmlDataToLoad, BlankPage);
                        _htmlDataToLoad = null;
                    }
                }));
            }
        }

        private void OnDocumentLoadStarted(object sender, DocumentLoadStartedEventArgs e)
        {
            _jsBridge?.OnDocumentLoadStarted(e);
        }

        /// <summary>
        /// Runs on a CEF thread. Only a main-frame load raises DocumentCompleted.
        /// </summary>
        private void OnFrameLoadEnd(object sender, FrameLoadEndEventArgs e)
        {
            try
            {
                if (_browser?.IsBrowserInitialized == true && !IsDisposed)
                {
                    var frame = _browser.GetMainFrame();
                    if (e.Frame.Identifier == frame.Identifier)
                    {
                        _isEmpty = false;
                        InvokeOnMainThread(new Action(() => DocumentCompleted?.Invoke(this, new WebBrowserDocumentCompletedEventArgs(new Uri(e.Url)))));
                    }
                }
                var appForm = AppForm.Instance;
                if (!appForm.IsDisposed && _jsBridge!=null && _browser != null)
                {
                    appForm.BeginInvoke(new Action(() =>
                    {
                        // Ownership is checked again after marshalling, because the browser or
                        // bridge may have been swapped or cleared while the action was queued.
                        if (sender == _browser)
                        {
                            if (_jsBridge?.Browser == this)
                                _jsBridge.OnDocumentLoaded(e.Url);
                        }
                    }));
                }
            }
            catch (ObjectDisposedException) { }
        }     

        /// <summary>
        /// True only when a browser exists, is not disposed and has initialized.
        /// </summary>
        internal bool CanEvaluateJavascript => _browser?.IsDisposed == false && _browser.IsBrowserInitialized;

        /// <summary>
        /// Returns null when there is no browser or main frame, so callers must handle a null
        /// response.
        /// </summary>
        internal async Task<JavascriptResponse> EvaluateJavascript(string script)
        {
            var frame = _browser?.GetBrowser()?.MainFrame;
            if (frame != null)
                return await frame.EvaluateScriptAsync(script, BlankPage, 1);

            return null;
        }

        /// <summary>
        /// Queues the action on AppForm without waiting for it to run. The action is dropped if the
        /// form is disposed.
        /// </summary>
        internal static void InvokeOnMainThread(Delegate action, params object[] args)
        {
            var appForm = AppForm.Instance;
            if (!appForm.IsDisposed)
                appForm.BeginInvoke(action, args);
        }

        internal void EnableDebug()
        {
            // The flag also applies to browsers obtained later through Browser.
            _debugEnabled = true;
            if (_browser != null)
                _browser.KeyboardHandler = new BrowserKeyboardHandler();
        }

        internal void ShowDevTools()
        {
            Browser.ShowDevTools();
        }
                
        /// <summary>
        /// Drops pending loads and unbinds the bridge. With force, the browser goes back to the
        /// pool. Otherwise the browser is discarded only if its core is no longer valid; such a
        /// browser is disposed rather than recycled.
        /// </summary>
        public void Clear(bool force)
        {
            _urlToLoad = null;
            _htmlDataToLoad = null;
            if (_jsBridge != null)
            {
                _jsBridge.IsDocumentLoaded = false;
                _jsBridge.Browser = null;
            }
            _browser?.SetJSBridge(null);
            if (force)
            {
                DetachBrowser(true);
            }
            else if (_browser?.BrowserCore?.IsValid == false)
            {
                _browser.Dispose();
                _browser = null;
            }
            _isEmpty = true;
        }

        /// <summary>
        /// With no stream, fileName is loaded as a URL. Otherwise the stream is read as text, and
        /// plain text (a .txt name or text/plain type; &amp;&amp; binds tighter than ||) is wrapped
        /// as HTML. Either way the load waits if the browser has not initialized yet.
        /// </summary>
        public void Load(string fileName, string mimeType, Stream input)
        {
            if (_jsBridge != null)
            {
                _jsBridge.IsDocumentLoaded = false;
                _jsBridge.Browser = this;
                _browser?.SetJSBridge(_jsBridge);
            }
            if (input == null)
            {
                if (Browser.IsBrowserInitialized)
                    Load(fileName);
                else
                    _urlToLoad = fileName;
            }
            else
            {
                // Disposing the reader also closes the input stream.
                using (var sr = new StreamReader(input))
                {
                    var value = sr.ReadToEnd();
                    if (!string.IsNullOrEmpty(fileName) && fileName.EndsWith(".txt", StringComparison.OrdinalIgnoreCase) || string.Compare(mimeType, "text/plain", StringComparison.OrdinalIgnoreCase) == 0)
                        value = WebView.ConvertTextToHtml(value, null);    //  convert text to HTML document in order to handle Upper-Case letters
                    if (Browser.IsBrowserInitialized)
                        LoadHtml(value, BlankPage);
                    else
                        _htmlDataToLoad = value;
                }
            }
        }

        private bool LoadHtml(string htmlPage, string url)
        {
            // The control is marked non-empty before loading so header padding applies to the new
            // page.
            _isEmpty = false;
            return Browser.LoadHtml(htmlPage, url);
        }

        private void Load(string url)
        {
            _isEmpty = false;
            Browser.Load(url);
        }

        /// <summary>
        /// The stored values are used by GetAuthCredentials, which only answers challenges from the
        /// host and port of url.
        /// </summary>
        public void SetCredentials(string url, string userName, string password)
        {            
            var handler = RequestHandler;
            handler.Url = url;
            handler.UserName = userName;
            handler.Password = password;
        }

        /// <summary>
        /// Returning false lets CEF handle the drag normally, and true cancels it. So drags are
        /// accepted only while someone listens to DragOver, which is raised asynchronously on the
        /// UI thread.
        /// </summary>
        public bool OnDragEnter(CefSharp.IWebBrowser browserControl, IBrowser browser, IDragData dragData, DragOperationsMask mask)
        {
            var handler = DragOver;
            if (handler != null)
            {
                BeginInvoke(handler, new object[] { this, EventArgs.Empty });
                return false;
            }
            return true;
        }

        public void OnDraggableRegionsChanged(CefSharp.IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IList<DraggableRegion> regions)
        {
        }

        /// <summary>
        /// Pads the page body by the header height converted to CSS pixels. For example, a 96-pixel
        /// header at devicePixelRatio 1.5 gives 64px. Reading Browser may create a browser, and the
        /// script result is not awaited.
        /// </summary>
        void IWebBrowser.UpdateHeaderPadding(Control header)
        {
            var browser = Browser;
            if (browser.IsBrowserInitialized && !_isEmpty && header != null)
            {
                var js = "document.body.style.paddingTop=(" + header.Height.ToString(CultureInfo.InvariantCulture) + "/devicePixelRatio) + 'px'";
                browser.GetMainFrame().EvaluateScriptAsync(js, "about:blank", 1);
            }
        }
    }
}
