/*
 * Provides a pooled ChromiumWebBrowser shared by every ChromiumWebView through a static queue.
 * Each instance registers its own CEFBoundObject for page script and shows JavaScript alert and
 * confirm dialogs as message boxes. GetInstance reuses a valid pooled browser or creates a new
 * one, and Recycle navigates a released browser to a blank page before putting it back.
 */
using CefSharp;
using CefSharp.WinForms;
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Renvaren.UI.WindowsMobile
{
    internal class ReusableCefBrowser : ChromiumWebBrowser, IJsDialogHandler
    {
        private static Queue<ReusableCefBrowser> _availablePool = new Queue<ReusableCefBrowser>();
        
        private CEFBoundObject _cefBoundObj;
        IntPtr _browserHandle;

        /// <summary>
        /// Reading Handle forces the native window to be created during construction. The request
        /// handler and bound object stay with this instance across reuse.
        /// </summary>
        private ReusableCefBrowser() : base()
        {
            RequestHandler = new BrowserRequestHandler();
            _cefBoundObj = new CEFBoundObject();
            var jsRepository = JavascriptObjectRepository;
            jsRepository.Settings.LegacyBindingEnabled = true;
            // Legacy binding exposes the object to page script without an explicit bind call.
            // Passing false registers it for synchronous calls.
            jsRepository.Register(ChromiumWebView.JSObjectName, _cefBoundObj, false, BindingOptions.DefaultBinder);
            FocusHandler = new BrowserFocusHandler(this);
            JsDialogHandler = this;
            _browserHandle = Handle;
        }                

        protected override void Dispose(bool disposing)
        {
            // The bound object is cut from its bridge first, so script calls arriving during
            // disposal are dropped.
            if (_cefBoundObj != null)
            {
                _cefBoundObj.JSBridge = null;
                _cefBoundObj = null;
            }
            JavascriptObjectRepository?.UnRegisterAll();
            RequestHandler = null;
            JsDialogHandler = null;
            DragHandler = null;
            FocusHandler = null;
            KeyboardHandler = null;
            base.Dispose(disposing);
        }

        /// <summary>
        /// Pooled entries that are disposed are skipped, and entries whose browser core is no
        /// longer valid are disposed and skipped. When the pool runs out, a new browser is created
        /// that fills its parent.
        /// </summary>
        internal static ReusableCefBrowser GetInstance()
        {
            while (_availablePool.Count > 0)
            {                
                var result = _availablePool.Dequeue();
                if (!result.IsDisposed)
                {
                    if (result.BrowserCore?.IsValid != true)
                        result.Dispose();
                    else
                        return result;
                }
            }
            return new ReusableCefBrowser() { Dock = DockStyle.Fill };
        }
        
        /// <summary>
        /// Re-pools the browser only while the pool holds fewer than 50 and MemoryHelper reports a
        /// load under 90. It then waits up to 10 × 100 ms = 1 s for the blank page to stop loading.
        /// A timeout, an exception or a failed condition disposes the browser instead.
        /// </summary>
        internal async void Recycle()
        {
            if (_availablePool.Count<50 && MemoryHelper.GetMemoryLoadPercentage()<90)
            {
                try
                {
                    await LoadUrlAsync("about:blank");
                    for (int i = 0; i < 10; i++)
                    {
                        await System.Threading.Tasks.Task.Delay(100);
                        if (!IsLoading)
                        {
                            _availablePool.Enqueue(this);
                            return;
                        }
                    }
                }
                catch { }
            }
            Dispose();
        }

        internal void SetJSBridge(ChromiumJSBridge jsBridge)
        {
            if (_cefBoundObj != null)
                _cefBoundObj.JSBridge = jsBridge;
        }

        /// <summary>
        /// Returning true means the dialog was handled here. Alert and confirm block on a message
        /// box, and Cancel answers false. Prompts and any other dialog type return false and get
        /// CEF's default handling.
        /// </summary>
        bool IJsDialogHandler.OnJSDialog(CefSharp.IWebBrowser chromiumWebBrowser, IBrowser browser, string originUrl, CefJsDialogType dialogType, string messageText, string defaultPromptText, IJsDialogCallback callback, ref bool suppressMessage)
        {
            switch (dialogType)
            {
                case CefJsDialogType.Alert:
                    MessageBox.Show(messageText);
                    callback?.Continue(true);
                    return true;
                case CefJsDialogType.Confirm:
                    callback?.Continue(MessageBox.Show(messageText, string.Empty, MessageBoxButtons.OKCancel) == DialogResult.OK);
                    return true;
                default:
                    return false;
            }
        }

        bool IJsDialogHandler.OnBeforeUnloadDialog(CefSharp.IWebBrowser chromiumWebBrowser, IBrowser browser, string messageText, bool isReload, IJsDialogCallback callback)
        {
            // Returning false leaves before-unload prompts to CEF's default handling.
            return false;
        }

        void IJsDialogHandler.OnResetDialogState(CefSharp.IWebBrowser chromiumWebBrowser, IBrowser browser)
        {
        }

        void IJsDialogHandler.OnDialogClosed(CefSharp.IWebBrowser chromiumWebBrowser, IBrowser browser)
        {
        }
    }
}
