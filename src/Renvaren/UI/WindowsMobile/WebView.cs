/*
 * A panel combining a browser control, an optional header view laid over the top of the page, a
 * bottom toolbar, and an optional drag-and-drop panel. The browser is Chromium when the platform
 * prefers it, or when it is forced and installed; otherwise it is IEWebBrowser. Load re-subscribes
 * DocumentCompleted, whose handler turns on external URL opening and re-pads the page for the
 * header; Clear undoes both and blanks the browser. Size changes of a DetailViewEx header flow
 * through dv_DocumentSizeChanged into the header height and page padding.
 */
using System;
using System.Text;
using System.IO;
using System.Windows.Forms;
using Renvaren.UI;
using System.Text.RegularExpressions;
using System.Drawing;
using Renvaren.UI.WindowsMobile;
using Renvaren.UIElements;

namespace Renvaren.UI.WindowsMobile
{
	public class WebView : Panel, IWebView2, IWebView, IWebDocumentView, IView, IDropTargetView
	{
		internal const string BlankPage = "about:blank";

		CustomToolbarControl m_toolbar;
		/// <summary>
		/// Either browser is reached only through IWebBrowser.
		/// </summary>
		IWebBrowser webPresenter;

		public WebDocumentLoadSettings LoadSettings { get; set; }

		public WebView(bool forceChromium)
		{
			Control webBrowserControl;
			if (Platform.ChromiumWebBrowser || (forceChromium && Platform.ChromiumInstalled))
			{
				webBrowserControl = ChromiumFactory.CreateWebView();
			}
			else
				webBrowserControl = new IEWebBrowser();

			webPresenter = (IWebBrowser)webBrowserControl;
			webBrowserControl.Dock = DockStyle.Fill;
			this.Controls.Add(webBrowserControl);
			m_toolbar = new CustomToolbarControl();
			m_toolbar.GetForeColor = (s) => { return (Color)Platform.AppStyle.TabSelForeground; };
			m_toolbar.Dock = DockStyle.Bottom;
			m_toolbar.Height = 64;
			m_toolbar.SelectionChanged += Toolbar_SelectionChanged;
			// Hidden until AddToolbarItem adds the first item.
			m_toolbar.Visible = false;
			m_toolbar.BackColor = (Color)Platform.AppStyle.TabBackground;
			this.Controls.Add(m_toolbar);
		}

		public event EventHandler<WebViewToolbarClickEventArgs> ToolbarClicked;

		void Toolbar_SelectionChanged(object sender, EventArgs e)
		{
			int index = m_toolbar.SelectedIndex;
			// The selection is reset to -1 after reporting, so the same item can be picked again;
			// a change event caused by that reset is ignored by this check.
			if (index >= 0)
			{
				if (this.ToolbarClicked != null)
					this.ToolbarClicked(this, new WebViewToolbarClickEventArgs { Index = index });
				m_toolbar.SelectedIndex = -1;
			}
		}

		/// <summary>
		/// Appends at the end and returns the position that ShowToolbarItem and ToolbarClicked's
		/// Index use.
		/// </summary>
		public int AddToolbarItem(string name, string label)
		{
			int index = m_toolbar.Items.Count;
			m_toolbar.InsertItem(index, ViewExtensions.MakeImagePath("Tabs", name), label, false);
			m_toolbar.Visible = true;
			m_toolbar.SelectedIndex = -1;
			return index;
		}

		public void ShowToolbarItem(int index, bool visible)
		{
			m_toolbar.Items[index].IsVisible = visible;
			// The toolbar stays shown only while at least one item is visible.
			m_toolbar.Visible = System.Linq.Enumerable.Any(m_toolbar.Items, (c) => c.IsVisible);
		}

		public void ClearToolbarItems()
		{
			// Visibility is left as it is, so an emptied toolbar may stay shown.
			m_toolbar.Items.Clear();
		}

		public IJavascriptBridge CreateJavascriptBridge()
		{
			return webPresenter.JSBridge;
		}

		private Control m_header;

		public IView HeaderView
		{
			get
			{
				return (IView)m_header;
			}
			set
			{
				// The old header is unsubscribed and removed first, so switching headers leaves no
				// stale size handler.
				if (m_header != null)
				{
					RegisterResize(false);
					this.Controls.Remove(m_header);
					m_header = null;
				}

				m_header = (Control)value;

				if (m_header != null)
				{
					RegisterResize(true);
					// Sets height and page padding before the header is placed and added; the
					// width set below then overrides the one chosen there.
					dv_DocumentSizeChanged(m_header, EventArgs.Empty);
					m_header.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
					m_header.Left = 0;
					m_header.Top = 0;
					m_header.Width = Width - 20; // margin for scrollbar
					this.Controls.Add(m_header);
					m_header.BringToFront();
				}
				else
					webPresenter.UpdateHeaderPadding(null);
			}
		}

		private void RegisterResize(bool register)
		{
			DetailViewEx dv = m_header as DetailViewEx;
			if (dv != null)
			{
				if (register)
					dv.DocumentSizeChanged += dv_DocumentSizeChanged;
				else
					dv.DocumentSizeChanged -= dv_DocumentSizeChanged;
			}
		}

