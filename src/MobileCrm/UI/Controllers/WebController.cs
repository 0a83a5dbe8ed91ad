using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MobileCrm.Data;
using MobileCrm.UI.Questionnaire;
using MobileCrm.UI.RoutePlan;
using MobileCrm.UI.Web;
using Renvaren.UI;

namespace MobileCrm.UI.Controllers
{
	/// <summary>
	/// Controller of a web page (iFrame) with a javascript bridge. The page can be shown in a form
	/// or run hidden next to an entity form, list, questionnaire or route plan, whose events it
	/// then handles. The page tells which events it handles by calling the "registerEvents"
	/// command with a JSON array of event names (e.g. ["onSave","cmd:Approve"]).
	/// Page addresses: "file://path" is a page of the customization's www folder, "/path" a page of
	/// the application's www content (a customized copy wins), anything else is used as it is.
	/// </summary>
	public class WebController : ViewController<IWebView>
	{
		const string ContentFolder = "www";
		static readonly List<WeakReference> s_controllers = new List<WeakReference>();
		static readonly List<string> s_bridgeLog = new List<string>();

		protected internal IJavascriptBridge _bridge;
		IWebDocumentView m_document;
		readonly List<string> m_eventHandlers = new List<string>();
		EntityFormHandler m_formHandler;
		QuestionnaireHandler m_questionnaireHandler;
		RoutePlanHandler m_routeHandler;
		EntityListHandler m_listHandler;

		public WebController()
		{
			lock (s_controllers)
			{
				s_controllers.RemoveAll(w => !w.IsAlive);
				s_controllers.Add(new WeakReference(this));
			}
		}

		/// <summary>
		/// The address given to Initialize.
		/// </summary>
		public string Url { get; private set; }

		public override IView CreateView(IForm form, string name, string label)
		{
			var view = base.CreateView(form, name, label);
			m_document = (IWebDocumentView)view;
			return view;
		}

		/// <summary>
		/// Creates an invisible web view on the form for a page that only handles events.
		/// </summary>
		public IDocumentView CreateHiddenWebView(IForm form, string name = "", string label = "")
		{
			var view = (IDocumentView)form.CreateView(typeof(IHiddenWebView), name, label);
			m_document = view;
			return view;
		}

		public override void Initialize(string configuration)
		{
			Url = configuration;
		}

		protected override void Load(DynamicEntity entity)
		{
			base.Load(entity);
			if (m_document == null || string.IsNullOrEmpty(Url))
				return;
			_bridge = m_document.CreateJavascriptBridge();
			if (_bridge != null)
			{
				_bridge.RegisterCallback("registerEvents", OnRegisterEvents);
				_bridge.RegisterCommandsForObject(this);
				if (m_formHandler != null)
					m_formHandler.RegisterCommands(_bridge);
				if (m_questionnaireHandler != null)
					m_questionnaireHandler.RegisterCommands(_bridge);
				if (m_routeHandler != null)
					m_routeHandler.RegisterCommands(_bridge);
				if (m_listHandler != null)
					m_listHandler.RegisterCommands(_bridge);
			}
			m_document.Load(ResolveUrl(Url), "text/html", null);
		}

		protected override void Clear()
		{
			m_eventHandlers.Clear();
			if (m_formHandler != null)
				m_formHandler.Clear();
			if (m_questionnaireHandler != null)
				m_questionnaireHandler.Clear();
			if (m_routeHandler != null)
				m_routeHandler.Clear();
			if (m_listHandler != null)
				m_listHandler.Clear();
			_bridge = null;
			base.Clear();
		}

		void OnRegisterEvents(string data, Action<string> success, Action<string> failure)
		{
			try
			{
				var names = (string[])Json.Parse(data, typeof(string[]));
				m_eventHandlers.Clear();
				if (names != null)
					m_eventHandlers.AddRange(names);
				Log("events of " + Url + ": " + string.Join(",", m_eventHandlers));
				success?.Invoke(null);
			}
			catch (Exception ex)
			{
				failure?.Invoke(ex.Message);
			}
		}

		#region Associations
		public void AssociateEntityForm(BaseEntityForm form)
		{
			m_formHandler = new EntityFormHandler(form, m_eventHandlers);
		}

