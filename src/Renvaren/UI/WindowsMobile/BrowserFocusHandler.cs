/*
 * When the browser reports that it gained focus, the default handling runs first. Then, on the UI
 * thread, a synthetic left-button down and up pair for the browser control is passed through the
 * application's message filters.
 */
using CefSharp;
using CefSharp.WinForms.Internals;
using System;
using System.Windows.Forms;
using Renvaren.Controls.AccessibleControls;

namespace Renvaren.UI.WindowsMobile
{
    internal class BrowserFocusHandler : DefaultFocusHandler
    {
        private CefSharp.WinForms.ChromiumWebBrowser _browser;

        public BrowserFocusHandler( CefSharp.WinForms.ChromiumWebBrowser browser)
        {
            _browser = browser;
        }

        public override void OnGotFocus(CefSharp.IWebBrowser chromiumWebBrowser, IBrowser browser)
        {
            base.OnGotFocus(chromiumWebBrowser, browser);

            ChromiumWebView.InvokeOnMainThread(new Action(() =>
            {
                // The action runs later on the UI thread, so the control may already be disposed
                // by then.
                if (_browser?.IsDisposed == false)
                {
                    // LParam puts y in the high word and x in the low word: (10 << 16) | 10 =
                    // 655370, which is the client point x 10, y 10.
                    var msg = new Message() { HWnd = _browser.Handle, Msg = WinApi.WM_LBUTTONDOWN, LParam = new IntPtr((10 << 16) | 10) };
                    Application.FilterMessage(ref msg);
                    msg.Msg = WinApi.WM_LBUTTONUP;
                    Application.FilterMessage(ref msg);
                }
            }));
        }
    }
}
