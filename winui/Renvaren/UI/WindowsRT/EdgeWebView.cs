/*
 * Hosts a WebView2 browser inside a WinUI user control and turns its events into calls on
 * IWebViewEventHandler objects: one main handler, plus one per hidden iframe keyed by a Guid.
 * Navigation first makes sure the core browser exists, using one browser environment shared by
 * every instance and created lazily. Web messages are checked first for replies to scripts run
 * through InvokeScript and then passed to the matching handler. Navigation ids are mapped to their
 * URLs so that completion events, which carry only the id, reach the same handler that saw the
 * start. Helpers build file URLs and virtual-host URLs for package content and app storage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.Web.WebView2.Core;
using Renvaren.Data;
using Windows.ApplicationModel;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.System;

namespace Renvaren.UI.WindowsRT
{
    internal class EdgeWebView : UserControl, INativeWebView, IDisposable
    {
        /// <summary>
        /// Null after Dispose; async methods re-check it after each await because disposal can
        /// happen while they wait.
        /// </summary>
        private WebView2 _webView;
        /// <summary>
        /// Navigation id to URL, filled when a navigation starts so its completion can be sent to
        /// the same handler.
        /// </summary>
        private Dictionary<ulong, string> _navigationMap = new Dictionary<ulong, string>();
        /// <summary>
        /// Cached result of the runtime check; null means not yet checked or reset for a recheck.
        /// </summary>
        private static bool? _isInstalled;
        /// <summary>
        /// One browser environment shared by all instances; it is reset to null when its browser
        /// process exits.
        /// </summary>
        private static CoreWebView2Environment _environment;
        private bool _coreWebViewInitialized;
        private bool _virtualHostsInitialized;
        private bool _installVirtualStorageHosts;

        public string ExplicitUserAgent { get; set; }
        public bool IsDocumentLoaded { get; set; }

        public EdgeWebView()
        {
            _webView = new WebView2();
            _webView.CoreWebView2Initialized += OnCoreWebView2Initialized;
            Content = _webView;
            _webView.WebMessageReceived += OnWebMessageReceived;
            _webView.NavigationStarting += OnNavigationStarting;
            _webView.NavigationCompleted += OnNavigationCompleted;
        }

        public static void CheckIfInstalled()
        {
            if (_isInstalled == null)
            {
                _isInstalled = VerifyInstallation();
                if (_isInstalled == false)
                {
                    // Registers the runtime as missing, with a retry action that runs the check
                    // again and an action that opens the download page.
                    Platform.AddMissingRequiredComponent("Microsoft Edge WebView2 Runtime", "Msg.RunAsAdminWarning", () => System.Threading.Tasks.Task.Run(VerifyInstallation), () => Platform.Execute(PlatformAction.OpenUrl, "https://aka.ms/winui2/webview2download/"));
                }
            }
        }

        private static bool VerifyInstallation()
        {
            try
            {
                // An empty version string or any exception from the runtime query counts as not
                // installed.
                return !string.IsNullOrEmpty(CoreWebView2Environment.GetAvailableBrowserVersionString());
            }
            catch
            {
                return false;
            }
        }

        static string[] AppendArgument(string[] currentArguments, string newArgument)
        {
            // Adds the argument only when no case-insensitive match exists; for example ["--a"]
            // plus "--A" returns the original array.
            if (!currentArguments.Any((a) => newArgument.Equals(a, StringComparison.OrdinalIgnoreCase)))
            {
                return currentArguments.Append(newArgument).ToArray();
            }

            return currentArguments;
        }

        async Task EnsureCoreWebView()
        {
            // The first instance to need a browser creates the environment; later instances reuse
            // it until the browser process exits.
            if (_environment == null)
            {
                // The culture name sets the browser language, and the extra argument lets file:
                // pages load other file: resources.
                var options = new CoreWebView2EnvironmentOptions() { Language = System.Globalization.CultureInfo.CurrentCulture.Name, AdditionalBrowserArguments = "--allow-file-access-from-files" };
                string userDataFolder = null;
                // A null browser folder and a null user data folder let WebView2 use its default
                // runtime and data location.
                _environment = await CoreWebView2Environment.CreateWithOptionsAsync(null, userDataFolder, options);
                _environment.BrowserProcessExited += (s, e) =>
                {
                    // Clearing the shared environment and this instance's flag makes
                    // NeedEnsureCoreWebView true, so the next Navigate builds a new environment.
                    // Only non-normal exits are logged.
                    _environment = null;
                    _coreWebViewInitialized = false;
                    if (e.BrowserProcessExitKind != CoreWebView2BrowserProcessExitKind.Normal)
                        Platform.ExceptionLogger?.Invoke(new Exception("Edge WebView2 browser process exited."));
                };
            }

            await _webView.EnsureCoreWebView2Async(_environment);
        }

        void OnCoreWebView2Initialized(WebView2 sender, CoreWebView2InitializedEventArgs args)
        {
            // A null CoreWebView2 means initialization failed, so the installation cache is reset
            // and checked again.
            if (sender.CoreWebView2 is CoreWebView2 coreWebView)
            {
                var settings = coreWebView.Settings;
                if (!string.IsNullOrEmpty(ExplicitUserAgent))
                {
                    settings.UserAgent = ExplicitUserAgent;
                }
                settings.AreBrowserAcceleratorKeysEnabled = false;
                settings.IsStatusBarEnabled = false;
                // Hides print and save on the PDF viewer toolbar, so printing goes through Print
                // instead.
                settings.HiddenPdfToolbarItems = CoreWebView2PdfToolbarItems.Print | CoreWebView2PdfToolbarItems.Save | CoreWebView2PdfToolbarItems.SaveAs;
                settings.AreDevToolsEnabled = false;
                settings.AreDefaultContextMenusEnabled = false;
                coreWebView.NewWindowRequested += CoreWebView2_NewWindowRequested;
                coreWebView.NavigationStarting += CoreWebView2_NavigationStarting;
                // Frame events set through ReportInnerFrameLoads before the core existed are
                // hooked up here.
                if (_reportInnerFrameLoads)
                    RegisterFrameLoads(true);
                // Saved so CoreWebView2_NavigationStarting can tell the page's own URL apart from
                // links it leads to.
                InitialUri = sender.Source;
                _coreWebViewInitialized = true;
                // Finishes a virtual host mapping that InitVirtualStorageHosts put off because the
                // core was not ready.
                if (_installVirtualStorageHosts)
                    InitVirtualStorageHosts();
            }
            else
            {
                _isInstalled = null;
                CheckIfInstalled();
            }
        }

        /// <summary>
        /// True before the first initialization, after the browser process exited, or if the
        /// control has lost its core.
        /// </summary>
        private bool NeedEnsureCoreWebView => !_coreWebViewInitialized || ( _webView != null && _webView.CoreWebView2 == null);



        private Uri InitialUri { get; set; }

        public bool OpenLinksInBrowser { get; set; }


        bool _reportInnerFrameLoads;
        public bool ReportInnerFrameLoads
        {
            get => _reportInnerFrameLoads;
            set
            {
                if (_reportInnerFrameLoads != value)
                {
                    _reportInnerFrameLoads = value;
                    RegisterFrameLoads(value);
                }
            }
        }

        private void RegisterFrameLoads(bool register)
        {
            // Handlers are removed before being added, so repeated calls never attach them twice;
            // with no core yet nothing happens.
            if (_webView?.CoreWebView2 is CoreWebView2 coreWebView)
            {
                coreWebView.FrameNavigationStarting -= OnFrameNavigationStarting;
                coreWebView.FrameNavigationCompleted -= OnFrameNavigationCompleted;
                if (register)
                {
                    coreWebView.FrameNavigationStarting += OnFrameNavigationStarting;
                    coreWebView.FrameNavigationCompleted += OnFrameNavigationCompleted;
                }
            }
        }

        void CoreWebView2_NavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            // With OpenLinksInBrowser set, top-level non-redirect http(s) navigations whose host,
            // path or query differ from InitialUri are cancelled and opened in the system browser.
            if (OpenLinksInBrowser)
            {
                if (!e.IsRedirected)
                {
                    var url = e.Uri;
                    if ((url.StartsWith("http", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https", StringComparison.OrdinalIgnoreCase)))
                    {
                        //Compare to avoide opening links rendering of shown iframe pages
                        if (Uri.Compare(new Uri(url), InitialUri, UriComponents.Host | UriComponents.Path | UriComponents.Query, UriFormat.SafeUnescaped,
                            StringComparison.OrdinalIgnoreCase) != 0)
                        {
                            // The launch is not awaited, so the cancel flag is set before this
                            // event handler returns.
                            _ = Windows.System.Launcher.LaunchUriAsync(new Uri(url));    //use async to open link faster
                            e.Cancel = true;
                        }
                    }
                }
            }
        }

        internal void InitVirtualStorageHosts()
        {
            if (!_virtualHostsInitialized)
            {
                // Before the core exists the mapping is only flagged; OnCoreWebView2Initialized
                // calls back here when the flag is set.
                if (!_coreWebViewInitialized)
                {
                    _installVirtualStorageHosts = true;
                    return;
                }
                if (_webView?.CoreWebView2 is CoreWebView2 coreWebView)
                {
                    // Maps the app's local and temporary folders to virtual host names, so pages
                    // can load them over http URLs built by MakeVirtualFolderHostUrl.
                    coreWebView.SetVirtualHostNameToFolderMapping(LocalFolderVirtualHost, ApplicationData.Current.LocalFolder.Path, CoreWebView2HostResourceAccessKind.Allow);
                    coreWebView.SetVirtualHostNameToFolderMapping(TempFolderVirtualHost, ApplicationData.Current.TemporaryFolder.Path, CoreWebView2HostResourceAccessKind.Allow);
                    _virtualHostsInitialized = true;
                    _installVirtualStorageHosts = false;
                }
                else
                {
                    _installVirtualStorageHosts = true;
                }
            }
        }

        private const string LocalFolderVirtualHost = "mobilecrm.localfolder";
        private const string TempFolderVirtualHost = "mobilecrm.tempfolder";

        void CoreWebView2_NewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            if (sender is CoreWebView2 webView)
            {
                var url = webView.Source;
                // The request is always marked handled; with OpenLinksInBrowser it opens the
                // requested URL externally, otherwise the sending CoreWebView2 is given as the new
                // window.
                e.Handled = true;
                if (OpenLinksInBrowser)
                {
                    _ = Windows.System.Launcher.LaunchUriAsync(new Uri(e.Uri));
                }
                else
                    e.NewWindow = (CoreWebView2)sender;
            }
        }

        Dictionary<Guid, IWebViewEventHandler> _iFrameHandlers;
        IWebViewEventHandler _eventHandler;
        public void Initialize(Guid iFrameId, IWebViewEventHandler handler)
        {
            // An empty Guid sets the main handler; any other id adds or replaces that iframe's
            // handler.
            if (iFrameId.Equals(Guid.Empty))
                _eventHandler = handler;
            else
            {
                _iFrameHandlers ??= new Dictionary<Guid, IWebViewEventHandler>();
                _iFrameHandlers[iFrameId] = handler;
            }
        }

        void OnWebMessageReceived(WebView2 sender, CoreWebView2WebMessageReceivedEventArgs args)
        {
            var jsonString = args.TryGetWebMessageAsString();
            // An iframe message is sent to its own handler only when one is registered for its id;
            // otherwise the whole message goes to the main handler. Script replies are taken out
            // first by HandleInternalCommand in both branches.
            if (HiddenWebView.IsHiddenIframeMessage(jsonString, out var iFrameId, out var commandData) && _iFrameHandlers != null && _iFrameHandlers.TryGetValue(iFrameId, out var handler))
            {
                if (!HandleInternalCommand(commandData))
                    handler.ProcessCommand(commandData);
            }
            else if(_eventHandler != null)
            {
                if (!HandleInternalCommand(jsonString))
                    _eventHandler.ProcessCommand(jsonString);
            }
        }

        void OnNavigationStarting(WebView2 sender, CoreWebView2NavigationStartingEventArgs args)
        {
            // Clears IsDocumentLoaded for every top-level navigation; a handler can cancel the
            // navigation by returning true from OnDocumentLoadStarted.
            IsDocumentLoaded = false;
            var location = args.Uri;
            _navigationMap[args.NavigationId] = location;
            var handler = GetHandler(location);
            if (handler != null)
                args.Cancel = handler.OnDocumentLoadStarted(location);
        }

        void OnNavigationCompleted(WebView2 sender, CoreWebView2NavigationCompletedEventArgs args)
        {
            // Navigations not recorded at start are ignored; a failed load is reported with a null
            // location.
            if (_navigationMap.TryGetValue(args.NavigationId, out var location))
            {
                IsDocumentLoaded = true;
                var handler = GetHandler(location);
                handler?.OnDocumentLoaded(args.IsSuccess ? location : null);
            }
        }

        void OnFrameNavigationStarting(CoreWebView2 sender, CoreWebView2NavigationStartingEventArgs args)
        {
            var location = args.Uri;
            var handler = GetHandler(location);
            if (handler != null)
            {
                // Frame navigations are recorded only when some handler exists, so completions
                // without one are skipped later.
                _navigationMap[args.NavigationId] = location;
                args.Cancel = handler.OnDocumentLoadStarted(location);
            }
        }

        void OnFrameNavigationCompleted(CoreWebView2 sender, CoreWebView2NavigationCompletedEventArgs args)
        {
            if (_navigationMap.TryGetValue(args.NavigationId, out var location))
            {
                var handler = GetHandler(location);
                // The main handler gets only top-level completions; frame completions reach it
                // only through an iframe handler.
                if (handler != _eventHandler) //for iframe events only
                    handler?.OnDocumentLoaded(args.IsSuccess ? location : null);
            }
        }

        IWebViewEventHandler GetHandler(string url)
        {
            if (_iFrameHandlers != null)
            {
                // Uses the iframe handler when the URL carries a registered iframe id, and
                // otherwise falls back to the main handler, which may be null.
                var iframeId = HiddenWebView.ExtractIFrameIdFromUrl(url);
                if (iframeId != Guid.Empty && _iFrameHandlers.TryGetValue(iframeId, out var handler))
                    return handler;
            }

            return _eventHandler;
        }

        public void Clear()
        {
            _webView?.CoreWebView2?.Stop();
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing && _webView != null)
            {
                _webView.CoreWebView2Initialized -= OnCoreWebView2Initialized;
                _webView.WebMessageReceived -= OnWebMessageReceived;
                _webView.NavigationStarting -= OnNavigationStarting;
                _webView.NavigationCompleted -= OnNavigationCompleted;
                // Close is queued through BaseApplication.RunOnIdle and not called directly;
                // exceptions it raises are logged.
                CloseWebView(_webView);
            }
            // The finalizer path only drops the reference, without unhooking events or closing the
            // control.
            _webView = null;
        }

        static void CloseWebView(WebView2 webView)
        {
            BaseApplication.RunOnIdle(() =>
            {
                try
                {
                    webView.Close();
                }
                catch (Exception ex)
                {
                    Platform.ExceptionLogger?.Invoke(ex);
                }
            });
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~EdgeWebView()
        {
            Dispose(false);
        }

        /// <summary>
        /// async void, so callers cannot await it; zoom is turned off when the URL contains
        /// zoom=off in any case, and this method never turns it back on.
        /// </summary>
        public async void Navigate(string url)
        {
            IsDocumentLoaded = false;
            if (_webView != null)
            {
                if (NeedEnsureCoreWebView)
                {
                    await EnsureCoreWebView();
                    // Dispose may have run while the core was being created.
                    if (_webView == null)
                        return;
                }
                if (url.Contains("zoom=off", StringComparison.OrdinalIgnoreCase))
                    EnableZoom(false);
                _webView.Source = new Uri(url);
            }
        }

        async Task INativeWebView.NavigateToString(string htmlContent)
        {
            IsDocumentLoaded = false;
            if (_webView != null)
            {
                if (NeedEnsureCoreWebView)
                {
                    await EnsureCoreWebView();
                    if (_webView == null)
                        return;
                }
                _webView.NavigateToString(htmlContent);
            }
        }

        public void Focus(FocusState keyboard)
        {
            _webView?.Focus(keyboard);
        }

        public string MakeContentUri(string contentPath)
        {
            if (string.IsNullOrEmpty(contentPath))
                return contentPath;
            string folderPath = Package.Current.InstalledLocation.Path;
            if (!contentPath.StartsWith(folderPath, StringComparison.OrdinalIgnoreCase))
            {
                if (contentPath[0] == '\\' || contentPath[0] == '/')
                    contentPath = contentPath.Substring(1);
                contentPath = System.IO.Path.Combine(folderPath, contentPath);
            }
            return "file://" + contentPath.Replace("\\", "/");
        }

        public string MakeStorageUri(string localPath)
        {
            // For a path that is not an existing file, a leading slash and a "TEMP/" prefix are
            // removed and the temporary folder is tried before the local folder. For example
            // "/TEMP/a.pdf" becomes temp\a.pdf if that file exists, else local\a.pdf.
            if (!System.IO.File.Exists(localPath))
            {
                //Try if app storage file
                if (localPath[0] == '\\' || localPath[0] == '/')
                    localPath = localPath.Substring(1);
                if (localPath.StartsWith("TEMP/", StringComparison.OrdinalIgnoreCase))
                    localPath = localPath.Substring("TEMP/".Length);
                string appFilePath = System.IO.Path.Combine(ApplicationData.Current.TemporaryFolder.Path, localPath);
                if (System.IO.File.Exists(appFilePath))
                    localPath = appFilePath;
                else
                    localPath = System.IO.Path.Combine(ApplicationData.Current.LocalFolder.Path, localPath);
            }

            return "file://" + localPath.Replace("\\", "/");
        }

        internal static string MakeVirtualFolderHostUrl(string localPath, bool fromTempStorage)
        {
            return $"http://{(fromTempStorage ? TempFolderVirtualHost : LocalFolderVirtualHost)}/{localPath.Replace('\\', '/')}";
        }

        private int _lastInternalCmdId;
        private const string InternalInvokeResult = "InvokeRes";
        /// <summary>
        /// Callbacks are kept by command id until a matching reply or error message arrives.
        /// </summary>
        Dictionary<int, Action<object>> _internalHandlers = new Dictionary<int, Action<object>>();
        Dictionary<int, Action<string>> _internalErrorCallbacks = new Dictionary<int, Action<string>>();
        public async Task InvokeScript(Guid iFrameId, string jsScript, Action<object> resultCallback, Action<string> errorCallback = null)
        {
            if (resultCallback != null)
            {
                // With a callback, the script is rewritten to post "$InvokeRes<id>:" plus its
                // value back to the host. For id 5 and "1+1", the message is "$InvokeRes5:2".
                // Inside an iframe it posts to the parent window.
                var cmdId = ++_lastInternalCmdId;
                _internalHandlers[cmdId] = resultCallback;
                string hostHandler = iFrameId.Equals(Guid.Empty) ? "chrome.webview" : "parent";
                jsScript = $"{hostHandler}.postMessage('${InternalInvokeResult}{cmdId}:'+({jsScript}))";
                if (errorCallback != null)
                {
                    _internalErrorCallbacks[cmdId] = errorCallback;
                    // The try/catch wrapper turns a script exception into "$InvokeResErr<id>:"
                    // plus the error message.
                    jsScript = "(function(){try{" + jsScript + $";}}catch(err){{{hostHandler}.postMessage('${InternalInvokeResult}Err{cmdId}:'+err.message);}}" + "})()";
                }
            }

            if (_webView != null)
            {
                // Iframe scripts run through eval on the iframe element whose id is the Guid, with
                // the script passed as a JSON string literal.
                string script = iFrameId.Equals(Guid.Empty) ? "(" + jsScript + ")" : $"document.getElementById('{iFrameId}').contentWindow.eval({jsScript.AsJsonString()})";
                await _webView.ExecuteScriptAsync(script);
            }
        }

        /// <summary>
        /// "InvokeRes" has 9 characters, so the id starts at index 10. For "$InvokeRes5:2" the
        /// colon is at 11 and the callback gets "2". For "$InvokeResErr5:x" the colon is at 14,
        /// "Err" is skipped, and the id "5" is read from index 13.
        /// </summary>
        private bool HandleInternalCommand(string commandData)
        {
            int resultKeyWordLength = InternalInvokeResult.Length;
            if (commandData?.Length > resultKeyWordLength && commandData[0] == '$' && commandData.Substring(1, resultKeyWordLength) == InternalInvokeResult)
            {
                int p = resultKeyWordLength + 1;
                int pzs = commandData.IndexOf(':', p);
                if (_internalErrorCallbacks != null && pzs - p > 3 && commandData.Substring(p, 3) == "Err")
                {
                    p += 3;
                    if (int.TryParse(commandData.Substring(p, pzs - p), out var cmdId) && _internalErrorCallbacks.TryGetValue(cmdId, out var eCallback))
                    {
                        // Both dictionaries drop the id, so an error and a result never both fire
                        // for one call.
                        _internalHandlers.Remove(cmdId);
                        _internalErrorCallbacks.Remove(cmdId);
                        var evResult = commandData.Substring(pzs + 1);
                        eCallback(evResult);
                    }
                }
                else
                {
                    if (_internalHandlers != null && pzs >= 0 && int.TryParse(commandData.Substring(p, pzs - p), out var cmdId) && _internalHandlers.TryGetValue(cmdId, out var callback))
                    {
                        _internalHandlers.Remove(cmdId);
                        _internalErrorCallbacks.Remove(cmdId);
                        var evResult = commandData.Substring(pzs + 1);
                        callback(evResult);
                    }
                }
                // Any message with the prefix is consumed, even with no matching callback, so it
                // never reaches an event handler.
                return true;
            }

            return false;
        }

        public async Task<IList<Page>> Print()
        {
            if (_webView?.CoreWebView2 is CoreWebView2 coreWebView)
            {
                // The page title names the PDF, or "tmpWebPage" when it has no title;
                // DocumentService makes the name unique in the temporary folder, and Printer turns
                // the saved file into pages.
                var title = coreWebView.DocumentTitle;
                if (string.IsNullOrEmpty(title))
                    title = "tmpWebPage";
                string fileName = title + ".pdf";
                fileName = DocumentService.GetUniqueFileName(fileName);
                var tempStorage = ApplicationData.Current.TemporaryFolder;
                string filePath = System.IO.Path.Combine(tempStorage.Path, fileName);
                var printSettings = coreWebView.Environment.CreatePrintSettings();
                await coreWebView.PrintToPdfAsync(filePath, printSettings);
                return await Printer.CreatePdfPages(fileName);
            }
            // Null without an initialized core.
            return null;
        }


        internal void EnableZoom(bool bEnable)
        {
            // Zoom and swipe navigation are switched together, and only when the zoom setting
            // differs.
            if (_webView?.CoreWebView2?.Settings is CoreWebView2Settings settings && settings.IsZoomControlEnabled != bEnable)
            {
                settings.IsZoomControlEnabled = bEnable;
                settings.IsSwipeNavigationEnabled = bEnable;
            }
        }


        internal void OpenDevToolsWindow()
        {
            _webView?.CoreWebView2?.OpenDevToolsWindow();
        }

    }
}
