using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace Renvaren.UI.WindowsMobile
{
	/// <summary>
	/// The desktop implementation of IForm: a title bar with the form commands, a tab bar when more
	/// than one view is visible, and a content panel that shows the selected view. Forms shown with
	/// Show are stacked in the AppForm window; modal forms and progress windows get a window of their
	/// own.
	/// </summary>
	public class BaseForm : UserControl, IForm, IFormKeyEvents
	{
		public enum KeyboardLayoutType
		{
			Text,
			Calculator,
		}

		public const int StandardDPI = 96;
		public static int ScreenDpi { get; set; } = StandardDPI;
		public static IImageProvider ImageProvider { get; set; }

		static readonly List<BaseForm> s_openForms = new List<BaseForm>();
		static PrivateFontCollection s_customFonts;

		protected Panel m_content;
		readonly Panel m_title;
		readonly Label m_caption;
		readonly Button m_primary, m_secondary, m_close;
		readonly CustomToolbarControl m_tabs;
		readonly List<Control> m_views = new List<Control>();
		readonly List<Control> m_hiddenViews = new List<Control>();
		ICommand m_primaryCommand, m_secondaryCommand;
		Form m_host;
		Form[] m_disabled;
		int m_selectedIndex = -1;
		bool m_created, m_closed, m_updatingTabs, m_showTitle = true, m_isCloseVisible = true;

		public BaseForm()
		{
			SuspendLayout();
			m_content = new Panel { Dock = DockStyle.Fill };
			m_tabs = new CustomToolbarControl { Dock = DockStyle.Top, Height = ScaleCoord(48), Visible = false };
			m_tabs.SelectionChanged += (s, e) => { if (!m_updatingTabs) SelectedViewIndex = TabToViewIndex(m_tabs.SelectedIndex); };
			m_title = new Panel { Dock = DockStyle.Top, Height = ScaleCoord(40) };
			m_caption = new Label { Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft, Font = CreateFont(12, FontStyle.Bold), AutoEllipsis = true };
			m_close = CreateTitleButton("X", (s, e) => Close());
			m_secondary = CreateTitleButton(null, (s, e) => m_secondaryCommand?.Execute());
			m_primary = CreateTitleButton(null, (s, e) => m_primaryCommand?.Execute());
			m_secondary.Visible = m_primary.Visible = false;
			m_title.Controls.Add(m_caption);
			m_title.Controls.Add(m_secondary);
			m_title.Controls.Add(m_primary);
			m_title.Controls.Add(m_close);
			Controls.Add(m_content);
			Controls.Add(m_tabs);
			Controls.Add(m_title);
			Dock = DockStyle.Fill;
			ApplyColors();
			ResumeLayout(false);
		}

		Button CreateTitleButton(string text, EventHandler click)
		{
			var b = new Button { Dock = DockStyle.Right, Text = text, FlatStyle = FlatStyle.Flat, AutoSize = true, MinimumSize = new Size(ScaleCoord(40), 0), TabStop = false };
			b.FlatAppearance.BorderSize = 0;
			b.Click += click;
			// Mono tells a window disabled under the pointer (below a modal window) of no mouse leave: hidden and shown again once enabled, the button loses its hover.
			b.EnabledChanged += (s, e) => { if (b.Enabled && b.Visible) { b.Visible = false; b.Visible = true; } };
			return b;
		}

		#region Static helpers

		public static int ScaleCoord(int value)
		{
			return value * ScreenDpi / StandardDPI;
		}

		public static float ScaleCoord(float value)
		{
			return value * ScreenDpi / StandardDPI;
		}

		public static Font CreateFont(float size, FontStyle style = FontStyle.Regular)
		{
			return CreateFont2(size, style, null, false);
		}

		/// <summary>
		/// Creates a font in points, or in pixels scaled to the screen when sizeInPixels is set. A
		/// named font is taken from the custom fonts first, then from the installed ones.
		/// </summary>
		public static Font CreateFont2(float size, FontStyle style = FontStyle.Regular, string fontName = null, bool sizeInPixels = false)
		{
			FontFamily family = null;
			var custom = s_customFonts?.Families;
			if (custom != null && custom.Length > 0)
				family = string.IsNullOrEmpty(fontName) ? custom[0] : custom.FirstOrDefault(f => string.Equals(f.Name, fontName, StringComparison.OrdinalIgnoreCase));
			if (family == null && !string.IsNullOrEmpty(fontName))
				family = FontFamily.Families.FirstOrDefault(f => string.Equals(f.Name, fontName, StringComparison.OrdinalIgnoreCase));
			if (family == null)
				family = SystemFonts.MessageBoxFont.FontFamily;
			if (!family.IsStyleAvailable(style))
				style = FontStyle.Regular;
			if (size <= 0)
				size = 10;
			return sizeInPixels ? new Font(family, ScaleCoord((int)Math.Round(size)), style, GraphicsUnit.Pixel) : new Font(family, size, style);
		}

		/// <summary>
		/// Loads the font files (*.ttf, *.otf) from the platform's custom font path; their first
		/// family becomes the default family of CreateFont.
		/// </summary>
		public static void SetupCustomFonts()
		{
			var path = Renvaren.UI.Platform.Instance?.CustomFontPath;
			s_customFonts?.Dispose();
			s_customFonts = null;
			if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
				return;
			var fonts = new PrivateFontCollection();
			foreach (var file in Directory.GetFiles(path).Where(f => f.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".otf", StringComparison.OrdinalIgnoreCase)))
				fonts.AddFontFile(file);
			s_customFonts = fonts;
		}

		public static BaseForm GetForm(Control control)
		{
			for (Control c = control; c != null; c = c.Parent)
			{
				if (c is BaseForm form)
					return form;
			}
			return null;
		}

		public static void NotifyChildVisibleChanged(Control child)
		{
			for (Control c = child?.Parent; c != null; c = c.Parent)
			{
				if (c is INotifyChildVisibilityChanged container && child is IView view)
				{
					container.ChildVisibilityChanged(view);
					return;
				}
				if (c is BaseForm form)
				{
					form.UpdateTabs();
					return;
				}
			}
			GetFormOfView(child)?.UpdateTabs();
		}

		static BaseForm GetFormOfView(Control view)
		{
			return s_openForms.FirstOrDefault(f => f.m_views.Contains(view));
		}

		/// <summary>
		/// Scrolls the nearest auto-scrolling parent so that rect (in the control's coordinates) is
		/// visible.
		/// </summary>
		public static void ScrollRectIntoView(Control control, Rectangle rect)
		{
			for (Control c = control.Parent; c != null; c = c.Parent)
			{
				if (c is ScrollableControl sc && sc.AutoScroll)
				{
					Rectangle r = sc.RectangleToClient(control.RectangleToScreen(rect));
					Rectangle view = sc.ClientRectangle;
					Point pos = new Point(-sc.AutoScrollPosition.X, -sc.AutoScrollPosition.Y);
					if (r.Bottom > view.Bottom)
						pos.Y += r.Bottom - view.Bottom;
					if (r.Top < view.Top)
						pos.Y -= view.Top - r.Top;
					sc.AutoScrollPosition = pos;
					return;
				}
			}
		}

		public static bool HasModal()
		{
			return s_openForms.Any(f => f.IsModal && !f.IsDisposed);
		}

		public static void SetFormColors()
		{
			foreach (var form in s_openForms.ToArray())
				form.ApplyColors();
		}

		#endregion

		void ApplyColors()
		{
			var style = Renvaren.UI.Platform.Instance?.AppStyle as AppStyle<Color>;
			if (style == null)
				return;
			BackColor = m_content.BackColor = style.FormBackground;
			m_title.BackColor = style.TitleBackground;
			m_caption.ForeColor = m_primary.ForeColor = m_secondary.ForeColor = m_close.ForeColor = style.TitleForeground;
			m_tabs.BackColor = style.TabBackground;
			m_tabs.Invalidate();
		}

		public bool IsModal { get; private set; }

		public KeyboardLayoutType KeyboardLayout { get; set; }

		/// <summary>
		/// A desktop has a hardware keyboard; the requested state is only recorded.
		/// </summary>
		public bool IsKeyboardVisible { get; private set; }

		public void SetKeyboardVisible(bool visible)
		{
			IsKeyboardVisible = visible;
		}

		#region IForm

		public ICommand PrimaryCommand
		{
			get { return m_primaryCommand; }
			set { m_primaryCommand = value; UpdateCommandButton(m_primary, value); }
		}

		public ICommand SecondaryCommand
		{
			get { return m_secondaryCommand; }
			set { m_secondaryCommand = value; UpdateCommandButton(m_secondary, value); }
		}

		static void UpdateCommandButton(Button button, ICommand command)
		{
			button.Text = command?.Label;
			button.Visible = command != null;
		}

		public string Caption
		{
			get { return m_caption.Text; }
			set
			{
				m_caption.Text = value;
				Text = value;
				if (m_host != null)
					m_host.Text = value;
			}
		}

		public bool IsCloseVisible
		{
			get { return m_isCloseVisible; }
			set { m_isCloseVisible = m_close.Visible = value; }
		}

		public void EndCreate()
		{
			m_created = true;
			UpdateTabs();
			if (m_selectedIndex < 0 && m_views.Count > 0)
				SelectedViewIndex = Enumerable.Range(0, m_views.Count).FirstOrDefault(i => IsViewVisible(m_views[i]));
		}

		// A form covered by the forms shown over it in the main window is still open (its controller keeps it).
		public new bool Visible => !IsDisposed && (m_host != null ? base.Visible : Parent != null);

		public bool CanMaximize { get; set; }

		public bool IsMaximized { get; set; }

		public bool ShowTitle
		{
			get { return m_showTitle; }
			set { m_showTitle = m_title.Visible = value; }
		}

		public void Maximize(bool maximize, bool animate)
		{
			if (IsMaximized == maximize)
				return;
			var args = new CancelEventArgs();
			Maximizing?.Invoke(this, args);
			if (args.Cancel)
				return;
			IsMaximized = maximize;
			if (m_host != null)
				m_host.WindowState = maximize ? FormWindowState.Maximized : FormWindowState.Normal;
			else
				AppForm.Instance.SetMaximized(this, maximize);
			Maximized?.Invoke(this, EventArgs.Empty);
		}

		public event EventHandler Maximized;
		public event EventHandler<CancelEventArgs> Maximizing;

		public FormPlacementPolicy PlacementPolicy { get; set; }

		public new void Show()
		{
			// A view hidden or shown while the form was not open (its record loaded before Show) told no one.
			if (!m_created)
				EndCreate();
			else
				UpdateTabs();
			m_closed = false;
			if (!s_openForms.Contains(this))
				s_openForms.Add(this);
			if (this is IProgress)
				ShowInHost(false);
			else
				AppForm.Instance.ShowForm(this);
		}

		public void ShowModal(IForm owner)
		{
			if (!m_created)
				EndCreate();
			m_closed = false;
			IsModal = true;
			if (!s_openForms.Contains(this))
				s_openForms.Add(this);
			ShowInHost(true);
		}

		void ShowInHost(bool modal)
		{
			var owner = AppForm.Instance;
			m_host = new Form
			{
				Text = Caption ?? Text,
				ShowInTaskbar = false,
				StartPosition = FormStartPosition.CenterParent,
				FormBorderStyle = modal ? FormBorderStyle.Sizable : FormBorderStyle.FixedDialog,
				ControlBox = modal,
				MinimizeBox = false,
				MaximizeBox = CanMaximize,
			};
			if (modal)
			{
				Size s = owner.Visible ? owner.ClientSize : new Size(ScaleCoord(800), ScaleCoord(600));
				m_host.ClientSize = new Size(Math.Max(ScaleCoord(320), s.Width * (IsWideModal ? 4 : 3) / 5), Math.Max(ScaleCoord(240), s.Height * 4 / 5));
			}
			else
			{
				m_title.Visible = false;
				m_host.ClientSize = new Size(Width, Math.Max(Height, ScaleCoord(120)));
			}
			m_host.Controls.Add(this);
			if (modal)
			{
				// The windows below (the main window, other modal windows) take no input until this one closes.
				m_disabled = new Form[] { owner }.Concat(s_openForms.Where(f => f != this && f.IsModal && f.m_host != null).Select(f => f.m_host)).Where(f => f.Enabled).ToArray();
				foreach (var f in m_disabled)
					f.Enabled = false;
			}
			m_host.FormClosed += (s, e) => FocusTopWindow();
			m_host.FormClosing += (s, e) =>
			{
				if (m_closed || IsDisposed || e.CloseReason != CloseReason.UserClosing)
					return;
				e.Cancel = true;
				Close();
			};
			if (owner.Visible)
			{
				m_host.StartPosition = FormStartPosition.CenterParent;
				m_host.Show(owner);
			}
			else
			{
				m_host.StartPosition = FormStartPosition.CenterScreen;
				m_host.Show();
			}
		}

		public void Close()
		{
			if (m_closed || IsDisposed)
				return;
			var args = new CancelEventArgs();
			FormClosing?.Invoke(this, args);
			if (args.Cancel)
				return;
			m_closed = true;
			s_openForms.Remove(this);
			var host = m_host;
			m_host = null;
			if (host != null)
			{
				foreach (var f in m_disabled?.Where(d => !d.IsDisposed) ?? new Form[0])
					f.Enabled = true;
				m_disabled = null;
				host.Controls.Remove(this);
				host.Close();
				host.Dispose();
			}
			else
				AppForm.Instance.HideForm(this);
			FormClosed?.Invoke(this, EventArgs.Empty);
		}

		// Mono hands the focus to no window when one closes: the window now on top and its form take it back.
		static void FocusTopWindow()
		{
			if (Application.OpenForms.Cast<Form>().Any(f => f.ContainsFocus))
				return;
			var below = s_openForms.LastOrDefault(f => f.IsModal && f.m_host != null);
			if (below == null)
				AppForm.FocusTopForm();
			else
			{
				below.m_host.Activate();
				below.Focus();
			}
		}

		/// <summary>
		/// Runs the message loop until this form is closed. The first loop of the application runs
		/// the AppForm window.
		/// </summary>
		public void RunEventLoop()
		{
			if (!Application.MessageLoop)
			{
				FormClosed += (s, e) =>
				{
					var app = AppForm.Instance;
					if (!app.IsDisposed)
						app.Close();
				};
				Application.Run(AppForm.Instance);
				return;
			}
			while (!m_closed && !IsDisposed)
			{
				Application.DoEvents();
				Thread.Sleep(10);
			}
		}

		public void InvokeOnUIThread(Action<object> action, object parameter, int delay)
		{
			Action run = () =>
			{
				if (delay <= 0)
				{
					action(parameter);
					return;
				}
				var timer = new System.Windows.Forms.Timer { Interval = delay };
				timer.Tick += (s, e) =>
				{
					timer.Stop();
					timer.Dispose();
					action(parameter);
				};
				timer.Start();
			};
			Control target = IsHandleCreated ? this : (Control)AppForm.Instance;
			if (target.IsHandleCreated && target.InvokeRequired)
				target.BeginInvoke(run);
			else if (target.IsHandleCreated && delay <= 0)
				target.BeginInvoke(run);
			else
				run();
		}

		/// <summary>
		/// Shows the buttons as a list; callback gets the index of the chosen button. A cancelled box
		/// calls nothing.
		/// </summary>
		public void MessageBox(Action<int> callback, string title, bool multiline, string defaultText, params string[] buttons)
		{
			Control parent = (Control)m_host ?? AppForm.Instance;
			using (var box = new ModalMessageBox(parent, title, multiline, defaultText, buttons ?? new string[0]))
			{
				box.ShowDialog(parent.FindForm() ?? AppForm.Instance);
				FocusTopWindow();
				if (box.SelectedIndex.HasValue)
					callback?.Invoke(box.SelectedIndex.Value);
			}
		}

		public IProgress ShowProgress(string caption, bool background)
		{
			return ProgressForm.ProgressDialogOpen(caption);
		}

		public IDisposable ShowPleaseWait(string caption)
		{
			return ProgressForm.ProgressDialogOpen(caption);
		}

		public int SelectedViewIndex
		{
			get { return m_selectedIndex; }
			set
			{
				if (value < 0 || value >= m_views.Count || value == m_selectedIndex)
					return;
				m_selectedIndex = value;
				m_content.SuspendLayout();
				for (int i = 0; i < m_views.Count; i++)
				{
					if (i != value && m_content.Controls.Contains(m_views[i]))
						m_content.Controls.Remove(m_views[i]);
				}
				var view = m_views[value];
				view.Dock = DockStyle.Fill;
				if (!m_content.Controls.Contains(view))
					m_content.Controls.Add(view);
				m_content.ResumeLayout(true);
				int tab = ViewToTabIndex(value);
				if (tab >= 0 && m_tabs.SelectedIndex != tab)
					m_tabs.SelectedIndex = tab;
				SelectedViewChanged?.Invoke(this, EventArgs.Empty);
			}
		}

		public object SelectedView => m_selectedIndex >= 0 && m_selectedIndex < m_views.Count ? m_views[m_selectedIndex] : null;

		public IView CreateView(Type viewType, string name, string label)
		{
			Control view;
			if (viewType == typeof(IListView) || viewType == typeof(IFilterListView))
				view = new ListView { Form = this, IsFilterVisible = viewType == typeof(IFilterListView) };
			else if (viewType == typeof(IDetailView))
				view = new DetailViewEx { Form = this };
			else if (viewType == typeof(IAppointmentView))
				view = new AppointmentView { Form = this };
			else if (viewType == typeof(IDocumentView))
				view = new DocumentView(false) { Form = this };
			else if (viewType == typeof(IMapView))
				view = new MapView { Form = this };
			else if (viewType == typeof(IGridView) || viewType == typeof(IFlexiGridView))
				view = new GridView { Form = this };
			else if (viewType == typeof(IFlipView))
				view = new FlipView { Form = this };
			else if (viewType == typeof(ISplitterView))
				view = new SplitterView { Form = this };
			else if (viewType == typeof(IWebView))
				view = new WebView(false) { Form = this };
			else if (viewType == typeof(IRoutePlanView))
				view = new RoutePlanView(this);
			else
				throw new ArgumentException("Invalid View Type: " + viewType);

			view.Name = name;
			view.Text = label;
			// A view follows the size of the cell that holds it (GridView.InsertAt keeps anchored views' bounds).
			view.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			return (IView)view;
		}

		public void InsertView(int index, object view)
		{
			var control = (Control)view;
			if (index < 0 || index >= m_views.Count)
				index = m_views.Count;
			m_views.Insert(index, control);
			if (m_selectedIndex >= index)
				m_selectedIndex++;
			control.TextChanged += (s, e) => UpdateTabs();
			if (m_created)
				UpdateTabs();
		}

		public void AddViewInRuntime(object view)
		{
			InsertView(-1, view);
			if (m_selectedIndex < 0)
				SelectedViewIndex = m_views.Count - 1;
		}

		/// <summary>
		/// A hidden view belongs to the form but never shows a tab or takes the content panel.
		/// </summary>
		public void AddHiddenView(object view)
		{
			var control = (Control)view;
			m_hiddenViews.Add(control);
			control.Visible = false;
			m_content.Controls.Add(control);
		}

		public IView this[int index] => m_views[index] as IView;

		public int ViewCount => m_views.Count;

		public event EventHandler<CancelEventArgs> FormClosing;
		public event EventHandler FormClosed;
		public event EventHandler SelectedViewChanged;

		public bool IsWideModal { get; set; }

		public bool Animate { get; set; }

		#endregion

		public event EventHandler<FormKeyEventArgs> FormKeyDown;

		// The form sees each key pressed in it before the focused control does (as a Form's
		// KeyPreview); Delete in an editable text box only edits its text.
		protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
		{
			if (keyData != Keys.Delete || !(FromHandle(msg.HWnd) is TextBoxBase box) || box.ReadOnly)
				FormKeyDown?.Invoke(this, new FormKeyEventArgs { KeyData = (int)keyData });
			// A command that showed a message box finds the key's modifiers let go by now, and Mono would
			// make the key's character with the modifiers of now (Ctrl+S typing "s"): the key ends here.
			return (keyData & Keys.Modifiers) != ModifierKeys || base.ProcessCmdKey(ref msg, keyData);
		}

		static bool IsViewVisible(Control view)
		{
			return !(view is IView v) || v.IsVisible;
		}

		int[] VisibleViewIndexes() => Enumerable.Range(0, m_views.Count).Where(i => IsViewVisible(m_views[i])).ToArray();

		int TabToViewIndex(int tab)
		{
			var visible = VisibleViewIndexes();
			return tab >= 0 && tab < visible.Length ? visible[tab] : -1;
		}

		int ViewToTabIndex(int viewIndex) => Array.IndexOf(VisibleViewIndexes(), viewIndex);

		/// <summary>
		/// Rebuilds the tab bar from the visible views; it shows only when two or more are visible.
		/// A hidden selected view gives its place to the first visible one.
		/// </summary>
		internal void UpdateTabs()
		{
			var visible = VisibleViewIndexes();
			m_updatingTabs = true;
			m_tabs.SuspendLayout();
			foreach (var item in m_tabs.Items)
				m_tabs.Controls.Remove(item);
			m_tabs.Items.Clear();
			foreach (int i in visible)
			{
				var v = m_views[i];
				string icon = (v as IFormTabView)?.IconName;
				m_tabs.InsertItem(m_tabs.Items.Count, string.IsNullOrEmpty(icon) ? null : ViewExtensions.MakeImagePath("Tabs", icon), v.Text, true);
			}
			m_tabs.Visible = visible.Length > 1;
			m_tabs.ResumeLayout(true);
			m_updatingTabs = false;
			if (visible.Length > 0 && Array.IndexOf(visible, m_selectedIndex) < 0)
			{
				m_selectedIndex = -1;
				SelectedViewIndex = visible[0];
			}
			else
			{
				int tab = ViewToTabIndex(m_selectedIndex);
				if (tab >= 0)
					m_tabs.SelectedIndex = tab;
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
				s_openForms.Remove(this);
			base.Dispose(disposing);
		}
	}
}
