/*
 * Decides for each navigation whether it loads inside the control or is handed to
 * Platform.OpenDocument. A load inside the control raises DocumentLoadStarted, whose Cancel can
 * still block it. Stored credentials are supplied for matching auth challenges and certificate
 * errors are refused. Once a user agent is set, every resource request goes through a
 * BrowserResourceRequestHandler that overwrites the User-Agent header.
 */
using CefSharp;
using CefSharp.Handler;
using System;

namespace Renvaren.UI.WindowsMobile
{
    internal class BrowserResourceRequestHandler : ResourceRequestHandler
    {
        private string _agent;

        public BrowserResourceRequestHandler(string agent)
        {
            _agent = agent;
        }

        /// <summary>
        /// The header collection is read, changed and assigned back to the request. An empty agent
        /// falls back to the base behaviour.
        /// </summary>
        protected override CefReturnValue OnBeforeResourceLoad(CefSharp.IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, IRequestCallback callback)
        {
            if (!string.IsNullOrEmpty(_agent))
            {
                var headers = request.Headers;
                headers["User-Agent"] = _agent;
                request.Headers = headers;
                return CefReturnValue.Continue;
            }
            return base.OnBeforeResourceLoad(chromiumWebBrowser, browser, frame, request, callback);
        }
    }


    internal class BrowserRequestHandler : CefSharp.Handler.RequestHandler
    {
        public string UserName { get; set; }
        public string Password { get; set; }
        public string Url { get; set; }

        private string _userAgent;
        public string UserAgent
        {
            get { return _userAgent; }
            set
            {
                // A new resource handler is made only when the value changes. Null or empty still
                // yields a handler, and that handler leaves headers untouched.
                if (value != _userAgent)
                {
                    _userAgent = value;
                    _resouceHandler = new BrowserResourceRequestHandler(value);
                }
            }
        }
        public bool OpenLinksInBrowser { get; set; }

        public event EventHandler<DocumentLoadStartedEventArgs> DocumentLoadStarted;

        public bool OpenExternalURLs { get; internal set; }

        /// <summary>
        /// Answers proxy and server challenges alike, but only when Url is absolute and its host
        /// (case-insensitive) and port match. A Url without an explicit port uses the scheme's
        /// default port, for example 443 for https. Returning false cancels the request.
        /// </summary>
        protected override bool GetAuthCredentials(CefSharp.IWebBrowser browserControl, IBrowser browser, string originUrl, bool isProxy, string host, int port, string realm, string scheme, IAuthCallback callback)
        {
            Uri uri;
            if (!string.IsNullOrEmpty(Url) && Uri.TryCreate(Url, UriKind.Absolute, out uri))
            {
                if (string.Compare(uri.Host, host, true)==0 && uri.Port == port)
                {
                    callback.Continue(UserName, Password);
                    return true;
                }
            }
            return false;
        }

        BrowserResourceRequestHandler _resouceHandler;

        protected override IResourceRequestHandler GetResourceRequestHandler(CefSharp.IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, bool isNavigation, bool isDownload, string requestInitiator, ref bool disableDefaultHandling)
        {
            // The same handler instance serves every request once a user agent has been set.
            if (_resouceHandler != null)
                return _resouceHandler;
            return base.GetResourceRequestHandler(chromiumWebBrowser, browser, frame, request, isNavigation, isDownload, requestInitiator, ref disableDefaultHandling);
        }

        /// <summary>
        /// Returning true cancels the navigation. javascript, file, chrome-extension and mobilecrm
        /// URLs load in place, and so do http(s) URLs unless OpenLinksInBrowser is on and the user
        /// clicked a link. Every other URL, including other schemes, is opened externally and
        /// cancelled here.
        /// </summary>
        protected override bool OnBeforeBrowse(CefSharp.IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, bool userGesture, bool isRedirect)
        {
            var url = request.Url;
            var web = url.StartsWith("http:", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https:", StringComparison.OrdinalIgnoreCase);
            if (url.StartsWith("javascript:", StringComparison.OrdinalIgnoreCase)
                || url.StartsWith("file:", StringComparison.OrdinalIgnoreCase)
                || url.StartsWith("chrome-extension:", StringComparison.OrdinalIgnoreCase)
                || url.StartsWith("mobilecrm:", StringComparison.OrdinalIgnoreCase)
                || (web && (!OpenLinksInBrowser || request.TransitionType != TransitionType.LinkClicked)))
            {
                DocumentLoadStartedEventArgs args = new DocumentLoadStartedEventArgs(url);
                DocumentLoadStarted?.Invoke(this, args);
                return args.Cancel;
            }
            else
            {
                Platform.OpenDocument(url, null);
                return true;
            }
        }

        protected override bool OnCertificateError(CefSharp.IWebBrowser browserControl, IBrowser browser, CefErrorCode errorCode, string requestUrl, ISslInfo sslInfo, IRequestCallback callback)
        {
            // Continuing with false refuses the certificate, so any page with a certificate error
            // fails to load.
            callback.Continue(false);
            return true;
        }

        protected override bool OnOpenUrlFromTab(CefSharp.IWebBrowser browserControl, IBrowser browser, IFrame frame, string targetUrl, WindowOpenDisposition targetDisposition, bool userGesture)
        {
            // Returning false leaves requests to open a new tab or window to CEF's default
            // handling.
            return false;
        }
    }
}