		void dv_DocumentSizeChanged(object sender, EventArgs e)
		{
			if (m_header != null)
			{
				DetailViewEx dv = m_header as DetailViewEx;
				if (dv != null)
					m_header.Height = dv.DocumentSize + BaseForm.ScaleCoord((DetailViewEx.GroupPadding + Renvaren.Controls.DetailView.Item.ItemSpacing * 2));
				webPresenter.UpdateHeaderPadding(m_header);
			}
		}

		public void Load(string fileName, string mimeType, Stream input)
		{
			if (m_header != null)
				m_header.Top = 0;

			// Removing before adding leaves exactly one subscription, however many times Load
			// runs.
			webPresenter.DocumentCompleted -= webPresenter_DocumentCompleted;
			webPresenter.DocumentCompleted += webPresenter_DocumentCompleted;
			webPresenter.Load(fileName, mimeType, input);
		}

		void webPresenter_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
		{
			// External opening starts only after the loaded document is complete, so Load's own
			// navigation stays in the view.
			webPresenter.OpenExternalURLs = true;
			webPresenter.UpdateHeaderPadding(m_header);
		}

		public void Clear() /*implements IView.Clear*/
		{
			webPresenter.DocumentCompleted -= webPresenter_DocumentCompleted;
			webPresenter.OpenExternalURLs = false;
			webPresenter.Clear(true);

			SetupHtmlDragDrop(false);
		}

		#region aux

		/// <summary>
		/// '&amp;' is escaped first so the entities added afterwards are not escaped again, and
		/// CRLF is replaced before LF so each line break becomes one break. The wrapper is built by
		/// inserting at position 0 in reverse order. Example: "a&lt;b\r\nc" becomes
		/// "&lt;div&gt;a&amp;lt;b&lt;br/&gt;c&lt;/div&gt;", or "&lt;div id='x'&gt;..." with id "x".
		/// </summary>
		internal static string ConvertTextToHtml(string desc, string bodyElementId)
		{
			StringBuilder a = new StringBuilder(desc);
			a.Replace("&", "&amp;");
			a.Replace("<", "&lt;");
			a.Replace(">", "&gt;");
			a.Replace("\"", "&quot;");
			a.Replace("\r\n", "<br/>");
			a.Replace("\n", "<br/>");
			a.Insert(0, '>');
			if (!string.IsNullOrEmpty(bodyElementId))
			{
				a.Insert(0, '\'');
				a.Insert(0, bodyElementId);
				a.Insert(0, " id='");
			}
			a.Insert(0, "<div");
			a.Append("</div>");
			desc = a.ToString();
			desc = ConvertUrlsToLinks(desc);
			return desc;
		}

		private static string ConvertUrlsToLinks(string msg)
		{
			// A URL runs until whitespace or an angle bracket; each match becomes an anchor
			// opening a new window, with its target written as an entity.
			Regex urlRegex = new Regex(@"(http|https|ftp|file|mobilecrm)\://[^ \f\n\r\t\v<>]+", RegexOptions.IgnoreCase);

			return urlRegex.Replace(msg, new MatchEvaluator((m) => string.Format(@"<a href=""{0}"" title=""Click to open in a new window or tab"" target=""&#95;blank"">{0}</a>", m.ToString())));
		}
		#endregion

		#region IView Members

		public IForm Form
		{
			get;
			set;
		}

		private bool m_isVisible = true;

		public bool IsVisible
		{
			get { return m_isVisible; }
			set
			{
				// The stored flag and the real visibility are set together before the form is
				// notified.
				this.Visible = m_isVisible = value;
				BaseForm.NotifyChildVisibleChanged(this);
			}
		}

		#endregion

		#region DragDrop
		private bool m_isDropAllowed;
		public bool IsDropAllowed
		{
			get
			{
				return m_isDropAllowed;
			}
			set
			{
				m_isDropAllowed = value;
				SetupHtmlDragDrop(value);
			}
		}

		private DocumentView.TransparentPanel htmlDragPanel;

		public event EventHandler<DocumentReadyEventArgs> FileDropped;

		/// <summary>
		/// The panel is created on the first enable; disabling before then does nothing.
		/// </summary>
		private void SetupHtmlDragDrop(bool enable)
		{
			if (enable && htmlDragPanel == null)
			{
				htmlDragPanel = DocumentView.CreateDragAndDropPanel();
				htmlDragPanel.DragDrop += this.FileDragDrop;
				this.Controls.Add(htmlDragPanel);
			}

			if (htmlDragPanel != null) // will be uninitialized when the webview is never rendered/loaded
				htmlDragPanel.SetupHtmlDragDrop(webPresenter, enable);
		}

		private void FileDragDrop(object sender, DragEventArgs e)
		{
			string[] files = e.Data.GetData(DataFormats.FileDrop) as string[];
			// The first entry must be non-empty; then FileDropped is raised once per file with the
			// modifier keys held at drop time.
			if (files != null && files.Length > 0 && !string.IsNullOrEmpty(files[0]))
			{
				var h = this.FileDropped;
				if (h != null)
				{
					foreach (string file in files)
					{
						h(this, new DocumentReadyEventArgs(file, null) { ModifierKeys = (int)Control.ModifierKeys });
					}
				}
			}
		}
		#endregion
	}
}