		public void AssociateEntityList(BaseEntityList list)
		{
			m_listHandler = new EntityListHandler(list, m_eventHandlers);
		}

		internal void AssociateQuestionnaire(QuestionController controller)
		{
			m_questionnaireHandler = new QuestionnaireHandler(controller, m_eventHandlers);
		}

		public void AssociateRoutePlan(RouteController controller)
		{
			m_routeHandler = new RoutePlanHandler(controller, m_eventHandlers);
		}
		#endregion

		#region Events handled by the page
		/// <summary>
		/// Asks the page's onSave handler; returns "OK" without one, else null, and the result
		/// (null or an error message) arrives through validationError.
		/// </summary>
		public override string ValidateAsync(DynamicEntity entity, Action<string> validationError)
		{
			const string context = "errorMessage:null,pendingSaveCommand:null";
			Action<string> onResult = result => HandleOnSaveResult(result, "iFrame validation exception: ", validationError);
			if (m_formHandler != null)
				return m_formHandler.ValidateAsync(entity, context, onResult);
			if (m_questionnaireHandler != null)
				return m_questionnaireHandler.ValidateAsync(entity, context, onResult);
			if (m_routeHandler != null)
				return m_routeHandler.ValidateAsync(entity, context, onResult);
			return ValidateResultOK;
		}

		public string ValidateListAsync(IEnumerable<DynamicEntity> entities, Action<string> validationError)
		{
			if (m_listHandler == null)
				return ValidateResultOK;
			return m_listHandler.ValidateAsync(entities, "errorMessage:null,pendingSaveCommand:null",
				result => HandleOnSaveResult(result, "iFrame validation exception: ", validationError));
		}

		/// <summary>
		/// Reads errorMessage and pendingSaveCommand from the context the page's handlers returned.
		/// A pending command defers the answer until the page calls that command back with the
		/// error message (or nothing).
		/// </summary>
		public void HandleOnSaveResult(string result, string errorPrefix, Action<string> callback)
		{
			string error = null, pending = null;
			try
			{
				if (!string.IsNullOrEmpty(result) && result != "undefined" && result != "null")
				{
					error = Json.ParseValue(result, typeof(string), "context.errorMessage") as string;
					pending = Json.ParseValue(result, typeof(string), "context.pendingSaveCommand") as string;
				}
			}
			catch (Exception ex)
			{
				error = errorPrefix + ex.Message;
			}
			var bridge = _bridge;
			if (!string.IsNullOrEmpty(pending) && bridge != null)
			{
				bridge.RegisterCallback(pending, (data, success, failure) =>
				{
					bridge.RegisterCallback(pending, null);
					callback?.Invoke(string.IsNullOrEmpty(data) || data == "null" ? null : data);
					success?.Invoke(null);
				});
				return;
			}
			callback?.Invoke(string.IsNullOrEmpty(error) ? null : error);
		}

		public override bool PostSaveAsync(Action continueWith)
		{
			if (m_formHandler != null)
				return m_formHandler.PostSaveAsync(continueWith);
			if (m_questionnaireHandler != null)
				return m_questionnaireHandler.PostSaveAsync(continueWith);
			return false;
		}

		/// <summary>
		/// Runs the route plan's onPostSave (or onItemPostSave for an entity) handler, then
		/// continueWith; without a handler continueWith runs at once.
		/// </summary>
		public void RoutePostSaveAsync(Action continueWith, DynamicEntity entity = null)
		{
			if (m_routeHandler == null || !m_routeHandler.PostSaveAsync(entity, result => continueWith?.Invoke()))
				continueWith?.Invoke();
		}

		public void RaiseRoutePlanEvent(string eventName, DynamicEntity entity, Action callback)
		{
			if (m_routeHandler != null && m_eventHandlers.Contains(eventName))
				m_routeHandler.RaiseJSEvent(eventName, entity, "null", result => callback?.Invoke());
			else
				callback?.Invoke();
		}

