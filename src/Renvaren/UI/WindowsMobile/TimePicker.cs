using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace Renvaren.UI.WindowsMobile
{
	/// <summary>
	/// Pop-up list of the times of day in steps of the minute interval. Choosing one passes the
	/// date with that time to the callback; Escape passes null. Losing focus just closes it.
	/// </summary>
	public class TimePicker : UserControl
	{
		readonly ListBox m_list;
		readonly int m_interval;
		Action<DateTime?> m_setDate;
		DateTime m_date;

		public TimePicker(int minuteInterval)
		{
			m_interval = minuteInterval > 0 ? minuteInterval : 1;
			m_list = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false, BorderStyle = BorderStyle.FixedSingle };
			for (int m = 0; m < 24 * 60; m += m_interval)
				m_list.Items.Add(DateTime.Today.AddMinutes(m).ToString("t", CultureInfo.CurrentCulture));
			m_list.MouseClick += (s, e) => { if (m_list.IndexFromPoint(e.Location) >= 0) SetTimeAndClose(); };
			m_list.KeyDown += OnListKeyDown;
			m_list.LostFocus += (s, e) => Close();
			Controls.Add(m_list);
			Size = new Size(BaseForm.ScaleCoord(120), BaseForm.ScaleCoord(200));
			Visible = false;
		}

		public DateTime Date
		{
			get { return m_date; }
			set
			{
				m_date = value;
				m_list.SelectedIndex = Math.Min(m_list.Items.Count - 1, (int)value.TimeOfDay.TotalMinutes / m_interval);
			}
		}

		public void Popup(Action<DateTime?> setDate, Rectangle rc)
		{
			UpdatePosition(this, rc);
			m_setDate = setDate;
			BringToFront();
			Show();
			m_list.Focus();
		}

		/// <summary>
		/// Places the pop-up under the screen rectangle rc, or above it when there is no room
		/// below, inside the pop-up's parent.
		/// </summary>
		public static void UpdatePosition(Control popup, Rectangle rc)
		{
			Control parent = popup.Parent;
			Rectangle r = parent != null ? parent.RectangleToClient(rc) : rc;
			Size area = parent != null ? parent.ClientSize : Screen.FromRectangle(rc).WorkingArea.Size;
			int y = r.Bottom + popup.Height <= area.Height ? r.Bottom : Math.Max(0, r.Top - popup.Height);
			int x = Math.Max(0, Math.Min(r.Left, area.Width - popup.Width));
			popup.Location = new Point(x, y);
		}

		void OnListKeyDown(object sender, KeyEventArgs e)
		{
			if (e.KeyCode == Keys.Enter)
				SetTimeAndClose();
			else if (e.KeyCode == Keys.Escape)
			{
				var setDate = m_setDate;
				Close();
				setDate?.Invoke(null);
			}
		}

		void SetTimeAndClose()
		{
			int index = m_list.SelectedIndex;
			var setDate = m_setDate;
			Close();
			if (index >= 0)
				setDate?.Invoke(m_date.Date.AddMinutes(index * m_interval));
		}

		void Close()
		{
			if (IsDisposed || m_setDate == null && !Visible)
				return;
			m_setDate = null;
			Visible = false;
			BeginInvoke(new Action(Dispose));
		}
	}
}
