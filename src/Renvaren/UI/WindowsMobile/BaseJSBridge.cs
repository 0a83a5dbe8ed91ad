using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace Renvaren.UI.WindowsMobile
{
	/// <summary>
	/// Base for the page-to-app bridge: keeps named command callbacks and exposed objects, and
	/// sends results or errors back through MobileCRM.bridge in the page.
	/// </summary>
	[System.Runtime.InteropServices.ComVisible(true)]
	public abstract class BaseJSBridge
	{
		private Dictionary<string, JavascriptCallback> _Callbacks;
		private Dictionary<string, JSExposedObject> _ExposedObjects;
		/// <summary>
		/// Non-null only while a requestObj round trip is running; commands that arrive in that
		/// window are held here and replayed afterwards.
		/// </summary>
		private List<string[]> _pendingCommandQueue;
		
		/// <summary>
		/// Runs a script in the page and hands its result, turned to a string, to the callback,
		/// which may be null.
		/// </summary>
		protected abstract void TrySyncInvokeScript(string script, Action<string> callback);
		/// <summary>
		/// Gets the first look at every command; returning true stops any further processing of it.
		/// </summary>
		protected abstract bool HandleInternalCommand(string commandID, string command, string data);

		protected Control BrowserCtrl { get; set; }

		protected BaseJSBridge(Control browser)
		{
			BrowserCtrl = browser;
			
			// Built-in callbacks are registered first, so RegisterCallback can replace them by
			// name.
			_Callbacks = new Dictionary<string, JavascriptCallback>()
				{
					{ "getAppImage", GetAppImage },
				};

			_ExposedObjects = new Dictionary<string, JSExposedObject>();
		}

		protected void LogError(string err)
		{
			JavascriptCallback log;
			if (_Callbacks.TryGetValue("log", out log))
				log("@!" + err, null, null);
			System.Console.WriteLine("JSBridge: " + err);
		}


		/// <summary>
		/// Registers callback to be called on command from javascript. data param is JSON encoded
		/// </summary>
		/// <param name="command">Command name</param>
		/// <param name="callback">Function to call on command</param>
		public void RegisterCallback(string command, JavascriptCallback callback)
		{
			// Passing a null callback unregisters the command; removing a name that is not
			// registered does nothing.
			if ( callback == null)
			{
				_Callbacks.Remove(command);
				return;
			}

			_Callbacks[command] = callback;
		}

		public IEnumerable<KeyValuePair<string,JavascriptCallback>> GetCallbacks(Func<string,bool> predicate)
		{
			// The result is lazy, so adding or removing callbacks while enumerating it throws.
			return _Callbacks.Where((pair) => predicate(pair.Key));
		}

		/// <summary>
		/// Expose object that can be pulled from Javascript on: MobileCRM.bridge.requestExposedObject('jsObject', callback).
		/// </summary>
		/// <param name="jsObject">name of the object to expose</param>
		/// <param name="obj">object to expose or null to remove</param>
		/// <param name="stringify">function that converts object to string</param>
		/// <param name="parse">function that sets object based on string</param>
		public void ExposeObject(string jsObject, object obj, Func<object,string> stringify, Action<string,object> parse)
		{
			// A null object removes the exposure, whatever stringify and parse are passed.
			if ( obj == null)
			{
				_ExposedObjects.Remove(jsObject);
				return;
			}

			_ExposedObjects[jsObject] = new JSExposedObject(obj, stringify, parse);
		}

		public object GetExposedObject(string jsObject)
		{
			JSExposedObject obj;
			if (!_ExposedObjects.TryGetValue(jsObject, out obj))
				return null;

			return obj.Object;
		}

		/// <summary>
		/// Returns true if document loaded in browser.
		/// </summary>
		public bool IsDocumentLoaded { get; internal set; }

		/// <summary>
		/// Gets or sets whether inner frame loads should also report DocumentLoaded. False by default.
		/// </summary>
		public bool ReportInnerFrameLoads { get; set; }

		/// <summary>
		/// DocumentLoaded event
		/// </summary>
		public event EventHandler<DocumentLoadedEventArgs> DocumentLoaded;
		public event EventHandler<DocumentLoadStartedEventArgs> DocumentLoadStarted;

		internal void OnDocumentLoadStarted(DocumentLoadStartedEventArgs args)
		{
			if (DocumentLoadStarted != null)
				DocumentLoadStarted(this, args);
		}

		/// <summary>
		/// CommandProcessing event
		/// </summary>
		public event EventHandler<CommandProcessingArgs> CommandProcessing;

		/// <summary>
		/// Call to notify about document load.
		/// </summary>
		/// <param name="url">current URL</param>
		protected void OnDocumentLoaded(string url)
		{
			EventHandler<DocumentLoadedEventArgs> ev = DocumentLoaded;
			if (ev != null)
				ev(this, new DocumentLoadedEventArgs(url));
		}

		#region Utility methods
		/// <summary>
		/// Escapes text for a single- or double-quoted JS literal; backslash goes first so escapes
		/// added later are not doubled. Example: a\"b becomes a\\\"b.
		/// </summary>
		internal static string JsonEncodeString(string str)
		{
			return str.Replace(@"\", @"\\").Replace(@"""", @"\""").Replace("'", "\\'").Replace("\r", "\\r").Replace("\n", "\\n");
		}

		/// <summary>
		/// Clears the queue before replaying it, so a replayed requestObj can start a new queue
		/// without losing commands.
		/// </summary>
		private void PumpPendingCommands()
		{
			if (_pendingCommandQueue == null)
				return;

			var commandQueue = _pendingCommandQueue;
			_pendingCommandQueue = null;

			foreach(var command in commandQueue)
			{
				_ProcessCommand(command[0], command[1], command[2]);
			}
		}

		/// <summary>
		/// Used internally by JS. Do not call in other circumstances
		/// </summary>
		/// <param name="commandID"></param>
		/// <param name="command"></param>
		/// <param name="data"></param>
		internal void _ProcessCommand(string commandID, string command, string data)
		{
			// Raised for every command, including internal ones and those that end up queued or
			// unhandled.
			if (CommandProcessing != null)
				CommandProcessing(this, new CommandProcessingArgs(command));

			if (HandleInternalCommand(commandID, command, data))
				return;

			// Internal commands have already run above, so this check applies only to page-level
			// commands.
			if (this.BrowserCtrl == null || this.BrowserCtrl.IsDisposed)
			{
				LogError("Accessing WebBrowser after being cleared.");
				return;
			}

			// There are some cases when callback can call JSnotify that can cause event pool while waiting for some JSEvent to return, (i.e. alert).
			// Event pool then calls Javascript, possibly scrolling element, or showing something else that confuses the running callback.
			// Queing the commands in that case.
			if (_pendingCommandQueue != null)
			{
				_pendingCommandQueue.Add(new string[] { commandID, command, data });
				return;
			}

			if (command == "requestObj")
			{
				JSExposedObject exposedObj;
				if (_ExposedObjects.TryGetValue(data, out exposedObj))
				{
					// Creating the queue marks the round trip as in progress. The result callback
					// below pumps it, and so does the catch if the script call throws first.
					_pendingCommandQueue = new List<string[]>();
					try
					{
						string json = exposedObj.GetJson();
						var script = new StringBuilder(json.Length + 100);
						script.Append("MobileCRM.bridge.runCallback('");
						script.Append(commandID);
						script.Append("',");
						script.Append(json);
						script.Append(")");

						TrySyncInvokeScript(script.ToString(),
							(result) =>
							{
								try
								{
									// A result starting with "Err:" comes from the page's
									// runCallback; the four prefix characters are removed from the
									// message.
									if (result != null && result.StartsWith("Err:"))
									{
										var error = "Callback error:\n" + result.Substring(4);
										LogError(error);
										SetJsError(commandID, error);
									}
									else
									{

										try
										{
											exposedObj.ParseObject(result);
											TrySyncInvokeScript("MobileCRM.bridge.setResponse('" + commandID + "')", null);
										}
										catch (Exception exc)
										{
											LogError(exc.ToString());
											SetJsError(commandID, exc);
										}
									}
								}
								catch (Exception exc)
								{
									LogError(exc.ToString());
								}

								// Runs on every path through the callback, so queued commands are
								// replayed even after an error.
								PumpPendingCommands();
							});
					}
					catch (Exception exc)
					{
						LogError(exc.ToString());
						SetJsError(commandID, exc);
						PumpPendingCommands();
					}
				}
				else
				{
					LogError("Object not exposed: " + data);
					SetJsError(commandID, "Object not exposed");
				}
			}
			else
			{
				JavascriptCallback cb;
				if (_Callbacks.TryGetValue(command, out cb))
				{
					try
					{
						cb.Invoke(data,
							(response) =>
							{
								// An empty or missing response is sent as the JS literal null, so
								// the setResponse call stays valid.
								if (String.IsNullOrEmpty(response))
									response = "null";

								try { TrySyncInvokeScript("MobileCRM.bridge.setResponse('" + commandID + "'," + response + ")", (respString) =>
								{
									// Anything but the exact string "OK" from setResponse is
									// reported back to the page as an error.
									if (respString != "OK")
									{
										var errorOnResponse = respString != null ? "Callback error:\n" + respString : "Callback error";
										LogError(errorOnResponse);
										SetJsError(commandID, errorOnResponse);
									}
								}
								);
				}
								catch (Exception exc)
								{
									LogError(exc.ToString());
									SetJsError(commandID, exc);
								}
							},
							(err) =>
							{
								LogError(err);
								SetJsError(commandID, err);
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

		/// <summary>
		/// Invokes registered bridge method with specified command and data.
		/// </summary>
		/// <param name="command">Command to invoke.</param>
		/// <param name="data">Json serialized command argument.</param>
		/// <returns>The result of the command or Error:" + error  if error occured"</returns>
		public string InvokeCommand(string command, string data)
		{
			// Unlike _ProcessCommand, this reads the result when Invoke returns, so callbacks that
			// reply later leave "undefined". Errors come back prefixed "ERR:".
			string result = "undefined", error = null;
			JavascriptCallback cb;
			if (_Callbacks.TryGetValue(command, out cb))
			{
				try
				{
					cb.Invoke(data,
						(response) =>
						{
							result = response;
						},
						(err) => { error = err; });
				}
				catch (Exception exc)
				{
					LogError(exc.ToString());
					error = exc.Message;
				}
			}
			else
			{
				LogError("Unhandled command: " + command);
				error = "Unhandled command";
			}

			return error == null ? result : "ERR:" + error;
		}

		private void SetJsError(string commandID, Exception exc)
		{
			var errorText = exc.Message;
			// Adds each inner exception's message on a new line, outermost first.
			while((exc = exc.InnerException) != null)
				errorText = errorText +Environment.NewLine + exc.Message; 			
			SetJsError(commandID, errorText);
		}

		private void SetJsError(string commandID, string errorText)
		{
			if (this.BrowserCtrl == null || this.BrowserCtrl.IsDisposed)
			{
				LogError("Accessing WebBrowser after being disposed.");
				return;
			}
			TrySyncInvokeScript("MobileCRM.bridge.setError('" + commandID + "','" + JsonEncodeString(errorText) + "')", null);
		}
		#endregion

		/// <summary>
		/// Makes full content URL out of relative path.
		/// </summary>
		/// <param name="contentPath">Path to file relative to AppDirectory.</param>
		/// <returns>Full URL to the file.</returns>
		public string MakeContentUrl(string contentPath)
		{
			// add appDir to Url
			int index = contentPath.IndexOf('?');
			// The query string is kept out of GetFullPath and added back unchanged. Example:
			// "a/b.html?x=1" becomes the full path of a/b.html followed by "?x=1".
			if (index < 0)
				return System.IO.Path.GetFullPath(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, contentPath));
			else
			{
				string ret = System.IO.Path.GetFullPath(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, contentPath.Substring(0, index)));
				ret += contentPath.Substring(index);
				return ret;
			}
		}

		/// <summary>
		/// Extracts image from image provider and pass it to javascript as data-url. (requires IE8)
		/// </summary>
		/// <param name="data">image name, Optionally prepended by hex encoded color("00ff00#icon..."). IE7 uses this to provide background color to the icon.</param>
		/// <param name="success">Callback that accepts data-url of the image stored in image provider</param>
		/// <param name="failure">Callback on failure</param>
		static void GetAppImage(string data, Action<string> success, Action<string> failure)
		{
			string imageName = data;
			int color = 0;

			// The search starts at index 1, so a '#' in the first character is never treated as a
			// color separator.
			int ndx = data.IndexOf('#', 1);
			if (ndx >= 0)
			{
				uint? col = Platform.AppStyle.GetColor(data.Substring(0, ndx), false);
				if (col.HasValue)
					color = (int)col.Value;

				imageName = data.Substring(ndx + 1);
			}

			string dataUrl = BaseForm.ImageProvider.GetImageAsDataUrl(imageName, color);

			if (dataUrl != null)
			{
				// The data URL is quoted so the page receives it as a JS string literal.
				success("'" + dataUrl + "'");
				return;
			}

			failure("Not found");
		}

		/// <summary>
		/// Holds an exposed object with its caller-supplied conversions to and from the page's
		/// JSON.
		/// </summary>
		class JSExposedObject
		{
			private object _object;
			private Func<object, string> _stringify;
			private Action<string, object> _parse;

			public object Object { get { return _object; } }

			public JSExposedObject(object obj, Func<object, string> stringify, Action<string, object> parse)
			{
				_object = obj;
				_stringify = stringify;
				_parse = parse;
			}

			public string GetJson()
			{
				return _stringify(_object);
			}

			public void ParseObject(string data)
			{
				_parse(data, _object);
			}
		}
	}
}
