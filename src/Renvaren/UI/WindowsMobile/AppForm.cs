using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Renvaren.UI.WindowsMobile.Controls;

namespace Renvaren.UI.WindowsMobile
{
	/// <summary>
	/// The application's main window. Forms shown with BaseForm.Show are stacked here: the top form
	/// fills the window, and when the window is wide enough the form below it stays visible in a
	/// left panel of width m_width0. Also shows the status bar, toasts and the live preview
	/// indicator.
	/// </summary>
	public class AppForm : Form
	{
		static AppForm s_instance;
		static Mutex s_singleInstance;

		public static Action<bool> ApplicationActivated { get; set; }
		public static bool IsApplicationActivated { get; private set; }

		/// <summary>Width of the left panel that keeps the previous form visible.</summary>
		public int m_width0 = BaseForm.ScaleCoord(320);
		/// <summary>Minimum width left for the top form when two panels are shown.</summary>
		public int m_width1 = BaseForm.ScaleCoord(480);

		readonly List<BaseForm> m_forms = new List<BaseForm>();
		readonly Panel m_panel;
		readonly Label m_statusBar;
		bool m_isFullScreen;
		FormWindowState m_windowState;

		public static AppForm Instance => s_instance == null || s_instance.IsDisposed ? (s_instance = new AppForm()) : s_instance;

		AppForm()
		{
			Text = Renvaren.UI.Platform.GetLocalizedString?.Invoke("ApplicationTitle") ?? Application.ProductName;
			StartPosition = FormStartPosition.CenterScreen;
			ClientSize = new Size(BaseForm.ScaleCoord(1024), BaseForm.ScaleCoord(700));
			m_panel = new Panel { Dock = DockStyle.Fill };
			m_panel.Resize += (s, e) => UpdateLayout();
			m_statusBar = new Label { Dock = DockStyle.Bottom, Visible = false, AutoEllipsis = true, Height = BaseForm.ScaleCoord(24), TextAlign = System.Drawing.ContentAlignment.MiddleLeft };
			Controls.Add(m_panel);
			Controls.Add(m_statusBar);
		}

		/// <summary>
		/// Returns false when another instance of the application already runs for this user.
		/// </summary>
		public static bool HandleSingleLaunch()
		{
			bool createdNew;
			s_singleInstance = new Mutex(true, "Local\\" + Application.ProductName + "_" + Environment.UserName, out createdNew);
			if (!createdNew)
			{
				s_singleInstance.Dispose();
				s_singleInstance = null;
			}
			return createdNew;
		}

		public string Title
		{
			get { return Text; }
			set { Text = value; }
		}

		public bool IsFullScreen
		{
			get { return m_isFullScreen; }
			set
			{
				if (m_isFullScreen == value)
					return;
				m_isFullScreen = value;
				if (value)
				{
					m_windowState = WindowState;
					FormBorderStyle = FormBorderStyle.None;
					WindowState = FormWindowState.Maximized;
				}
				else
				{
					FormBorderStyle = FormBorderStyle.Sizable;
					WindowState = m_windowState;
				}
			}
		}

		protected override void OnActivated(EventArgs e)
		{
			base.OnActivated(e);
			SetActivated(true);
		}

		protected override void OnDeactivate(EventArgs e)
		{
			base.OnDeactivate(e);
			SetActivated(false);
		}

		static void SetActivated(bool active)
		{
			if (IsApplicationActivated == active)
				return;
			IsApplicationActivated = active;
			ApplicationActivated?.Invoke(active);
		}

		internal void ShowForm(BaseForm form)
		{
			m_forms.Remove(form);
			m_forms.Add(form);
			if (!m_panel.Controls.Contains(form))
				m_panel.Controls.Add(form);
			UpdateLayout();
			if (!Visible && Application.MessageLoop)
				Show();
		}

