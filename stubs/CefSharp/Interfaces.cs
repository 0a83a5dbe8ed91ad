// Stand-in for CefSharp (embedded Chromium, a renderer not served here): browser, frame, request and
// handler interfaces, with only the members the callers use.
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Threading.Tasks;
using CefSharp.Enums;

namespace CefSharp
{
	public interface IWebBrowser
	{
		string Address { get; }
	}

	public interface IBrowser
	{
		bool IsValid { get; }
		IFrame MainFrame { get; }
		void Reload(bool ignoreCache);
		void ShowDevTools();
	}

	public interface IFrame
	{
		string Identifier { get; }
		Task<JavascriptResponse> EvaluateScriptAsync(string script, string scriptUrl, int startLine);
	}

	public class JavascriptResponse
	{
		public bool Success { get; set; }
		public string Message { get; set; }
		public object Result { get; set; }
	}

	public enum KeyType { RawKeyDown, KeyDown, KeyUp, Char }

	[System.Flags]
	public enum CefEventFlags { None = 0, ShiftDown = 2, ControlDown = 4, AltDown = 8 }

	public interface IKeyboardHandler
	{
		bool OnPreKeyEvent(IWebBrowser chromiumWebBrowser, IBrowser browser, KeyType type, int windowsKeyCode, int nativeKeyCode, CefEventFlags modifiers, bool isSystemKey, ref bool isKeyboardShortcut);
		bool OnKeyEvent(IWebBrowser chromiumWebBrowser, IBrowser browser, KeyType type, int windowsKeyCode, int nativeKeyCode, CefEventFlags modifiers, bool isSystemKey);
	}

	public enum CefJsDialogType { Alert, Confirm, Prompt }

	public interface IJsDialogCallback
	{
		void Continue(bool success, string userInput = null);
	}

	public interface IJsDialogHandler
	{
		bool OnJSDialog(IWebBrowser chromiumWebBrowser, IBrowser browser, string originUrl, CefJsDialogType dialogType, string messageText, string defaultPromptText, IJsDialogCallback callback, ref bool suppressMessage);
		bool OnBeforeUnloadDialog(IWebBrowser chromiumWebBrowser, IBrowser browser, string messageText, bool isReload, IJsDialogCallback callback);
		void OnResetDialogState(IWebBrowser chromiumWebBrowser, IBrowser browser);
		void OnDialogClosed(IWebBrowser chromiumWebBrowser, IBrowser browser);
	}

	public interface IDragData { }

	public class DraggableRegion { }

	public interface IDragHandler
	{
		bool OnDragEnter(IWebBrowser chromiumWebBrowser, IBrowser browser, IDragData dragData, DragOperationsMask mask);
		void OnDraggableRegionsChanged(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IList<DraggableRegion> regions);
	}

	public interface IFocusHandler
	{
		void OnGotFocus(IWebBrowser chromiumWebBrowser, IBrowser browser);
	}

	public enum TransitionType { LinkClicked = 0, Explicit = 1 }

	public interface IRequest
	{
		string Url { get; }
		NameValueCollection Headers { get; set; }
		TransitionType TransitionType { get; }
	}

	public interface IRequestCallback
	{
		void Continue(bool allow);
	}

	public interface IAuthCallback
	{
		void Continue(string username, string password);
	}

	public interface ISslInfo { }

	public enum CefReturnValue { Cancel = 0, Continue = 1, ContinueAsync = 2 }

	public enum CefErrorCode { None = 0 }

	/// <summary>
	/// CefSharp's enum has a SingletonTab member that is missing here, so NewForegroundTab through
	/// NewWindow are each one lower than there. Compare by name, not by number.
	/// </summary>
	public enum WindowOpenDisposition { Unknown = 0, CurrentTab, NewForegroundTab, NewBackgroundTab, NewPopup, NewWindow }

	public interface IResourceRequestHandler { }

	public interface IRequestHandler { }

	public class FrameLoadEndEventArgs : System.EventArgs
	{
		public FrameLoadEndEventArgs(IBrowser browser, IFrame frame, int httpStatusCode)
		{
			Browser = browser;
			Frame = frame;
			HttpStatusCode = httpStatusCode;
		}
		public IBrowser Browser { get; }
		public IFrame Frame { get; }
		public int HttpStatusCode { get; }
		/// <summary>
		/// No constructor here sets Url, so it stays null unless a caller assigns it. CefSharp's
		/// event args take it from the frame.
		/// </summary>
		public string Url { get; set; }
	}

	public class BindingOptions
	{
		public static BindingOptions DefaultBinder { get; } = new BindingOptions();
	}

	public class JavascriptBindingSettings
	{
		public bool LegacyBindingEnabled { get; set; }
	}

	public interface IJavascriptObjectRepository
	{
		JavascriptBindingSettings Settings { get; }
		void Register(string name, object objectToBind, bool isAsync, BindingOptions options);
		void UnRegisterAll();
	}
}

namespace CefSharp.Enums
{
	[System.Flags]
	public enum DragOperationsMask : uint { None = 0, Copy = 1, Link = 2, Generic = 4, Private = 8, Move = 16, Delete = 32, Every = uint.MaxValue }
}
