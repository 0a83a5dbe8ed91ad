/*
 * Defines the contracts the UI code works through: forms that hold indexed views, the specialised
 * view kinds (web, list, map, grid, splitter, route plan, call) and device services such as
 * location, notifications, speech, calls and holograms. IPlatform reports device facts, hands out
 * services through GetService and runs actions through Execute with a string dictionary. Many
 * results come back through callbacks or events rather than return values, and several calls
 * return an IDisposable handle. The enums at the end often give one value several names, and some
 * double as bit masks.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using Renvaren.UI.GVM;
using System.IO;

namespace Renvaren.UI
{
	/// <summary>
	/// A window that holds views by index, with SelectedViewIndex and SelectedView naming the
	/// current one and SelectedViewChanged reporting a switch. FormClosing takes CancelEventArgs so
	/// handlers can ask to stop a close, while FormClosed carries plain EventArgs.
	/// </summary>
	public interface IForm : IDisposable
	{
		ICommand PrimaryCommand { get; set; }
		ICommand SecondaryCommand { get; set; }

		[JsonProperty]
		string Caption { get; set; }

		bool IsCloseVisible { get; set; }

		void EndCreate();

		[JsonProperty]
		bool Visible { get; }

		[JsonProperty]
		bool CanMaximize { get; set; }

		[JsonProperty]
		bool IsMaximized { get; set; }

		[JsonProperty]
		bool ShowTitle { get; set; }

		/// <summary>
		/// IsMaximized is settable, but Maximize also takes an animate flag. Maximizing carries
		/// CancelEventArgs, so a handler can set Cancel, and Maximized then has plain EventArgs.
		/// </summary>
		void Maximize(bool maximize, bool animate);

		event EventHandler Maximized;
		event EventHandler<System.ComponentModel.CancelEventArgs> Maximizing;

		FormPlacementPolicy PlacementPolicy { get; set; }

		void Show();
		/// <summary>
		/// owner defaults to null, so ShowModal() compiles without naming an owning form.
		/// </summary>
		void ShowModal(IForm owner = null);
		void Close();
		void RunEventLoop();

		/// <summary>
		/// parameter is typed object, like action's single argument, so one value can reach the
		/// callback without a closure; delay defaults to 0.
		/// </summary>
		void InvokeOnUIThread(Action<object> action, object parameter = null, int delay = 0);

		/// <summary>
		/// buttons is a params array, so labels can be listed inline, as in MessageBox(cb, "Title",
		/// false, null, "OK", "Cancel"); the choice comes back as an int through callback, not as a
		/// return value.
		/// </summary>
		void MessageBox(Action<int> callback, string title, bool multiline, string defaultText, params string[] buttons);
		/// <summary>
		/// The returned IProgress is IDisposable and has a settable Abort, so one object serves for
		/// updates, cancellation and teardown.
		/// </summary>
		IProgress ShowProgress(string caption, bool background);
		/// <summary>
		/// Returns only an IDisposable, which fits a using block around the waiting work.
		/// </summary>
		IDisposable ShowPleaseWait(string caption);

		[JsonProperty]
		int SelectedViewIndex { get; set; }

		/// <summary>
		/// SelectedView is typed object, while the indexer returns IView, so callers cast
		/// SelectedView themselves.
		/// </summary>
		object SelectedView { get; }

		/// <summary>
		/// The result is typed IView, so callers cast it to the specific view interface that
		/// viewType asked for; name and label are optional.
		/// </summary>
		IView CreateView(Type viewType, string name = null, string label = null);
		/// <summary>
		/// InsertView, AddViewInRuntime and AddHiddenView take object rather than IView, so a view
		/// can be passed without a cast.
		/// </summary>
		void InsertView(int index, object view);
		void AddViewInRuntime(object view);
		void AddHiddenView(object view);

		IView this[int index] { get; }

		[JsonProperty]
		int ViewCount { get; }

		event EventHandler<CancelEventArgs> FormClosing;
		event EventHandler FormClosed;
		event EventHandler SelectedViewChanged;

		bool IsWideModal { get; set; }

		bool Animate { get; set; }
		bool IsDisposed { get; }
	}

	public interface IFormTabView
	{
		string TabLabel { get; set; }
		string IconName { get; set; }
	}

	/// <summary>
	/// Colors are nullable ints, so null is a value apart from every color.
	/// </summary>
	public interface IFormCustomization
	{
		string BackButtonIconName { get; set; }
		void SetNavigationBarBackground(int? color);
		void SetNavigationBarTextColor(int? color);
	}

	/// <summary>
	/// NoEnforcement is 0, AutoCrop 1, AutoResize 2 and OpenEditor 32768. The aliases reuse these
	/// bits, so ForceCrop | RescaleIfLarger is 3, the same as AutoCrop | AutoResize, and which name
	/// ToString prints for a shared value is not fixed.
	/// </summary>
	[Flags]
	public enum ImageViewMode
	{
		NoEnforcement,
		AutoCrop = 1,
		AutoResize = 1 << 1,
		OpenEditor = 1 << 15,
		// Names the callers use for the same values.
		ForceCrop = AutoCrop, EnforceCrop = AutoCrop, EnforceResize = AutoResize,
		ChangeRatio = AutoCrop,
		RescaleIfLarger = AutoResize,
		EditImage = OpenEditor,
	}

    /// <summary>
    /// Selection is a nullable int, so it can hold no value at all.
    /// </summary>
    public interface IMultiCommand : ICommand
	{
		string[] Labels { get; }
		string DefaultText { get; }
		int? Selection { get; set; }
	}

	public interface IView
	{
		[JsonProperty]
		string Name { get; }

		IForm Form { get; }

		[JsonProperty]
		bool IsVisible { get; set; }
	}

	public interface IWebDocumentView : IView
	{
		/// <summary>
		/// Only fileName is required; mimeType and input default to null.
		/// </summary>
		void Load(string fileName, string mimeType = null, Stream input = null);
		/// <summary>
		/// A flags value, so several settings combine into one, e.g. ClearHistory | ExecuteScript
		/// is 6.
		/// </summary>
		WebDocumentLoadSettings LoadSettings { get; set; }
		IJavascriptBridge CreateJavascriptBridge();
	}

	/// <summary>
	/// IWebView, IWebView2 and IWebView3 each extend the one before, so code holding an IWebView
	/// tests for the later interfaces to reach Clear, the toolbar and SetFocus.
	/// </summary>
	public interface IWebView : IWebDocumentView
	{
		[JsonProperty]
		IView HeaderView { get; set; }
	}

	public interface IWebView2 : IWebView
	{
		void Clear();

		/// <summary>
		/// Returns an int, the same type ShowToolbarItem takes as its index.
		/// </summary>
		int AddToolbarItem(string name, string label);

		void ShowToolbarItem(int index, bool visible);
		void ClearToolbarItems();

		event EventHandler<WebViewToolbarClickEventArgs> ToolbarClicked;
	}

	public interface IWebView3 : IWebView2
	{
		void SetFocus();
	}

	/// <summary>
	/// A templated list: templates are added with AddTemplate or AddListTemplate, cells go into a
	/// template by its int index through AddCell, and the template index properties and
	/// TemplateSelector choose templates by int. In-place editing starts per row and cell through
	/// the Start*Edit methods and is reported by EditingStart and EditingFinish.
	/// </summary>
	public interface IListView : IView, IListSearchButtons
	{
		object DataSource { get; set; }

		[JsonProperty]
		int SelectedIndex { get; set; }

		object GetItemValue(int rowIndex);

		int AddTemplate(string templateName, int cloneIndex, int width, int height, int backColorArgb);
		void ClearTemplates();
		/// <summary>
		/// kind may join a base kind with ListCellKind action bits, e.g. Image | Editable is
		/// 0x1001, and anchor is a ListCellAnchor flags value such as All (15).
		/// </summary>
		int AddCell(int templateIndex, ListCellKind kind, string name, bool isDataConstant, object data, int[] bounds, ListCellAnchor anchor, ListCellStyle style);

		[JsonProperty]
		int TemplateIndex { get; set; }

		[JsonProperty]
		int SelectedTemplateIndex { get; set; }

		void EditCell(int cellIndex, int rowIndex, string format, bool numeric);

		event EventHandler RowClick;
		event EventHandler<ListButtonEventArgs> ButtonClick;

		Func<object, string> GetEmptyListText { get; set; }
		event EventHandler EmptyListClick;

		void SetSeparatorColors(int topColor, int bottomColor);

		[JsonProperty]
		bool IsScrollEnabled { get; set; }

		/// <summary>
		/// Takes two objects, a bool and an IList&lt;ListViewCell&gt; and returns an int, the type
		/// the template members use for indexes.
		/// </summary>
		Func<object, object, bool, IList<ListViewCell>, int> TemplateSelector { get; set; }

		event EventHandler<CellClickEventArgs> CellClick;

		event EventHandler MoreDataNeeded;

		object LoadingIndicator { get; }

		int LogicalWidth { get; }

		bool IsVertical { get; set; }
		int MaxColumns { get; set; }
		int MaxRows { get; set; }

		void UpdateRowTemplate(int rowIndex);
		int AddListTemplate(string templateName, int width, int height, int backColorArgb, int innerBackColorArgb, int[] margin, int templateIndex, object binding);

		event EventHandler<InnerRowClickEventArgs> InnerRowClick;

		bool ShrinkToFit { get; set; }

		event EventHandler<EditingStartEventArgs> EditingStart;
		event EventHandler<EditingFinishEventArgs> EditingFinish;
		void StartTextEdit(int rowIndex, int cellIndex, string value, int maxLength);
		/// <summary>
		/// Bounds and value are decimals, and value is nullable, so editing can start with no
		/// value.
		/// </summary>
		void StartNumericEdit(int rowIndex, int cellIndex, decimal? value, decimal minimum, decimal maximum, int decimalPlaces);
		void StartDateTimeEdit(int rowIndex, int cellIndex, DateTime? value, ItemDateTimeParts parts, bool nullable);
		void StartComboEdit(int rowIndex, int cellIndex, object value, System.Collections.IList dataSource, string displayMember, string valueMember);
		void StartCustomEdit(int rowIndex, int cellIndex, object value, int maxLength, ICustomEditor customEditor);
		event EventHandler MultiSelectChanged;

		void UpdateAllTemplates();
		/// <summary>
		/// Returns a bool next to the out offsets, so callers check it before using top and bottom.
		/// </summary>
		bool GetItemOffset(int index, out int top, out int bottom);

		int ScrollOffset { get; set; }
		int ScrollPage { get; }

		void SetSelectedIndex(int index, bool ensureVisbile);

		int HeaderTemplateIndex { get; set; }
		int FooterTemplateIndex { get; set; }

		object HeaderData { get; set; }
		object FooterData { get; set; }
	}

	public interface IListSearchButtons
	{
		/// <summary>
		/// SearchButtons is a settable List, so the whole set can be replaced at once.
		/// </summary>
		List<IListSearchButton> SearchButtons { get; set; }
		event EventHandler<SearchButtonClickEventArgs> SearchButtonClick;
	}

	public interface IListSearchButton
	{
		bool HasValue { get; }
		string Image { get; }
		string Label { get; }
		bool AutoWidth { get; }
		event EventHandler Changed;
		int Color { get; }
		string AccessibleLabel { get; }
	}

	/// <summary>
	/// Progress takes an array of label strings and a percent; Abort has both get and set, while
	/// IsBackground is read-only.
	/// </summary>
	public interface IProgress : IDisposable
	{
		void Progress(string[] label, int percent);

		bool Abort { get; set; }

		bool IsBackground { get; }
	}

	/// <summary>
	/// EnforcementMode is an ImageViewMode flags value, so modes combine, e.g. AutoCrop |
	/// AutoResize is 3.
	/// </summary>
	public interface IImageDocumentView
	{
		[JsonProperty]
		int MaxImageWidth { get; set; }

		[JsonProperty]
		int MaxImageHeight { get; set; }

		[JsonProperty]
		double DesiredRatio { get; set; }

		[JsonProperty]
		ImageViewMode EnforcementMode { get; set; }
	}

	public interface ILiveTileService
	{
		void Create(string entityName, Guid entityId, string label, string args);
	}

	/// <summary>
	/// Made by IWebDocumentView.CreateJavascriptBridge. RegisterCallback binds a command name to a
	/// JavascriptCallback, ExposeObject publishes an object under a JavaScript name with stringify
	/// turning it into a string and parse receiving a string with the object, GetExposedObject
	/// looks one up by that name, and InvokeScript takes optional result and error callbacks.
	/// </summary>
	public interface IJavascriptBridge
	{
		bool IsDocumentLoaded { get; }
		bool ReportInnerFrameLoads { get; set; }

		event EventHandler<DocumentLoadedEventArgs> DocumentLoaded;

		event EventHandler<DocumentLoadStartedEventArgs> DocumentLoadStarted;

		void RegisterCallback(string command, JavascriptCallback callback);

		void ExposeObject(string jsObject, object obj, Func<object,string> stringify, Action<string,object> parse);

		object GetExposedObject(string jsObject);

		void InvokeScript(string jsScript, Action<object> resultCallback = null, Action<string> errorCallback = null);

		string MakeContentUrl(string contentPath);
	}

	/// <summary>
	/// The handler gets the data string and answers through successCallback or failureCallback,
	/// each taking a string, so a reply can come after the handler returns.
	/// </summary>
	public delegate void JavascriptCallback(string data, Action<string> successCallback, Action<string> failureCallback);

	/// <summary>
	/// Start returns a bool, while IsStarted is a nullable bool with three states: true, false and
	/// null.
	/// </summary>
	public interface ILocationService : IDisposable
	{
		bool Start();
		void Stop();

		bool? IsStarted { get; }

		event EventHandler LocationUpdated;

		double Longitude { get; }
		double Latitude { get; }
		DateTime? LocationTimeStamp { get; }
		string ErrorDescription { get; }

		double DesiredAccuracy { get; set; }

		double MaxAge { get; set; }

		long Timeout { get; set; }
	}

	/// <summary>
	/// Settings are properties with a separate ApplyChanges. Handler receives a sender object, a
	/// batch of LocationTrackingRecord values and a callback taking an Exception, so a batch can be
	/// finished after the handler returns.
	/// </summary>
	public interface ILocationTrackingService
	{
		bool IsStarted { get; }

		bool BusinessHoursEnabled { get; set; }
		int BusinessHoursFrom { get; set; }
		int BusinessHoursTo { get; set; }

		bool BusinessDaysEnabled { get; set; }
		int BusinessDaysMask { get; set; }

		int RequestInterval { get; set; }
		int OptimizeFor { get; set; }

		Action<object, IEnumerable<LocationTrackingRecord>, Action<Exception>> Handler { get; set; }

		bool? Start(bool onlyIfWasStarted);
		void Stop();

		void ApplyChanges();

		void OnGoingToBackground();
	}

	/// <summary>
	/// A struct with public fields, so each record is copied on assignment and changing a copy
	/// leaves the original as it was.
	/// </summary>
	public struct LocationTrackingRecord
	{
		public double Latitude;
		public double Longitude;
		public DateTime TimeStamp;
		public string Description;
	}

	public interface IMapView : IView, IFilterView
	{
		void Clear();
		MapAnnotationCollection Annotations { get; }
		MapAnnotation SelectedAnnotation { get; set; }

		int ZoomLevel { get; set; }

		event EventHandler RegionChanged;
		event EventHandler<MapAnnotationEventArgs> AnnotationSelected;
		event EventHandler<MapAnnotationEventArgs> AnnotationCallout;

		/// <summary>
		/// A plain Action&lt;double, double&gt;, unlike the EventHandler events around it, so
		/// handlers get two doubles and no sender.
		/// </summary>
		event Action<double,double> CurrentLocationChanged;

		event EventHandler<MapDirectionsFoundArgs> DirectionsFound;

		event EventHandler<LongPressEventArgs> MapLongPress;
		event EventHandler<LongPressEventArgs> MapPointSelected;

		/// <summary>
		/// GetCenter and GetRegion return a bool next to their out values, so callers check it
		/// before using them.
		/// </summary>
		bool GetCenter(out double latitude, out double longitude);
		void SetCenter(double latitude, double longitude, int zoomLevel, bool animate);

		/// <summary>
		/// GetRegion and SetRegion list the bounds in the same order: minLat, minLon, maxLat,
		/// maxLon.
		/// </summary>
		bool GetRegion(out double minLat, out double minLon, out double maxLat, out double maxLon);
		void SetRegion(double minLat, double minLon, double maxLat, double maxLon, bool animate);

		void MarkCurrentLocation(string markerTitle, string markerSubtitle);

		void ShowNoDataMessage(string text);

		/// <summary>
		/// coordinates here, in AppendPolyline and in ShowHeatMap is a flat double array, not an
		/// array of points.
		/// </summary>
		void ShowDirections(bool showRegion, double[] coordinates);

		void GrabTouch(Action<double,double> handler);

		/// <summary>
		/// Returns an object of the type RemovePolyline takes; polyline there defaults to null.
		/// </summary>
		object AppendPolyline(double[] coordinates, int color);

		void RemovePolyline(object polyline = null);

		bool IsListButtonVisible { get; set; }
		event EventHandler ListButtonClicked;

		GvmPoint SignificantDistance { get; }

		/// <summary>
		/// Returns an IDisposable, as ShowPleaseWait does on IForm.
		/// </summary>
		IDisposable ShowWait();
		void SelectPointOnMap(double latitude, double longitude, string message);
	}

	/// <summary>
	/// Adds ShowHeatMap; listing IView again changes nothing, since IMapView already extends it.
	/// </summary>
	public interface IMapView2 : IMapView, IView
	{
		void ShowHeatMap(double[] coordinates);
	}	

	/// <summary>
	/// Receives annotation changes: additions as a list, removals one at a time, and updates as an
	/// old and a new annotation.
	/// </summary>
	public interface IMapAnnotationDelegete
	{
		MapAnnotation SelectedAnnotation { get; }

		void OnAnnotationsAdded(IList<MapAnnotation> annotations);
		void OnAnnotationRemoved(MapAnnotation annotation);
		void UpdateAnnotation(MapAnnotation oldAnnotation, MapAnnotation annotation);
	}

	public interface IGridView : IView
	{
		int Columns { get; set; }
		int Rows { get; set; }

		/// <summary>
		/// Places a view at a column and row, spanning colSpan columns and rowSpan rows.
		/// </summary>
		void InsertView(int column, int row, int colSpan, int rowSpan, object view);

		event EventHandler<HeaderClickEventArgs> HeaderClick;

		void ShowHeader(IView view, bool show);
	}

	/// <summary>
	/// None is 0, Wired 1, Wifi 2 and Mobile 3; the aliases share these numbers, so
	/// NetworkType.Wlan == NetworkType.WiFi is true.
	/// </summary>
	public enum NetworkType
	{
		None,
		Wired,
		Wifi,
		Mobile,
		// Names the callers use for the same values.
		NoNetwork = None, Cable = Wired, Wlan = Wifi, WiFi = Wifi
	}

	public interface INetworkInfo
	{
		bool IsConnected { get; }

		/// <summary>
		/// The result arrives through callback as a NetworkType; the IDisposable returned is the
		/// caller's handle on the check.
		/// </summary>
		IDisposable CheckConnection(string url, Action<NetworkType> callback);
	}

	public interface INotificationCenter
	{
		event EventHandler<NotificationEventArgs> NotificationReceived;
		event EventHandler<NotificationEventArgs> NotificationClicked;
		event EventHandler<VoIPNotificationEventArgs> VoIPNotificationReceived;

		/// <summary>
		/// channel is a nullable Guid, so null is a value apart from every channel id.
		/// </summary>
		void RemoveChatNotifications(Guid? channel);

		/// <summary>
		/// onScheduled takes an Exception, so scheduling can report failure after the call returns.
		/// </summary>
		void ScheduleLocalNotification(string id, string title, string message, DateTime start, string context, Action<Exception> onScheduled);
		void RemoveLocalNotification(string id);
	}

	public interface IFormKeyEvents
	{
		event EventHandler<FormKeyEventArgs> FormKeyDown;
	}

	public interface IReminderService
	{
		void Add(string name, string context, string title, string message, DateTime start, DateTime end);
		void Remove(string name);
	}

	public interface IMapBoxOfflineService : IDisposable
	{
		/// <summary>
		/// Regions arrive as one XML string; progress gets a string array and an int and returns a
		/// bool to the download.
		/// </summary>
		string DownloadOfflineRegions(string xmlRegions, Func<string[], int, bool> progress);

		bool RemoveAll();

		Action<string> LogLine { get; set; }
	}

	public interface IPasswordService
	{
		/// <summary>
		/// The result reaches action as a string dictionary, not as a return value.
		/// </summary>
		void FindLoginForUrl(string title, string url, string forUsername, object forViewController, object sender, Action<Dictionary<string, string>> action);
	}

	public interface IPhoneService
	{
		/// <summary>
		/// An IEnumerator, not an IEnumerable, so it is read with MoveNext and Current rather than
		/// foreach.
		/// </summary>
		IEnumerator<CallLogEntry> CallLogEnumerator { get; }
		string IMSI { get; }
	}

	/// <summary>
	/// GetService returns object, so callers cast it to the service type they asked for; Execute
	/// takes a PlatformAction with a string-keyed dictionary of arguments.
	/// </summary>
	public interface IPlatform
	{
		string ApplicationState { get; }
		void Execute(PlatformAction action, Dictionary<string, string> arguments);

		object GetService(Type type, object param);

		[JsonProperty]
		DeviceCapability Capabilities { get; }

		[JsonProperty]
		string DeviceIdentifier { get; }

		[JsonProperty]
		int ScreenWidth { get; }

		[JsonProperty]
		int ScreenHeight { get; }

		[JsonProperty]
		int ScreenDensity { get; }

		[JsonProperty]
		bool IsMultiPanel { get; }

		[JsonProperty]
		string CustomImagePath { get; set; }

		[JsonProperty]
		string CustomFontPath { get; set; }

		IList<KeyValuePair<string, object>> InstalledPhoneApplications { get; }

		[JsonProperty]
		string PhoneApplication { get; set; }

		IList<KeyValuePair<string, object>> InstalledNavigationApplications { get; }

		[JsonProperty]
		string NavigateApplication { get; set; }

		IAppStyle AppStyle { get; set; }

		[JsonProperty]
		DocumentAction QueryDocumentActions { get; }

		[JsonProperty]
		bool UsesMetricSystem { get; }

		bool AccessibilityModeActive { get; }

		string AppIdentifier { get; }

		string DebugHtmlRoot { get; set; }

		float CalculateFontSize(float lineHeight);
	}

	/// <summary>
	/// Const strings, so their values are copied into each calling assembly when it is compiled;
	/// each value equals its name, e.g. Address is "Address".
	/// </summary>
	public static class PlatformArguments
	{
		public const string Address = "Address";
		public const string Body = "Body";
		public const string Subject = "Subject";
		public const string Scheme = "Scheme";
		public const string MimeType = "MimeType";
	}

	/// <summary>
	/// Call is 0, Email 1, Sms 2, OpenUrl 3, NavigateTo 4 and OpenDocument 5, the only action
	/// without an alias. Every other name is an alias, so Enum.Parse of "Tel" or "Dialer" gives
	/// Call (0) and of "ANDROID_SHELL" gives OpenUrl (3).
	/// </summary>
	public enum PlatformAction
	{
		Call,
		Email,
		Sms,
		OpenUrl,
		NavigateTo,
		OpenDocument,
		// Names the callers use.
		MakeCall = Call,
		Phone = Call,
		Tel = Call,
		SendEmail = Email,
		ComposeEmail = Email,
		SendSms = Sms,
		SendSMS = Sms,
		SMS = Sms,
		BrowseWeb = OpenUrl,
		Browse = OpenUrl,
		BrowseUrl = OpenUrl,
		LaunchWebBrowser = OpenUrl,
		Url = OpenUrl,
		ViewURL = OpenUrl,
		ViewUrl = OpenUrl,
		Web = OpenUrl,
		WebNavigate = OpenUrl,
		WebUrl = OpenUrl,
		ANDROID_SHELL = OpenUrl,
		OpenMap = NavigateTo,
		NavigateToAddress = NavigateTo,
		RequestGpsCoordinates = NavigateTo,
		Browser = OpenUrl,
		Dialer = Call,
		Navigation = NavigateTo,
	}

	public interface IPullToRefresh
	{
		string RefreshCaption { get; set; }

		event EventHandler PulledToRefresh;

		bool IsRefreshAnimating { get; set; }
	}

	/// <summary>
	/// Joins a MapView with an IFrameView of type IWebView2; JSBridgeInvoke(true) marks only the
	/// OverviewText setter and SetEditMode here.
	/// </summary>
	public interface IRoutePlanView : IView
	{
		IMapView MapView { get; }

		IWebView2 IFrameView { get; }

		string OverviewText { get; [JSBridgeInvoke(true)] set; }

		bool IsTabletMode { get; }

		bool EditMode { get; }

		bool IFrameCollapsed { get; set; }

		void Reset();

		[JSBridgeInvoke(true)]
		void SetEditMode(bool editMode, int editorHeight);

		event EventHandler TabletModeChanged;
	}

	public interface ISelectBTDeviceService : IDisposable
	{
		/// <summary>
		/// Answers through callback with a BTDevice.
		/// </summary>
		void SelectBTDevice(Action<BTDevice> callback);
	}

	public interface ISharedPreferencesService
	{
		void SetString(string key, string value);

		string GetString(string key);
	}

	public interface IHoustonCall
	{
		Guid Id { get; }
		bool IsOutgoing { get; }
		string ChannelId { get; }
		string CallerName { get; }
		HoustonError Error { get; }
		object Callee { get; }
		string ChatChannelId { get; set; }
		bool Unanswered { get; }

		event EventHandler CallAnswered;
		event EventHandler CallEnded;
	}

	/// <summary>
	/// Calls are found by Guid through GetCall or by channel through GetCallByChannelId. AnswerCall
	/// and RejectIncomingCall take the id as a string, while the other members take a Guid.
	/// </summary>
	public interface IHoustonCallManager
	{
		void ReportNewIncomingCall(Action<IHoustonCall> completion);

		IHoustonCall StartCall(string channelId, string calleeName, object callee, Action<HoustonError> completion);

		void UpdateCall(Guid callId, string channelId, string callerName);

		void ConnectingCall(Guid callId);

		void CallConnected(Guid callId);

		void EndCall(Guid callId);

		/// <summary>
		/// The second EndCall overload adds a HoustonCallEndedReason.
		/// </summary>
		void EndCall(Guid callId, HoustonCallEndedReason reason);

		IHoustonCall GetCall(Guid callId);

		IHoustonCall GetCallByChannelId(string channelId);

		void AnswerCall(string callId);

		void RejectIncomingCall(string callId);
	}

	public interface IHoustonCallView : IView
	{
		bool AutoConnect { get; set; }
			bool Setup(string providerKey, bool isHelper, string channelId);
		void SetRtmService(IAgoraRtmService rtmService);
			void Connect();

		void SetTorch(bool on);
		void Mute(bool mute);

		event EventHandler<TorchStateEventArgs> TorchAvailable;
		event EventHandler<TorchStateEventArgs> TorchStateChanged;
		event EventHandler CallEnded;
		event EventHandler<ErrorEventArgs> ErrorOccured;
		event EventHandler<ConnectionStateChangedEventArgs> ConnectionStateChanged;
		event EventHandler<DrawingEventArgs> DrawingOccured;
	}

	public interface ISpeechRecognizerService : IDisposable
	{
		/// <summary>
		/// Init answers through successCallback with a bool and a string. Keyword and free-text
		/// listening each have their own start, stop and event.
		/// </summary>
		void Init(string storageDirectory, Action<bool, string> successCallback);

		bool StartListeningKeyword(string keyword);
		void StopListeningKeyword();
		event EventHandler<string> KeywordRecognized;

		void StartListeningText();
		void StopListeningText();
		event EventHandler<IList<RecognizedResult>> TextRecognized;
	}

	public interface ISplitterView : IView
	{
		bool IsVertical { get; set; }
		bool IsFirstCollapsed { get; set; }
		bool IsSecondCollapsed { get; set; }
		/// <summary>
		/// RelativeSplitPosition is a double; InsertView picks a pane with the bool first, and the
		/// indexer reads panes by int.
		/// </summary>
		double RelativeSplitPosition { get; set; }
		SplitterViewMode Mode { get; set; }
		bool IsSeparatorVisible { get; set; }

		void InsertView(bool first, IView view);

		IView this[int index] { get; }
	}

	public interface IStatusBarMessageService : IDisposable
	{
		/// <summary>
		/// SetMessage takes no duration, while ShowMessage takes one as an int.
		/// </summary>
		void SetMessage(string message);
		void ShowMessage(string message, int duration);
		void HideMessage();
	}

	public interface ITextToSpeechService : IDisposable
	{
		void Init(Action<bool> successCallback);

		bool Speak(string text, bool immediately, Action<bool, object[]> finishCallback, params object[] @params);

		bool PlaySilence(long duration, bool immediately, Action<bool, object[]> finishCallback, params object[] @params);

		void Stop();

		void PlaySound(bool positive);
	}

	public interface IToastInfoService : IDisposable
	{
		/// <summary>
		/// Overloaded: one form takes a color as an int, the other a ToastPosition.
		/// </summary>
		void Show(string text, int duration, int color);
		void Show(string text, int duration, ToastPosition position);
	}

	public interface IWearOSService : IDisposable
	{
		bool IsConnected { get; }

		void SendData(string path, IDictionary<string, object> data);

		event EventHandler<WearDataReceivedEventArgs> DataReceived;
		event EventHandler<QuestionRequestedEventArgs> QuestionRequested;
	}

	/// <summary>
	/// Simple is 0 and each member counts up by one, ending with Choice at 7.
	/// </summary>
	public enum WearDetailItemType
	{
		Simple,
		Text,
		Numeric,
		ComboBox,
		CheckBox,
		DateTime,
		Buttons,
		Choice
	}

	public interface IVoiceControlContainer : IVoiceControlFocus
	{
		IVoiceControlItem VoiceFocusedItem { get; }
		bool MoveVoiceFocus(bool forward, bool restart);
		bool OpenVoiceFocusItem(IVoiceControlItem item);
		bool CloseCurrentVoiceForm();
		string[] CurrentVoiceFormCommands { get; }
		bool ExecuteVoiceFormCommand(string commandLabel);
		bool StartVoiceSearch(string searchText);
	}

	public interface IVoiceControlFocus
	{
		bool HasVoiceFocus { get; set; }
		bool IsVoiceFocusable { get; }
		event EventHandler VoiceFocusGainedExternally;
		VoiceControlRectangle GetVoiceFocusedRect();
	}

	public interface IVoiceControlFocusPropagation
	{
		void EnableVoiceFocusPropagation(bool enable);
	}

	public interface IVoiceControlItem
	{
		string TextToSpeak { get; }
		SetVoiceValueResult SetVoiceValue(string value);
	}

	/// <summary>
	/// Position is a settable float array, while the other members are read-only.
	/// </summary>
	public interface IHologram
	{
		string Name { get; }
		string Label { get; }
		string DisplayName { get; }
		object Image { get; }
		IReadOnlyList<IHologramCell> Items { get; }
		float[] Position { get; set; }
	}

	public interface IHologramCell
	{
		string Name { get; }
		string Label { get; }
		bool IsStatic { get; }
		string Value { get; set; }
		string[] AllowedValues { get; }
		HologramCellType CellType { get; }
	}

	public interface IHologramController
	{
		void CreateHologram(IHologram template, Action<IHologram, bool> onCreated);
		bool DeleteHologram(IHologram hologram);
		string GetVoiceCommandText(HoloSceneCommand command);
		/// <summary>
		/// Returns a bool with the anchor stream and holograms as out values; SaveScene takes the
		/// same two plus a scene image stream.
		/// </summary>
		bool LoadScene(out Stream spatialAnchorData, out IEnumerable<IHologram> holograms);
		void SaveScene(IEnumerable<IHologram> holograms, Stream sceneImageData, Stream spatialAnchorData);
		void Close3D();
	}

	public interface IHolographicScene : IDisposable
	{
		void Activate(IHologramController controller);
		void Deactivate();
	}

	/// <summary>
	/// None is 0, Fill 1, Contain 2 and Cover 3; UniformFill and UniformToFill are Cover and
	/// AdjustToBounds is Contain.
	/// </summary>
	public enum ImageFit
	{
		None,
		Fill,
		Contain,
		Cover,
		// Names the callers use for the same values.
		UniformFill = Cover, UniformToFill = Cover, AdjustToBounds = Contain
	}

	/// <summary>
	/// ShowNotEmpty is 0, ShowAlways 1 and ShowEmpty 2; Autoamtic and Auto are both 0.
	/// </summary>
	public enum ItemButtonMode
	{
		ShowNotEmpty,
		ShowAlways,
		ShowEmpty,
		// Names the callers use for the same values.
		Always = ShowAlways, WhenEmpty = ShowEmpty,
		// Names the callers use.
		Autoamtic = ShowNotEmpty,
		/// <summary>
		/// Needs its explicit 3: it follows Autoamtic = ShowNotEmpty (0), so unnumbered it would
		/// take 1 and equal ShowAlways.
		/// </summary>
		Mouse = 3,
		Auto = ShowNotEmpty,
	}

	/// <summary>
	/// DateTime is 0, Date 1 and Time 2, and each alias maps onto one of them.
	/// </summary>
	public enum ItemDateTimeParts
	{
		DateTime,
		Date,
		Time,
		// Names the callers use for the same values.
		DateAndTime = DateTime, DateOnly = Date, DatePart = Date, TimeOnly = Time,
		Both = DateTime,
	}

	/// <summary>
	/// Text is 0 through Barcode at 4; after the aliases, Number is set to 5, so Contact is 6,
	/// Picker 7 and PostCode 8.
	/// </summary>
	public enum ItemTextBoxKind
	{
		Text,
		Email,
		Url,
		Phone,
		Barcode,
		// Names the callers use for the same values.
		None = Text, Plain = Text, Normal = Text, Any = Text, Keyboard = Text, ScanBarcode = Barcode, ScanCode = Barcode, Web = Url,
		// Names the callers use.
		Number = 5,
		Contact,
		Picker,
		PostCode,
		Default = Text,
		/// <summary>
		/// Needs its explicit 9: it follows Default = Text (0), so unnumbered it would be 1, the
		/// same as Email.
		/// </summary>
		Map = 9,
	}

	/// <summary>
	/// Left 0, Top 1, Right 2, Hidden 3; Center is 4 and Column, AlignedWithText, BelowTextBox and
	/// Placeholder follow as 5 to 8.
	/// </summary>
	public enum LabelPosition
	{
		Left,
		Top,
		Right,
		Hidden,
		// Names the callers use for the same values.
		Above = Top, AboveText = Top, AboveValue = Top, Beside = Left, None = Hidden,
		// Names the callers use.
		Center = 4,
		Column,
		AlignedWithText,
		BelowTextBox,
		Placeholder,
	}

	/// <summary>
	/// Sides are single bits and combine, so All is 15, LeftTopBottom 7, RightBottom 10 and
	/// RightTop 9; Center (16) and VerticalCenter (32) lie outside All.
	/// </summary>
	[Flags]
	public enum ListCellAnchor
	{
		None = 0,
		Top = 1,
		Bottom = 2,
		Left = 4,
		Right = 8,
		// Names the callers use.
		Center = 16,
		VerticalCenter = 32,
		All = Top | Bottom | Left | Right,
		LeftTopBottom = Left | Top | Bottom,
		RightBottom = Right | Bottom,
		RightTop = Right | Top,
	}

	/// <summary>
	/// Three groups: shape in the low bits, Always or ContentOnly (0x10), Fixed or FitToContent
	/// (0x100), so RoundRect | ContentOnly | FitToContent is 0x111. Normal, Always and Fixed are
	/// all 0, so HasFlag on them is true for any value; test for them by the other bit being clear.
	/// </summary>
	[Flags]
	public enum ListCellBackgroundStyle
	{
		Normal = 0,
		RoundRect = 1,
		Always = 0,
		ContentOnly = 0x10,
		Fixed = 0,
		FitToContent = 0x100,
		/// <summary>
		/// A shape of bits 0-3 besides RoundRect.
		/// </summary>
		Circle = 2,
	}

	/// <summary>
	/// One bit per side, so Top | Left is 5.
	/// </summary>
	[Flags]
	public enum ListCellBorder
	{
		None = 0,
		Top = 1,
		Bottom = 2,
		Left = 4,
		Right = 8,
	}

	/// <summary>
	/// Not marked Flags, yet values combine: base kinds sit within 0 to 9, action bits under
	/// ActionMask 0xF000, and NoSave, LookupButton, PostAction and SaveAction above it. DirectEdit
	/// (0x5000) includes Editable's 0x1000, so for Image | DirectEdit (0x5001), &amp; ActionMask
	/// gives 0x5000 and &amp; Editable is nonzero; ToString prints such a combination as the number
	/// 20481.
	/// </summary>
	public enum ListCellKind
	{
		Text = 0,
		Image = 1,
		Button = 2,
		InlineButton = 3,
		Editable = 0x1000,
		Clickable = 0x2000,
		DirectEdit = 0x5000,
		ActionMask = 0xF000,
		NoSave = 0x10000,
		// Names the callers use.
		Label = Text,
		TextValue = Text,
		String = Text,
		Property = Text,
		ThemeImage = Image,
		ImageFunc = Image,
		EditBox = Editable,
		EditText = Editable,
		IsEditable = Editable,
		NoSaveAction = NoSave,
		ButtonPanel = Button,
		Panel = InlineButton,
		Emboss = 6,
		Lowered = 7,
		Outline = 8,
		HeaderLabel = 9,
		LookupButton = 0x20000,
		PostAction = 0x40000,
		SaveAction = 0x80000,
	}

	public enum MapProvider
	{
		Default,
		// Names the callers use.
		Google = 1,
		AzureMaps = 2,
	}

	/// <summary>
	/// Default is 0 and Max_640x480 through Max_2592x1936 are 1 to 5; None is the same as Default.
	/// </summary>
	public enum MaximumImageSize
	{
		Default,
		Max_640x480,
		Max_1024x768,
		Max_1600x1200,
		Max_2048x1536,
		Max_2592x1936,
		// Names the callers use.
		None = Default,
		VGA = Max_640x480,
		SmallSize = Max_640x480,
		SVGA = Max_1024x768,
		UXGA = Max_1600x1200,
		QXGA = Max_2048x1536,
		X1080P_HD = Max_2592x1936,
	}

	/// <summary>
	/// Low 0, Medium 1, High 2, Audio_SR_1000 3; Highest equals High (2), so a comparison by value
	/// puts Audio_SR_1000 above Highest.
	/// </summary>
	public enum Quality
	{
		Low,
		Medium,
		High,
		Audio_SR_1000,
		Lowest = Low,
		Highest = High,
	}

	public enum RequestedQuestionType
	{
		Previous,
		Current,
		Next
	}

	public enum RtmCallEventType
	{
		Accepted,
		Cancelled,
		Failure,
		Received,
		Refused
	}

	/// <summary>
	/// The numbers are explicit and jump from 8 to 30, 50, 101, 102 and 600, so an int code cast to
	/// this enum maps by value, and an unlisted code stays a bare number.
	/// </summary>
	public enum RtmChannelErrorCode
	{
		Ok = 0,
		Failure = 1,
		Rejected = 2,
		JoinInvalidArgument = 3,
		JoinTimeout = 4,
		JoinExceedLimit = 5,
		JoinAlreadyJoined = 6,
		JoinChannelErrorTooOften = 7,
		JoinSameChannelErrorTooOften = 8,
		LeaveNotInChannel = 30,
		InvalidChannelId = 50,
		NotInitialized = 101,
		NotLoggedIn = 102,
		GetChannelMembersFailed = 600,
	}

	public enum RtmChannelEventType
	{
		MemberJoined,
		MemberLeft
	}

	public enum RtmInvitationCallbackErrorCode
	{
		Ok,
		Offline,
		RemoteNoResponse,
		Expire,
		LocalNotLoggedIn,
		RemoteAcceptFailure
	}

	public enum RtmInvitationErrorCode
	{
		Ok,
		InvalidAugment,
		NotStarted,
		AlreadyEnd,
		AlreadyAccept,
		AlreadySent
	}

	/// <summary>
	/// Idle is 0 and the states count up to RemoteAccepted at 10 in the written order, so inserting
	/// a member shifts every later value.
	/// </summary>
	public enum RtmInvitationState
	{
		Idle,
		LocalSentToRemote,
		LocalReceivedByRemote,
		LocalAcceptedByRemote,
		LocalRefusedByRemote,
		Canceled,
		Failure,
		RemoteInvitationReceived,
		RemoteAcceptSentToLocal,
		RemoteRefused,
		RemoteAccepted
	}

	/// <summary>
	/// Codes run 0 to 10 and then jump to 101 and 102; casts from int codes rely on these explicit
	/// numbers.
	/// </summary>
	public enum RtmLogInOutErrorCode
	{
		Ok = 0,
		LoginUnknown = 1,
		Rejected = 2,
		LoginInvalidArgument = 3,
		LoginInvalidAppId = 4,
		LoginInvalidToken = 5,
		LoginTokenExpired = 6,
		LoginNotAuthorized = 7,
		LoginAlreadyLogin = 8,
		LoginTimeout = 9,
		LoginTooOften = 10,
		NotInitialized = 101,
		LogoutNotLoggedIn = 102,
	}

	/// <summary>
	/// Same layout as the other Rtm codes: 0 to 8, then 101 and 102.
	/// </summary>
	public enum RtmMessageErrorCode
	{
		Ok = 0,
		Failure = 1,
		Timeout = 2,
		PeerUnreachable = 3,
		CachedByServer = 4,
		TooOften = 5,
		InvalidUserId = 6,
		InvalidMessage = 7,
		ImcompatibleMessage = 8,
		NotInitialized = 101,
		NotLoggedIn = 102,
	}

	public enum SetVoiceValueResult
	{
		Ok,
		Failed,
		NotAvailable
	}

	/// <summary>
	/// Receives an envelope's local id, server id and an error message as three strings.
	/// </summary>
	public delegate void SyncAllEnvelopesCallback(string localId, string serverId, string errorMessage);

	/// <summary>
	/// One bit per setting from 1 to 128, so ClearHistory | NoJavascriptBridge is 130;
	/// UseEdgeWebView is the same bit as ForceChromiumEdge.
	/// </summary>
	[Flags]
	public enum WebDocumentLoadSettings
	{
		None = 0,
		ForceChromiumEdge = 1,
		// Names the callers use.
		ClearHistory = 2,
		ExecuteScript = 4,
		FillHorizontal = 8,
		JavascriptErrorEvent = 16,
		KeepOnError = 32,
		NoContentUrlCheck = 64,
		NoJavascriptBridge = 128,
		UseEdgeWebView = ForceChromiumEdge,
	}
}