		internal void HideForm(BaseForm form)
		{
			bool focused = ActiveControl == form;
			m_forms.Remove(form);
			m_panel.Controls.Remove(form);
			UpdateLayout();
			// Mono leaves the focus on a removed control (the wheel and the keys went nowhere): the form now on top takes it.
			if (focused && m_forms.Count > 0)
				m_forms[m_forms.Count - 1].Focus();
		}

		internal static void FocusTopForm()
		{
			var app = s_instance;
			if (app == null || app.IsDisposed || !app.Visible || app.m_forms.Count == 0)
				return;
			app.Activate();
			app.m_forms[app.m_forms.Count - 1].Focus();
		}

		internal void SetMaximized(BaseForm form, bool maximize)
		{
			UpdateLayout();
		}

		void UpdateLayout()
		{
			int count = m_forms.Count;
			var size = m_panel.ClientSize;
			BaseForm top = count > 0 ? m_forms[count - 1] : null;
			BaseForm left = count > 1 && !top.IsMaximized && size.Width >= m_width0 + m_width1 ? m_forms[count - 2] : null;
			m_panel.SuspendLayout();
			foreach (var f in m_forms)
			{
				f.Dock = DockStyle.None;
				((Control)f).Visible = f == top || f == left;
			}
			if (left != null)
				left.Bounds = new Rectangle(0, 0, m_width0, size.Height);
			if (top != null)
			{
				int x = left != null ? m_width0 : 0;
				top.Bounds = new Rectangle(x, 0, size.Width - x, size.Height);
				top.BringToFront();
			}
			m_panel.ResumeLayout(true);
		}

		public void ShowStatusBar(string text)
		{
			m_statusBar.Text = text;
			m_statusBar.Visible = !string.IsNullOrEmpty(text);
		}

		/// <summary>
		/// Shows a snackbar at the bottom of the window for a few seconds. With a callback the
		/// snackbar is a button: a click runs the callback and hides it.
		/// </summary>
		public bool ShowToast(string label, string imageName, Action callback = null)
		{
			var bar = new Snackbar(m_statusBar.Visible ? m_statusBar.Height : 0, ClientSize, label, imageName);
			var timer = new System.Windows.Forms.Timer { Interval = callback == null ? 3000 : 5000 };
			EventHandler close = null;
			close = (s, e) =>
			{
				timer.Stop();
				timer.Dispose();
				Controls.Remove(bar);
				bar.Dispose();
			};
			timer.Tick += close;
			if (callback != null)
			{
				bar.Cursor = Cursors.Hand;
				foreach (Control c in bar.Controls)
					c.Click += (s, e) => { callback(); close(s, e); };
				bar.Click += (s, e) => { callback(); close(s, e); };
			}
			Controls.Add(bar);
			bar.BringToFront();
			timer.Start();
			return true;
		}

		/// <summary>
		/// Shows a small button at the top-right corner of the window while the returned object is
		/// not disposed; clicking it calls clickHandler.
		/// </summary>
		internal IDisposable CreateLivePreviewIndicator(Action clickHandler)
		{
			var button = new Button
			{
				Text = "\u25CF Live",
				ForeColor = Color.Red,
				AutoSize = true,
				FlatStyle = FlatStyle.Flat,
				Anchor = AnchorStyles.Top | AnchorStyles.Right,
			};
			button.Click += (s, e) => clickHandler?.Invoke();
			Controls.Add(button);
			button.Location = new Point(ClientSize.Width - button.PreferredSize.Width - 4, 4);
			button.BringToFront();
			return new LivePreviewIndicator(this, button);
		}

		sealed class LivePreviewIndicator : IDisposable
		{
			readonly AppForm _form;
			Button _button;

			public LivePreviewIndicator(AppForm form, Button button)
			{
				_form = form;
				_button = button;
			}

			public void Dispose()
			{
				if (_button != null)
				{
					_form.Controls.Remove(_button);
					_button.Dispose();
					_button = null;
				}
			}
		}
	}
}
