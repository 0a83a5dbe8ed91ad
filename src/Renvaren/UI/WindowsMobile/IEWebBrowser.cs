/*
 * Hosts the Internet Explorer based WinForms WebBrowser behind IWebBrowser. It loads documents by
 * URI or stream, passes later link navigations to the platform once a document has loaded, keeps a
 * header control over the top of the page, and answers HTTP authentication prompts. Load and Clear
 * reset the loaded flag and OnDocumentCompleted sets it; OnNavigating then opens non-javascript
 * URLs externally when OpenExternalURLs is on. UpdateHeaderPadding pads the page body by the
 * header height times the page's DPI ratio, and hooks window scrolling so that webViewOnScrolled
 * moves the header with the page. The custom site supplies the SetCredentials values when the
 * navigating URL falls under the stored domain.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.IO;
using System.Reflection;
using Renvaren.UI.WindowsMobile;
using Renvaren.UIElements;

namespace Renvaren.UI.WindowsMobile
{
	public class IEWebBrowser : WebBrowser, IWebBrowser
	{
		/// <summary>
		/// Created lazily by the JSBridge getter; Clear detaches it from scripting but keeps it,
		/// and Load attaches it again.
		/// </summary>
		private IEJSBridge _jsBridge;
		/// <summary>
		/// URL prefix from SetCredentials; while it is null or empty, Authenticate falls back to
		/// the default action.
		/// </summary>
		private string SecureDomain = null;

		/// <summary>
		/// Last URL seen by OnNavigating, which Authenticate checks against SecureDomain.
		/// </summary>
		private string m_navigatingUrl;

		public string Address
		{
			get
			{
				Uri url = this.Url;
				return (url != null) ? url.ToString() : null;
			}
		}

		/// <summary>
		/// True only between a DocumentCompleted and the next Load or Clear; it keeps the
		/// navigation started by Load itself from being sent outside.
		/// </summary>
		private bool m_documentLoaded;

		private Control m_header;
		/// <summary>
		/// Ratio of logical to physical DPI read from the page; header height is multiplied by it
		/// to get padding, and scroll offsets are divided by it.
		/// </summary>
		private double m_zoomFactor;

		public IJavascriptBridge JSBridge
		{
			get
			{
				if (_jsBridge == null)
				{
					_jsBridge = new IEJSBridge(this);
					base.ObjectForScripting = _jsBridge;
				}
				return _jsBridge;
			}
		}

		public bool OpenExternalURLs { get; set; }

		bool IWebBrowser.OpenLinksInBrowser
		{
			get;
			set;
		}

		public string UserAgent
		{
			get;
			set;
		}

		public IEWebBrowser()
		{
			//------------------------------------------
			//   IE functionality
			//------------------------------------------
			this.IsWebBrowserContextMenuEnabled = false;
			this.AllowWebBrowserDrop = false;
			this.ScrollBarsEnabled = true;
			// Script errors on the loaded page do not raise dialogs.
			this.ScriptErrorsSuppressed = true;
		}

		/// <summary>
		/// If the browser reports document text, a busy browser is stopped, or with force the text
		/// is emptied. Otherwise, with force, any URL other than about:blank is replaced by
		/// navigating to about:blank. Exceptions are swallowed.
		/// </summary>
		public void Clear(bool force)
		{
			ObjectForScripting = null;
			if (_jsBridge != null)
				_jsBridge.IsDocumentLoaded = false;
			m_documentLoaded = false;
			try
			{
				if (!string.IsNullOrEmpty(this.DocumentText))
				{
					if (this.IsBusy)
						this.Stop();
					else if (force)
						this.DocumentText = string.Empty;
				}
				else if ((this.Url != null && this.Url.AbsoluteUri != "about:blank") & force)
					this.Navigate("about:blank");
			}
			catch { }
		}

		public void Load(string fileName, string mimeType, Stream input)
		{
			if (_jsBridge != null)
			{
				ObjectForScripting = _jsBridge;
				_jsBridge.IsDocumentLoaded = false;
			}
			m_documentLoaded = false;
			// With no stream, fileName is taken as a URI and assigned to Url. With a stream, its
			// whole text is read and set as DocumentText.
			if (input == null)
			{
				fileName = fileName.Replace("%20", " ");
				Uri uri = new Uri(fileName);
				// For a file URI whose text contains '?' but whose parsed Query is empty, a bit is
				// set via reflection in the private flags of the framework's static file-URI
				// parser and the text is parsed again. Because the parser is shared, the change
				// stays for the rest of the process.
				if (uri.Scheme == "file" && fileName.Contains('?') && string.IsNullOrEmpty(uri.Query))
				{
					Type t = typeof(UriParser);
					UriParser fileUriParser = (UriParser)t.GetField("FileUri", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
					FieldInfo fiFlags = t.GetField("m_Flags", BindingFlags.NonPublic | BindingFlags.Instance);
					int iFlags = (int)fiFlags.GetValue(fileUriParser);
					iFlags |= (int)0x20;
					fiFlags.SetValue(fileUriParser, iFlags);
					uri = new Uri(fileName);
				}
				this.Url = uri;
				return;
			}
			using (StreamReader sr = new StreamReader(input))
			{
				string result = sr.ReadToEnd();
				// A .txt name or a text/plain MIME type turns plain text into escaped HTML with
				// clickable URLs before display.
				if (!string.IsNullOrEmpty(fileName) && fileName.EndsWith(".txt", StringComparison.OrdinalIgnoreCase) ||
					string.Compare(mimeType, "text/plain", StringComparison.OrdinalIgnoreCase) == 0)
				{
					result = WebView.ConvertTextToHtml(result, null);
				}

				this.DocumentText = result;
			}
		}

		public void SetCredentials(string url, string userName, string password)
		{
			SecureDomain = url;
			UserName = userName;
			Password = password;
		}

		string UserName { get; set; }
		string Password { get; set; }

		protected override void OnNavigating(WebBrowserNavigatingEventArgs e)
		{
			// Only links followed after a document has loaded are handed to the platform;
			// javascript: URLs still run in the page, and cancelling keeps the current page in
			// place.
			if (m_documentLoaded && OpenExternalURLs && e.Url.Scheme != "javascript")
			{
				Platform.OpenDocument(e.Url.ToString(), null);
				e.Cancel = true;
				return;
			}

			// Recorded before the base call so that an authentication prompt for this navigation
			// can match it.
			m_navigatingUrl = e.Url.ToString();
			base.OnNavigating(e);
		}

		protected override void OnDocumentCompleted(WebBrowserDocumentCompletedEventArgs e)
		{
			m_documentLoaded = true;
			base.OnDocumentCompleted(e);

			// Each completed document gets the handler on its root element, and it is re-raised as
			// this control's DragOver with null arguments.
			if (Document != null && Document.Body != null)
				Document.Body.Parent.DragOver += new HtmlElementEventHandler(OnDragOver);
		}

		public event EventHandler DragOver;

		private void OnDragOver(object sender, HtmlElementEventArgs args)
		{
			EventHandler pendingDragHandler = this.DragOver;
			if (pendingDragHandler != null)
				pendingDragHandler(this, null);
		}

		#region mobile scrolling
		/// <summary>
		/// With a null header, the padding goes to 0 and the stored header is dropped. Otherwise,
		/// the header is 20 px narrower when the page scrolls vertically, and the padding is the
		/// ceiling of its height times the DPI ratio. Example: a 60 px header at ratio 1.25 gives
		/// 75 px.
		/// </summary>
		public void UpdateHeaderPadding(Control header)
		{
			HtmlDocument htmlDocument = this.Document;
			if (htmlDocument != null)
			{
				int topPadding = 0;
				if (header != null)
				{
					if (m_header == null)
						htmlDocument.Window.AttachEventHandler("onscroll", new EventHandler(this.webViewOnScrolled));
					var jsBridge = this.JSBridge;//needed only for windows mobile where js is injected after the document loads
					string LogicalPerPhysicalDPI = "(screen.logicalXDPI / screen.deviceXDPI)";
					object jsResult = htmlDocument.InvokeScript("eval", new object[] { LogicalPerPhysicalDPI });
					m_zoomFactor = Convert.ToDouble(jsResult);
					object scrollHeight = 0;
					if (htmlDocument.Body != null)
						scrollHeight = htmlDocument.InvokeScript("eval", new object[] { "(document.documentElement.scrollHeight - document.documentElement.clientHeight)" });
					if (Convert.ToDouble(scrollHeight) > 0.0)
						header.Width = Width - 20;
					else
						header.Width = Width;
					System.Diagnostics.Trace.WriteLine("Scroll:" + (scrollHeight != null ? scrollHeight.ToString() : null));
					topPadding = (int)Math.Ceiling((header.Height * m_zoomFactor));
				}
				m_header = header;
				this.SetBodyPadding(topPadding);
			}
		}

		/// <summary>
		/// Removes the first "padding" declaration up to its ';' and appends a new top padding.
		/// Example: "color:red;padding:10px;margin:0" becomes "color:red;margin:0;padding:75px 0px
		/// 0px 0px;". When padding is the last declaration, nothing after it is kept.
		/// </summary>
		private void SetBodyPadding(int topPadding)
		{
			HtmlElement body = this.GetElementByTagName("BODY");
			if (body != null)
			{
				string bodyStyle = body.Style;
				if (!string.IsNullOrEmpty(bodyStyle))
				{
					int paddingStartIndex = bodyStyle.IndexOf("padding", StringComparison.Ordinal);
					if (paddingStartIndex >= 0)
					{
						string updatedStyle = bodyStyle.Substring(0, paddingStartIndex);
						int paddingEndIndex = bodyStyle.IndexOf(';', paddingStartIndex);
						if (paddingEndIndex > 0 && paddingEndIndex < bodyStyle.Length - 1)
							updatedStyle += bodyStyle.Substring(paddingEndIndex + 1);

						bodyStyle = updatedStyle;
					}
				}
				if (!string.IsNullOrEmpty(bodyStyle) && bodyStyle.LastOrDefault() != ';')
					bodyStyle += ";";
				bodyStyle += ("padding:" + topPadding.ToString() + "px 0px 0px 0px;");
				body.Style = bodyStyle;
			}
		}

		private HtmlElement GetElementByTagName(string tagName)
		{
			HtmlDocument htmlDocument = this.Document;
			if (htmlDocument != null)
			{
				HtmlElementCollection elements = htmlDocument.GetElementsByTagName(tagName);
				if (elements != null && elements.Count > 0)
				{
					HtmlElement htmlElement = elements[0];
					if (htmlElement != null)
						return htmlElement;
				}
			}
			return null;
		}

		/// <summary>
		/// Keeps the header pinned to the page: it moves up by the scroll offset divided by the DPI
		/// ratio. Example: scrollTop 150 at ratio 1.25 gives Top -120.
		/// </summary>
		private void webViewOnScrolled(object sender, EventArgs e)
		{
			if (m_header != null)
			{
				this.UpdateHeaderPadding(m_header);//needed since equality scroll and window dimsnsion is used in lenovo to determine if scrollbar is needed
				HtmlElement htmlElement = this.GetElementByTagName("HTML");
				if (htmlElement != null)
					m_header.Top = -(int)Math.Ceiling((htmlElement.ScrollTop / m_zoomFactor));
			}
		}
		#endregion

		#region Auth
		/// <summary>
		/// Replaces the default site so the browser queries this one for IAuthenticate.
		/// </summary>
		protected override WebBrowserSiteBase CreateWebBrowserSiteBase()
		{
			return new WebBrowserSiteWithAuthentication(this);
		}

		protected class WebBrowserSiteWithAuthentication : WebBrowserSite, IServiceProvider, IAuthenticate
		{
			private IEWebBrowser m_browser;
			/// <summary>
			/// Returned to let the browser carry on with its own handling.
			/// </summary>
			private const int INET_E_DEFAULT_ACTION = unchecked((int)0x800c0011);
			private const int S_OK = 0x00000000;
			private static Guid IID_IAuthenticate = new Guid("79eac9d0-baf9-11ce-8c82-00aa004ba90b");

			public WebBrowserSiteWithAuthentication(IEWebBrowser b)
				: base(b)
			{
				m_browser = b;
			}

			/// <summary>
			/// Offers this site as IAuthenticate only when both credentials are non-empty and both
			/// GUIDs ask for IAuthenticate; otherwise it returns a null pointer and the default
			/// action.
			/// </summary>
			public int QueryService(ref Guid guidService, ref Guid riid, out IntPtr ppvObject)
			{
				if (!string.IsNullOrEmpty(UserName) && !string.IsNullOrEmpty(Password) && guidService.CompareTo(IID_IAuthenticate) == 0 && riid.CompareTo(IID_IAuthenticate) == 0)
				{
					ppvObject = System.Runtime.InteropServices.Marshal.GetComInterfaceForObject(this, typeof(IAuthenticate));
					return S_OK;
				}

				ppvObject = new IntPtr();
				return INET_E_DEFAULT_ACTION;
			}

			public int Authenticate(ref IntPtr phwnd, ref IntPtr pszUsername, ref IntPtr pszPassword)
			{
				if (!string.IsNullOrEmpty(m_browser.m_navigatingUrl) && !string.IsNullOrEmpty(m_browser.SecureDomain) && MatchesSecureDomain(m_browser.m_navigatingUrl, m_browser.SecureDomain))
				{
					// Strings are allocated in COM task memory, and ownership passes to the caller
					// through the out pointers.
					IntPtr user = System.Runtime.InteropServices.Marshal.StringToCoTaskMemAuto(UserName);
					IntPtr pass = System.Runtime.InteropServices.Marshal.StringToCoTaskMemAuto(Password);

					pszUsername = user;
					pszPassword = pass;
				
					return S_OK;
				}
				return INET_E_DEFAULT_ACTION;
			}
			
			/// <summary>
			/// Case-insensitive prefix match on a boundary. With domain D ending in a host name,
			/// "D", "D/page" and "D:8080" match but "Dx/page" does not. A domain ending in '/'
			/// matches any URL that starts with it.
			/// </summary>
			private static bool MatchesSecureDomain(string url, string domain)
			{
				if (!url.StartsWith(domain, StringComparison.OrdinalIgnoreCase))
					return false;
				if (url.Length == domain.Length || domain[domain.Length - 1] == '/')
					return true;
				return "/:?#".IndexOf(url[domain.Length]) >= 0;
			}

			string UserName { get {return m_browser.UserName;}}
			string Password { get { return m_browser.Password; } }
		}

		[ComVisible(false), ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("79EAC9D0-BAF9-11CE-8C82-00AA004BA90B")]
		public interface IAuthenticate
		{
			[return: MarshalAs(UnmanagedType.I4)]
			[PreserveSig()]
			int Authenticate(ref IntPtr phwnd, ref IntPtr pszUsername, ref IntPtr pszPassword);
		}

		[ComVisible(false), ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("6d5140c1-7436-11ce-8034-00aa006009fa")]
		public interface IServiceProvider
		{
			[return: MarshalAs(UnmanagedType.I4)]
			[PreserveSig()]
			int QueryService(ref Guid guidService, ref Guid riid, out IntPtr ppvObject);
		}
		#endregion

		#region IWebBrowser Members

		/// <summary>
		/// Forwards to the base WebBrowser DocumentCompleted event.
		/// </summary>
		event WebBrowserDocumentCompletedEventHandler IWebBrowser.DocumentCompleted
		{
			add { this.DocumentCompleted += value; }
			remove { this.DocumentCompleted -= value; }
		}

		#endregion
	}

	
}