		public void OnDetailItemChanged(IDetailItem item)
		{
			if (m_formHandler != null)
				m_formHandler.OnDetailItemChanged(item);
			if (m_questionnaireHandler != null)
				m_questionnaireHandler.OnDetailItemChanged(item);
		}

		public void OnCanExecuteChanged(List<FormCommand> commands)
		{
			if (m_formHandler != null)
				m_formHandler.OnCanExecuteChanged(commands);
		}

		public bool ExecuteCommand(string cmdName, int cmdParam)
		{
			return m_formHandler != null && m_formHandler.ExecuteCommand(cmdName, cmdParam);
		}

		public void OnQuestionGroupRepeated(Guid newGroupId, Guid sourceGroupId)
		{
			if (m_questionnaireHandler != null)
				m_questionnaireHandler.OnQuestionGroupRepeated(newGroupId, sourceGroupId);
		}

		public bool OnQuestionGroupDeleted(Guid groupId, Action continueWith)
		{
			return m_questionnaireHandler != null && m_questionnaireHandler.OnQuestionGroupDeleted(groupId, continueWith);
		}

		/// <summary>
		/// Lets the page's "cmd:" handler run a list command on the entities; false when the page
		/// has none.
		/// </summary>
		public bool ExecuteListCommand(string cmdName, IEnumerable<DynamicEntity> entities, object cmdParam, Action<string> callback)
		{
			return m_listHandler != null && m_listHandler.ExecuteCommand(cmdName, entities, cmdParam, callback);
		}

		/// <summary>
		/// The page's "onCellClick" handler takes over the editing of a list cell; false when the
		/// page has none.
		/// </summary>
		public bool OnListEditingStart(DynamicEntity entity, EditingStartEventArgs e)
		{
			if (m_listHandler == null || !m_eventHandlers.Contains("onCellClick"))
				return false;
			m_listHandler.RaiseJSEvent("onCellClick", new[] { entity }, "binding:" + Json.Stringify(e.Binding), null);
			return true;
		}

		/// <summary>
		/// Tells the page's "onChange" handler which property of a list row was changed.
		/// </summary>
		public void OnListEntityChanged(DynamicEntity entity, string propertyName)
		{
			if (m_listHandler != null && m_eventHandlers.Contains("onChange"))
				m_listHandler.RaiseJSEvent("onChange", new[] { entity }, "editedItem:" + Json.Stringify(propertyName), null);
		}

		public void OnSelectedViewChanged(string viewName)
		{
			if (m_formHandler != null)
				m_formHandler.OnSelectedViewChanged(viewName);
		}

		/// <summary>
		/// True when the page handles the list command ("cmd:" + name).
		/// </summary>
		public bool HandlesListCommand(string cmdName)
		{
			return m_listHandler != null && m_eventHandlers.Contains("cmd:" + cmdName);
		}

		/// <summary>
		/// True when the page supplies the list's rows itself ("onDataSource" handler).
		/// </summary>
		public bool ProvidesListDataSource
		{
			get { return m_listHandler != null && m_eventHandlers.Contains("onDataSource"); }
		}
		#endregion

		#region Static helpers
		/// <summary>
		/// Calls jsType._callHandlers(eventName, obj, context) in the page and passes the returned
		/// context (as JSON text) to the callback.
		/// </summary>
		public static void RaiseJSEvent(IJavascriptBridge bridge, string eventName, string jsType, object obj, string jsContext, Action<string> callback)
		{
			if (bridge == null)
			{
				callback?.Invoke(null);
				return;
			}
			string script = jsType + "._callHandlers(" + Json.Stringify(eventName) + "," + Json.Stringify(obj) + "," + (jsContext ?? "null") + ")";
			bridge.InvokeScript(script, result => callback?.Invoke(result == null ? null : result.ToString()));
		}

		/// <summary>
		/// Raises a global event in every loaded page: MobileCRM.bridge._raiseGlobalEvent(name, args).
		/// </summary>
		public static void RaiseGlobalEvent(string eventName, object args)
		{
			List<WebController> controllers;
			lock (s_controllers)
				controllers = s_controllers.Select(w => w.Target as WebController).Where(c => c != null).ToList();
			string script = "MobileCRM.bridge._raiseGlobalEvent(" + Json.Stringify(eventName) + "," + Json.Stringify(args) + ")";
			foreach (var c in controllers)
			{
				var bridge = c._bridge;
				if (c.IsLoaded && bridge != null && bridge.IsDocumentLoaded)
					bridge.InvokeScript(script, null);
			}
		}

