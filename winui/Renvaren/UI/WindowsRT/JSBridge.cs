using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Windows.Foundation;

#if WINDOWS_UWP
using Windows.UI.Xaml;
#else
using Microsoft.UI.Xaml;
#endif




namespace Renvaren.UI.WindowsRT
{
    public class JSBridge : IJavascriptBridge, IWebViewEventHandler
    {


        #region Bridge
        private INativeWebView _webView;
        private readonly Guid _iFrameId;
        private readonly Dictionary<string, JavascriptCallback> _Callbacks;
        private readonly Dictionary<string, JSExposedObject> _ExposedObjects;

        internal JSBridge(IForm form, Guid iFrameId = default)
        {
            _iFrameId = iFrameId;
            _Callbacks = new Dictionary<string, JavascriptCallback>()
            {
                {   "getAppImage",      GetAppImage     },
                {   "getWindowSize",    GetWindowSize   },
                {   "enableZoom",       EnableZoom      },
                {   "hiddenIFrameLoaded", (url, s, f) => OnDocumentLoaded(url) },
            };

            _ExposedObjects = new Dictionary<string, JSExposedObject>();
        }


        internal INativeWebView WebView
        {
            get { return _webView; }
            set
            {
                if (value != _webView)
                {
                    _pendingCommandQueue = null;
                    _webView = value;
                    if (_webView != null)
                    {
                        _webView.ReportInnerFrameLoads = _reportInnerFrameLoads;
                        _webView.Initialize(_iFrameId, this);
                    }
                    else
                    {
                        IsDocumentLoaded = false;
                    }
                }
            }
        }

        public bool IsDocumentLoaded { get; private set; }

        public void OnDocumentLoaded(string url)
        {
            IsDocumentLoaded = true;
            DocumentLoaded?.Invoke(this, new DocumentLoadedEventArgs(url));
        }

        bool IWebViewEventHandler.OnDocumentLoadStarted(string url)
        {
            IsDocumentLoaded = false;
            var args = new DocumentLoadStartedEventArgs(url);
            DocumentLoadStarted?.Invoke(this, args);
            return args.Cancel;
        }

        async void GetAppImage(string data, Action<string> success, Action<string> failure)
        {
            string id = data;
            int backColor = 0;
            var ix = data.IndexOf('#', 1);
            if (ix >= 0)
            {
                uint? c = Platform.AppStyle.GetColor(data[..ix], false);
                if (c.HasValue)
                    backColor = (int)c.Value;
                id = data[(ix + 1)..];
            }

            if (_webView != null)
            {
                string dataUrl;
                try
                {
                    dataUrl = await BaseForm.ImageProvider.GetImageAsDataUrl(id, backColor, _webView);
                }
                catch (Exception exc)
                {
                    failure.Invoke(exc.Message);
                    return;
                }
                if (dataUrl != null)
                    success.Invoke("'" + dataUrl + "'");
                else
                    failure.Invoke("Not found");
            }
        }

        void GetWindowSize(string data, Action<string> success, Action<string> failure)
        {
            if (_webView is FrameworkElement f)
            {
                var s = string.Format(CultureInfo.InvariantCulture, "{{ 'width':{0}, 'height':{1} }}", f.ActualWidth, f.ActualHeight);
                success(s);
            }
        }

        void EnableZoom(string data, Action<string> success, Action<string> failure)
        {
            if (_webView is EdgeWebView v)
            {
                v.EnableZoom("true".Equals(data, StringComparison.OrdinalIgnoreCase));
                success("null");
            }
        }

        string IJavascriptBridge.MakeContentUrl(string contentPath) => _webView?.MakeContentUri(contentPath);

        public string MakeLocalStorageUrl(string localPath) => _webView?.MakeStorageUri(localPath);

        public void RegisterCallback(string command, JavascriptCallback callback)
        {
            if (callback == null)
                _Callbacks.Remove(command);
            else
                _Callbacks[command] = callback;
        }

        public IEnumerable<KeyValuePair<string, JavascriptCallback>> GetCallbacks(Func<string, bool> predicate)
        {
            return _Callbacks.Where(kv => predicate(kv.Key));
        }

        public async void InvokeScript(string jsScript, Action<object> resultCallback = null, Action<string> errorCallback = null)
        {
            try
            {
                await InternalInvokeScript(jsScript, resultCallback, errorCallback);
            }
            catch (Exception ex)
            {
                string script = jsScript.Length > 256 ? jsScript.Substring(0, 256) + "..." : jsScript;
                LogError(string.Format("Error invoking script: {0}\r\n{1}", script, ex));
                errorCallback?.Invoke(ex.Message);
            }
        }

        async Task InternalInvokeScript(string jsScript, Action<object> resultCallback, Action<string> errorCallback = null)
        {
            if (_webView != null)
                await _webView.InvokeScript(_iFrameId, jsScript, resultCallback, errorCallback);
        }


        void IJavascriptBridge.ExposeObject(string jsObject, object obj, Func<object, string> stringify, Action<string, object> parse)
        {
            if (obj == null)
                _ExposedObjects.Remove(jsObject);
            else
                _ExposedObjects[jsObject] = new JSExposedObject(obj, stringify, parse);
        }

        object IJavascriptBridge.GetExposedObject(string jsObject)
        {
            return _ExposedObjects.TryGetValue(jsObject, out var v) ? v.Object : null;
        }


