/*
 * Provides keyboard shortcuts for the browser. On key release, F5 reloads the page without using
 * the cache and F12 opens the developer tools. ChromiumWebView installs this handler only when
 * debugging is enabled.
 */
using CefSharp;
using CefSharp.WinForms.Internals;
using Renvaren.UI.WindowsMobile;
using System.Windows.Forms;

namespace Renvaren.UI.WindowsMobile
{
    internal class BrowserKeyboardHandler : IKeyboardHandler
    {
        bool IKeyboardHandler.OnPreKeyEvent(CefSharp.IWebBrowser browserControl, IBrowser browser, KeyType type, int windowsKeyCode, int nativeKeyCode, CefEventFlags modifiers, bool isSystemKey, ref bool isKeyboardShortcut)
        {
            // Returning false lets every key reach the page before OnKeyEvent sees it.
            return false;
        }

        bool IKeyboardHandler.OnKeyEvent(CefSharp.IWebBrowser browserControl, IBrowser browser, KeyType type, int windowsKeyCode, int nativeKeyCode, CefEventFlags modifiers, bool isSystemKey)
        {
            if (type == KeyType.KeyUp)
            {
                switch (windowsKeyCode)
                {
                    case (int)Keys.F5:
                        browser.Reload(true);
                        // Returning true marks the key as handled, so the page does not act on it
                        // further.
                        return true;
                    case (int)Keys.F12:
                        browser.ShowDevTools();
                        return true;

                }
            }
            // Key presses, and releases of any other key, are left to the browser.
            return false;
        }
    }
}