		/// <summary>
		/// Storage-relative path of a customization page, e.g. "file://Questionnaire/a.html" gives
		/// the path of Questionnaire/a.html in the customization's www folder.
		/// </summary>
		public static string GetHtmlPath(string url)
		{
			string path = url.StartsWith("file://", StringComparison.OrdinalIgnoreCase) ? url.Substring(7) : url;
			int query = path.IndexOf('?');
			if (query >= 0)
				path = path.Substring(0, query);
			path = Path.Combine(ContentFolder, path.TrimStart('/'));
			return Configuration.Instance.GetCustomDataConfigPath(path) ?? path;
		}

		public static bool IFrameExists(string url)
		{
			if (!url.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
				return true;
			return Configuration.Instance.FileExists(GetHtmlPath(url));
		}

		static string FileUrl(string fullPath)
		{
			// A Unix path brings its own leading '/': "file:///" + "/a" would name the host "a".
			return (fullPath.StartsWith("/") ? "file://" : "file:///") + fullPath.Replace('\\', '/');
		}

		/// <summary>
		/// Full address of a "file://" customization page; other addresses stay as they are.
		/// </summary>
		static string ResolveUrl(string url)
		{
			if (!url.StartsWith("file://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("file:///", StringComparison.OrdinalIgnoreCase))
				return url;
			int query = url.IndexOf('?');
			return FileUrl(Configuration.Instance.GetStoragePath(GetHtmlPath(url))) + (query >= 0 ? url.Substring(query) : string.Empty);
		}

		static string SplitQuery(ref string path)
		{
			int query = path.IndexOf('?');
			if (query < 0)
				return string.Empty;
			string q = path.Substring(query);
			path = path.Substring(0, query);
			return q;
		}

		/// <summary>
		/// A page of the application's www content ("/NQP/index.html"): the customized copy when
		/// the customization has one, else the application's own.
		/// </summary>
		public static string MakeLocalOrContentUrl(string path)
		{
			string query = SplitQuery(ref path);
			string localPath = LocalPath(path);
			if (localPath != null)
				return FileUrl(Configuration.Instance.GetStoragePath(localPath)) + query;
			return FileUrl(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ContentFolder, path.TrimStart('/'))) + query;
		}

		/// <summary>
		/// Like MakeLocalOrContentUrl, the application's copy addressed through the bridge.
		/// </summary>
		public static string MakeFullLocalOrContentUrl(string path, IJavascriptBridge bridge)
		{
			string query = SplitQuery(ref path);
			string localPath = LocalPath(path);
			if (localPath != null)
				return FileUrl(Configuration.Instance.GetStoragePath(localPath)) + query;
			return bridge.MakeContentUrl(ContentFolder + "/" + path.TrimStart('/')) + query;
		}

		static string LocalPath(string path)
		{
			string custom = Configuration.Instance.GetCustomDataConfigPath(Path.Combine(ContentFolder, path.TrimStart('/')));
			if (custom == null)
				return null;
			return Configuration.Instance.FileExists(custom) || Configuration.Instance.DirectoryExists(custom) ? custom : null;
		}

		/// <summary>
		/// True for an address of the application's own www content.
		/// </summary>
		public static bool IsContentUrl(string url)
		{
			return url != null && url.StartsWith(FileUrl(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ContentFolder)), StringComparison.OrdinalIgnoreCase);
		}

		static void Log(string text)
		{
			lock (s_bridgeLog)
			{
				if (s_bridgeLog.Count >= 100)
					s_bridgeLog.RemoveAt(0);
				s_bridgeLog.Add(DateTime.Now.ToString("HH:mm:ss") + " " + text);
			}
		}

		public static void ReadJSBridgeLog(StringBuilder sb)
		{
			lock (s_bridgeLog)
				foreach (var line in s_bridgeLog)
					sb.AppendLine(line);
		}
		#endregion
	}
}