        bool _reportInnerFrameLoads;
        public bool ReportInnerFrameLoads
        {
            get => _reportInnerFrameLoads;
            set
            {
                if (_reportInnerFrameLoads != value)
                {
                    _reportInnerFrameLoads = value;
                    if (_webView != null)
                        _webView.ReportInnerFrameLoads = value;
                }
            }
        }


        public event EventHandler<DocumentLoadedEventArgs> DocumentLoaded;
        public event EventHandler<DocumentLoadStartedEventArgs> DocumentLoadStarted;
        public event EventHandler<CommandProcessingArgs> CommandProcessing;
        #endregion

        #region bridge impl
        static bool ParseCmd(string command, out string id, out string name, out string cmdParams)
        {
            int ix;
            id = name = cmdParams = null;
            if ((ix = command.IndexOf(';')) > 0)
            {
                var ix1 = command.IndexOf(':');
                id = command.Substring(0, ix++);
                name = ix1 >= 0 ? command.Substring(ix, ix1 - ix) : command.Substring(ix);
                cmdParams = ix1 >= 0 ? command.Substring(ix1 + 1) : null;
                return true;
            }
            return false;
        }

        List<string> _pendingCommandQueue;

        private void PumpPendingCommands()
        {
            var pq = _pendingCommandQueue;
            if (pq != null)
            {
                _pendingCommandQueue = null;
                foreach (var cmd in pq)
                    ProcessCommand(cmd);
            }
        }

        private async void HandleRequestObject(JSExposedObject obj, string commandID)
        {
            try
            {
                _pendingCommandQueue = new List<string>();
                string script = "MobileCRM.bridge.runCallback(" + commandID.AsJsonString() + "," + obj.GetJson() + ")";
                await InternalInvokeScript(
                    script,
                    resultObj => HandleRequestObjectResult(obj, commandID, resultObj)
                );
            }
            catch (Exception exc)
            {
                LogError(exc.ToString());
                SetJsError(commandID, exc);
                PumpPendingCommands();
            }
        }


        private void HandleRequestObjectResult(JSExposedObject obj, string commandID, object resultObj)
        {
            try
            {
                if (resultObj is string resultString)
                {
                    if (resultString.StartsWith("Err:"))
                        throw new Exception("Callback error:\n" + resultString[4..]);
                    obj.ParseObject(resultString);
                }
                SetJsResponse(commandID, null);
            }
            catch (Exception exc)
            {
                LogError(exc.ToString());
                SetJsError(commandID, exc);
            }
            finally
            {
                PumpPendingCommands();
            }
        }

        public void ProcessCommand(string cmd)
        {

            if (_pendingCommandQueue != null)
            {
                _pendingCommandQueue.Add(cmd);
                return;
            }

            if (ParseCmd(cmd, out string commandID, out string command, out string commandParam))
            {
                CommandProcessing?.Invoke(this, new CommandProcessingArgs(cmd));

                if (command == "requestObj")
                {
                    if (_ExposedObjects.TryGetValue(commandParam, out JSExposedObject obj))
                        HandleRequestObject(obj, commandID);
                    else
                    {
                        LogError("Object not exposed: " + commandParam);
                        SetJsError(commandID, "Object not exposed");
                    }
                }
                else if (_Callbacks.TryGetValue(command, out JavascriptCallback cb))
                {
                    try
                    {
                        cb(commandParam,
                            response => SetJsResponse(commandID, response),
                            error =>
                            {
                                LogError(error);
                                SetJsError(commandID, error);
                            }
                        );
                    }
                    catch (Exception exc)
                    {
                        LogError(exc.ToString());
                        SetJsError(commandID, exc);
                    }
                }
                else
                {
                    LogError("Unhandled command: " + command);
                    SetJsError(commandID, "Unhandled command");
                }
            }
        }

        private void HandleJSResponse(string commandID, object resp)
        {
            if (resp is string respStr && respStr == "OK")
                return;

            string error = resp is string s ? "Callback error:\n" + s : "Callback error";
            LogError(error);
            SetJsError(commandID, error);
        }

        private async void SetJsResponse(string commandID, string response)
        {
            try
            {
                string src = "MobileCRM.bridge.setResponse(" + commandID.AsJsonString() + (response != null ? "," + response : string.Empty) + ")";
                await InternalInvokeScript(src, r => HandleJSResponse(commandID, r));
            }
            catch (Exception exc)
            {
                LogError(exc.ToString());
            }
        }

        private void SetJsError(string commandID, Exception exc)
        {
            string errorText = exc.Message;
            while ((exc = exc.InnerException) != null)
                errorText += Environment.NewLine + exc.Message;
            SetJsError(commandID, errorText);
        }

        private async void SetJsError(string commandID, string errorText)
        {
            try
            {
                string src = "MobileCRM.bridge.setError(" + commandID.AsJsonString() + "," + errorText.AsJsonString() + ")";
                await InternalInvokeScript(src, null, null);
            }
            catch (Exception exc)
            {
                LogError(exc.ToString());
            }
        }

        internal void LogError(string err)
        {
            if (_Callbacks.TryGetValue("log", out JavascriptCallback log))
                log("@!" + err, null, null);
        }

        private class JSExposedObject
        {
            private readonly object _object;
            private readonly Func<object, string> _stringify;
            private readonly Action<string, object> _parse;

            public object Object => _object;

            public JSExposedObject(object obj, Func<object, string> stringify, Action<string, object> parse)
            {
                _object = obj;
                _stringify = stringify;
                _parse = parse;
            }

            public string GetJson() => _stringify(_object);

            public void ParseObject(string data) => _parse(data, _object);
        }
        #endregion
    }
}
