/*
 * Shows a drop-down popup where the user picks values for the filters of a filter view. Show
 * creates or reuses one static instance, sizes a PopupList under a given rectangle in the
 * top-level control, and loads either the group's list of filters or, for a one-filter group, that
 * filter's options directly. Entering a filter row slides to its options; entering options toggles
 * selection, and a single-select pick or the trailing OK row goes back to the group list or hides.
 * Hiding moves focus back to the previous control, and the list's LostFocus handler then tears the
 * popup down and reports through the close callback whether anything changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;

using Renvaren.Controls.AdvancedList;

namespace Renvaren.UI.WindowsMobile
{
	/// ----------------------------------------------------------------------------------------------------------------

	public class FilterPopup
	{		
		/// ----------------------------------------------------------------------------------------------------------------

		private PopupList m_list;

		/// <summary>
		/// Which level the list shows; None means not open, which LoadList uses to skip the slide
		/// on the first load.
		/// </summary>
		private enum State
		{
			None,
			Group,
			Item
		}

		private State m_state;
		/// <summary>
		/// Set when an option toggle changed a selection; passed to the close callback and then
		/// reset.
		/// </summary>
		private bool m_bModified;
		/// <summary>
		/// Created lazily at twice the list's inner width and reused, so old and new contents can
		/// sit side by side during a slide.
		/// </summary>
		private Bitmap m_slide;

		private IFilterView m_filterView;
		/// <summary>
		/// Index into m_group.Filters of the filter whose options are on screen.
		/// </summary>
		private int m_filterIndex;
		private Control PreviousFocus;
		private Action<bool> OnClose;

		/// <summary>
		/// Shared instance reused across Show calls.
		/// </summary>
		private static FilterPopup m_popup;

		/// ------------------------------------------------------------------------

		private void InitTemplates()
		{
			// Four templates are added in a fixed order: 0 filter row, 1 selected filter row, 2
			// option row, 3 selected option row; LoadList relies on these indices.
			Color orange = (Color)Platform.AppStyle.ListSelBackground;
			int rowHeight = BaseForm.ScaleCoord(35);
			int margin = BaseForm.ScaleCoord(13);
			int width = m_list.Width;
			int split = BaseForm.ScaleCoord(160);
			int opsWidth = rowHeight;
			// With the 200 px construction width at scale 1: split 160, opsWidth 35, empty 5, so
			// the arrow cell starts at x 165, flush with the right edge.
			int empty = width - split - opsWidth;

			RowTemplate rt = new RowTemplate() { Height = rowHeight, BackColor = (Color)Platform.AppStyle.ListBackground };
			rt.CellTemplates.Add(new TextCell()
			{
				Alignment = Alignment.Right,
				CellSource = new CellSource("Label"),
				TextFont = new Font("Tahoma", 13, FontStyle.Regular),
				ForeColor = Color.FromArgb(100, 100, 100),
				Bounds = new Rectangle(margin, 0, split - margin, rowHeight),
			});
			rt.CellTemplates.Add(new TextCell()
			{
				Alignment = Alignment.Right,
				CellSource = new CellSource("SelectedText"),
				TextFont = new Font("Tahoma", 13, FontStyle.Regular),
				ForeColor = (Color)Platform.AppStyle.ListForeground,
				Anchor = AnchorStyles.Left | AnchorStyles.Right,
				Bounds = new Rectangle(split, 0, width - split, rowHeight),
			});
			rt.CellTemplates.Add(new BmpImageCell()
			{
				Alignment = Alignment.Left,
				CellSource = new CellSource(CellSourceType.ConstantData, "Search.arrow.png"),
				AutoTransparent = true,
				Anchor = AnchorStyles.Right,
				Bounds = new Rectangle(split + empty, 0, opsWidth, rowHeight),
			});
			// Mirrored before adding so the selected clone below inherits the mirrored layout.
			rt = UpdateRTL(rt);
			m_list.Templates.Add(rt);

			// rt[0] and rt[1] are the label and value cells; only colours change for the selected
			// variant.
			rt = rt.Clone();
			rt[0].ForeColor = (Color)Platform.AppStyle.ListSelForeground;
			rt[1].ForeColor = (Color)Platform.AppStyle.ListSelForeground;
			rt.BackColor = orange;
			m_list.Templates.Add(rt);

			rt = new RowTemplate() { Height = rowHeight, BackColor = (Color)Platform.AppStyle.ListBackground };

			rt.CellTemplates.Add(new TextCell()
			{
				Alignment = Alignment.Right,
				CellSource = new CellSource("Key"),
				TextFont = new Font("Tahoma", 13, FontStyle.Regular),
				ForeColor = (Color)Platform.AppStyle.ListForeground,
				Anchor = AnchorStyles.Left | AnchorStyles.Right,
				Bounds = new Rectangle(margin, 0, width - margin, rowHeight),
			});

			// Bound to SelImage, which is null for unselected options, so only selected rows show
			// the check.
			rt.CellTemplates.Add(new BmpImageCell()
			{
				Alignment = Alignment.Left,
				CellSource = new CellSource("SelImage"),
				AutoTransparent = false,
				Anchor = AnchorStyles.Right,
				Bounds = new Rectangle(m_list.Width - opsWidth, 0, opsWidth, rowHeight),
			});

			rt = UpdateRTL(rt);
			m_list.Templates.Add(rt);

			rt = rt.Clone();
			rt[0].ForeColor = (Color)Platform.AppStyle.ListSelForeground;
			rt.BackColor = orange;
			m_list.Templates.Add(rt);
		}

		/// <summary>
		/// In right-to-left layouts each cell is mirrored: a lone Left or Right anchor is swapped,
		/// other anchor bits kept, X reflected about the list width, and right-aligned text
		/// centered. Example: width 200, X 13, width 147 gives X 40.
		/// </summary>
		private RowTemplate UpdateRTL(RowTemplate t)
		{
			if (Platform.IsRightToLeft)
			{
				foreach (Cell cellT in t.CellTemplates)
				{
					var anchors = cellT.Anchor & (AnchorStyles.Left | AnchorStyles.Right);
					var anchorsExcept = cellT.Anchor & ~(AnchorStyles.Left | AnchorStyles.Right);
					if (anchors == AnchorStyles.Left)
					{
						anchors = AnchorStyles.Right;
					}
					else if (anchors == AnchorStyles.Right)
					{
						anchors = AnchorStyles.Left;
					}
					cellT.Anchor = anchors | anchorsExcept;

					var parentW = m_list.Width;
					var bounds = cellT.Bounds;
					bounds.X = parentW - bounds.Left - bounds.Width;
					cellT.Bounds = bounds;

					var txc = cellT as TextCell;
					if (txc != null && txc.Alignment == Alignment.Right)
					{
						txc.Alignment = Alignment.Center;
					}
				}
			}
			return t;
		}

		/// <summary>
		/// Templates are computed for this 200 by 200 size; PopupAndShow resizes later and the
		/// anchors let cells follow.
		/// </summary>
		private FilterPopup()
		{
			m_list = new PopupList();
			m_list.Bounds = new Rectangle(0, 0, BaseForm.ScaleCoord(200), BaseForm.ScaleCoord(200));
			m_list.GridLines = true;
			m_list.TouchScrolling = true;
			m_list.KeyNavigation = true;
			m_list.GridColor = Color.FromArgb(204, 204, 204);
			m_list.BackColor = (Color)Platform.AppStyle.ListBackground;
			InitTemplates();

			m_list.MouseDown += new MouseEventHandler(m_list_MouseDown);
			m_list.LostFocus += new EventHandler(m_list_LostFocus);
			m_list.RowEntered += new RowEnteredEventHandler(m_list_RowEntered);
			// Called from PopupList.ProcessCmdKey before normal key handling.
			m_list.ProcessKey = ProcessKey;
		}

		private bool ProcessKey(Keys key)
		{
			// Returning true stops the base list from also handling the key.
			if (key == Keys.Escape || key == Keys.Tab || key == (Keys.Shift | Keys.Tab))
			{
				Hide();
				return true;
			}
			return false;
		}

		/// <summary>
		/// Does not hide the list itself; moving focus away makes m_list_LostFocus do the teardown.
		/// With no previous control nothing happens.
		/// </summary>
		private void Hide()
		{
			var back = PreviousFocus;
			if (back != null)
			{
				back.Select();
			}
		}

		/// <summary>
		/// In Group state the row index is a filter index; in Item state the row's data is a
		/// FilterOptionItem.
		/// </summary>
		private void m_list_RowEntered(object sender, RowEnteredEventArgs e)
		{
			int ind = e.RowIndex;
			m_list.Update();
			if (m_state == State.Group)
			{
				ShowItem(ind);
			}
			else if (m_state == State.Item)
			{
				var item = (FilterOptionItem)((BoundRow)e.Row).Data;
				var filter = m_group.Filters[m_filterIndex];

				if (item.ToggleSelection())
				{
					m_bModified = true;
					e.Row.Update();
					m_list.Update();
				}
				bool close = true;
				if (filter.IsMultiSelect)
				{
					// A multi-select list stays open until its last row, the OK item added by
					// ShowItem, is entered; OK has index -1, so its toggle changes nothing.
					close = ind == m_list.DataRows.Count - 1;
				}
				if (close)
				{
					CloseItem();
				}
			}
			// Capture is restored after the row is handled, deferred via BeginInvoke, and only
			// while the list is still parented, since teardown clears Parent.
			if (m_list.Parent!=null) m_list.BeginInvoke(() => { m_list.Capture = true; });
		}

		/// <summary>
		/// Saves the scroll position so reopening this filter's options restores it; a quick filter
		/// closes the whole popup, otherwise the group list returns with this filter selected.
		/// </summary>
		private void CloseItem()
		{
			var filter = m_group.Filters[m_filterIndex];
			filter.OnChanged();
			filter.ScrollPos = m_list.ScrollPos;
			if (IsQuickFilter)
			{
				Hide();
				return;
			}
			ShowGroup(m_filterIndex);	// back to the list of fields
		}

		private void OnChanged()
		{
			if (OnClose != null) OnClose(m_bModified);
			m_bModified = false;
		}

		/// <summary>
		/// The close callback runs before OnClose is cleared, so it still sees m_bModified.
		/// </summary>
		private void m_list_LostFocus(object sender, EventArgs e)
		{
			m_list.Capture = false;
			m_list.Hide();
			m_list.DataSource = null;
			m_list.Parent = null;
			m_filterView = null;
			m_state = State.None;
			Renvaren.UI.WindowsMobile.PopupList.OpenPopupHandle = IntPtr.Zero;
			OnChanged();
			PreviousFocus = null;
			OnClose = null;
		}

		private void m_list_MouseDown(object sender, MouseEventArgs e)
		{
			// With capture set, clicks outside the list arrive here too; those close the popup.
			if (!m_list.ClientRectangle.Contains(e.X, e.Y))
			{
				Hide();
			}
		}

		private bool IsQuickFilter
		{
			// A one-filter group skips the group level and the slide.
			get { return m_group.Filters.Count == 1; }
		}

		private FilterGroup m_group
		{
			get { return m_filterView.FilterGroup; }
		}

		/// <summary>
		/// LoadList calls this with 0 or 2 before loading and with 1 or 3 after. Steps 0 and 2 copy
		/// the current contents into one half of m_slide; steps 1 and 3 repaint the new contents
		/// into the other half and animate.
		/// </summary>
		private void Slide(int step)
		{
			if (IsQuickFilter) return;	// omit slide animation for a single tab

			int ox = m_list.Padding.Width, oy = m_list.Padding.Height;
			int w = m_list.Width - ox - ox, h = m_list.Height - oy - oy;
			if (m_slide == null) m_slide = new Bitmap(w * 2, h);
			using (Graphics g = Graphics.FromImage(m_slide))
			{
				bool rtl = Platform.IsRightToLeft;
				if (step == 1 || step == 2)
				{
					m_list.PaintTo(g, rtl, step == 1);
				}
				if (step == 0 || step == 3)
				{
					m_list.PaintTo(g, !rtl, step == 3);
				}

				if (step == 1 || step == 3)
				{
					// Left-to-right, step 1 (back to filters) moves the view from the right half
					// to the left; step 3 moves it left to right. Right-to-left reverses both.
					bool left = step == 1 ^ rtl;
					using (Graphics gr = m_list.CreateGraphics())
					{
						// Blocks for about 150 ms, offsetting linearly in elapsed time; with w 196
						// at t 75 the offset is 98.
						int n = 150;
						int t0 = System.Environment.TickCount;
						while (true)
						{
							int t = System.Environment.TickCount - t0;
							if (t >= n) break;
							int xoff = t * w / n;
							if (left) xoff = w - xoff;
							Rectangle src = new Rectangle(xoff, 0, w, h);
							gr.DrawImage(m_slide, ox, oy, src, GraphicsUnit.Pixel);
							Thread.Sleep(1);
						}
					}
				}
			}
		}

		/// ------------------------------------------------------------------------

		private void LoadList(object dataSource, State state, int selIndex, int scrollPos)
		{
			// No slide on the first load after PopupAndShow reset the state to None.
			bool slide = m_state != State.None;
			// Picks templates 0 and 1 for filters, 2 and 3 for options.
			int templ = state == State.Group ? 0 : 2;
			if (slide) Slide(templ);

			m_list.BeginUpdate();
			m_list.TemplateIndex = templ;
			m_list.SelectedTemplateIndex = templ + 1;
			m_list.DataSource = dataSource;
			m_list.EndUpdate();

			m_list.ActiveRowIndex = selIndex;
			// ShowGroup passes 0; option lists pass the saved ScrollPos, which is -1 until
			// CloseItem stores one, so the first open scrolls to the selected row instead.
			if (scrollPos >= 0)
			{
				m_list.ScrollPos = scrollPos;
			}
			else if (selIndex >= 0)
			{
				m_list.EnsureVisible(selIndex);
			}

			if (slide) Slide(templ + 1);
			m_state = state;
		}

		private void ShowItem(int index)
		{
			FilterItem filter = m_group.Filters[index];
			m_filterIndex = index;
			// Each option keeps its position in Values, matching the SelectedIndex and
			// SelectedItems indices.
			var items = filter.Values.Select((x, i) => new FilterOptionItem(filter, x.Key, i)).ToList();
			if (filter.IsMultiSelect)
			{
				items = items.ToList();
				// Index -1 never matches a selection, so OK shows no check.
				items.Add(new FilterOptionItem(filter, "OK", -1));
			}
			LoadList(items, State.Item, filter.SelectedIndex, filter.ScrollPos);
		}

		private void ShowGroup(int selIndex)
		{
			LoadList(m_group.Filters, State.Group, selIndex, 0);
		}

		private void PopupAndShow(IFilterView filterView, Control parent, Rectangle under, Action<bool> OnClose)
		{
			m_state = State.None;
			m_filterView = filterView;
			m_bModified = false;
			this.OnClose = OnClose;
			var group = filterView.FilterGroup;
			// Forget saved scroll positions from any earlier opening.
			foreach (var f in group.Filters) f.ScrollPos = -1;

			//calculate height according to max rows count
			int maxRowCount = group.Filters.Count;
			// One height fits every level so the list does not resize when switching. Example: 3
			// filters, one with 5 values, one multi-select with 2 (plus OK) gives 5 rows.
			foreach (var g in group.Filters)
			{
				int n = g.Values.Count;
				if (g.IsMultiSelect) n += 1; // OK
				if (maxRowCount < n) maxRowCount = n;
			}

			// The popup is parented to the top-level control so it can extend past the parent; the
			// rectangle is converted to that control's coordinates.
			Control tlc = parent.TopLevelControl;
			Rectangle glob = parent.RectangleToScreen(under);
			under = tlc.RectangleToClient(glob);

			parent = tlc;
			m_list.Left = under.Left+10;
			m_list.Width = under.Right-m_list.Left-10;
			m_list.Top = under.Bottom;
			// The extra pixel accounts for the grid line between rows.
			int rowHeight = m_list.Templates[0].Height + 1;
			int popupH = maxRowCount * rowHeight;
			popupH += m_list.Padding.Height * 2;
			m_list.Height = popupH;

			int parentH = tlc.ClientSize.Height;
			// Below if it fits, else above if there is room, else bottom-aligned and clamped to
			// the window. Example: parent 320, popup 180, under top 170 bottom 200: it fits
			// neither way, so Top becomes 140.
			if (m_list.Bottom > parentH)
			{
				if (under.Top > popupH)
				{
					m_list.Top = under.Top - m_list.Height;
				}
				else
				{
					if (popupH > parentH)
					{
						m_list.Height = parentH;
					}
					m_list.Top = parentH - m_list.Height;
				}
			}

			m_list.Parent = parent;

			if (IsQuickFilter)
			{
				ShowItem(0);
			}
			else
			{
				ShowGroup(-1);
			}
			m_list.Show();
			m_list.BringToFront();
			m_list.Focus();
			// Capture lets clicks outside reach m_list_MouseDown.
			m_list.Capture = true;
			Renvaren.UI.WindowsMobile.PopupList.OpenPopupHandle = m_list.Handle;
		}

		public static void Show(IFilterView filterView, Control parent, Rectangle under, Action<bool> OnClose, Control previousFocus)
		{
			// A new instance is needed once the list control has been disposed.
			if (m_popup == null || m_popup.m_list.IsDisposed) m_popup = new FilterPopup();
			m_popup.PreviousFocus = previousFocus;
			m_popup.PopupAndShow(filterView, parent, under, OnClose);
		}

		/// ================================================================================================================
		/// 

		// Custom adv. list to be displayed from fiter popup menu
		// Sets margin around the list and draws separator between the margin and the list body.
		// Allows hiding and showing with slide animation
		private class PopupList : AdvancedListEx
		{
			public Func<Keys,bool> ProcessKey;

			public Size Padding
			{
				get { return m_padding; }
				set { m_padding = value; }
			}

			public PopupList()
			{
				Padding = new Size(2, 2);
			}

			/// <summary>
			/// Fills the four padding strips around the client area with the separator colour.
			/// </summary>
			protected override void OnNCPaint(Graphics g)
			{
				Rectangle R = ClientRectangle;
				using (SolidBrush b = new SolidBrush((Color)Platform.AppStyle.ListSeparator))
				{
					int w = Padding.Width, h = Padding.Height;
					g.FillRectangle(b, new Rectangle(0, 0, w, R.Height));
					g.FillRectangle(b, new Rectangle(0, 0, R.Width, h));
					g.FillRectangle(b, new Rectangle(R.Width - w, 0, w, R.Height));
					g.FillRectangle(b, new Rectangle(0, R.Height - h, R.Width, h));
				}
			}

			/// <summary>
			/// Copies the list's rendered contents into g at x 0 or, when off is set, at the client
			/// width; refresh repaints the buffer first.
			/// </summary>
			public void PaintTo(Graphics g, bool off, bool refresh)
			{
				Bitmap bmp = GetTempBuffer();
				if (bmp != null)
				{
					if (refresh) InternalPaint(bmp, ClientRectangle);
					Rectangle R = CalculateClientRect();
					int x = off ? R.Width : 0;
					g.DrawImage(bmp, x, 0, R, GraphicsUnit.Pixel);
					ReleaseTempBuffer(bmp);
				}
			}

			protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
			{
				if (ProcessKey != null && ProcessKey(keyData))
				{
					return true;
				}
				return base.ProcessCmdKey (ref msg, keyData);
			}
		}

		/// <summary>
		/// Row data for the option list: Key and SelImage feed the option row template's cells.
		/// </summary>
		private class FilterOptionItem
		{
			private int m_index;
			private FilterItem m_filter;

			public FilterOptionItem(FilterItem filter, string key, int index)
			{
				Key = key;
				m_index = index;
				m_filter = filter;
			}

			public string Key
			{
				get;
				private set;
			}

			public string SelImage
			{
				get
				{
					if (!IsSelected) return null;
					return "Search.check_on.png";
				}
			}

			public bool IsSelected
			{
				get
				{
					if (m_filter.IsMultiSelect)
					{
						return m_filter.SelectedItems.Contains(m_index);
					}
					return m_filter.SelectedIndex == m_index;
				}
			}

			/// <summary>
			/// Multi-select flips membership and reports a change for every real option;
			/// single-select reports a change only when a different option is chosen, so re-tapping
			/// the current one does not mark the popup modified.
			/// </summary>
			public bool ToggleSelection()
			{
				if (m_filter.IsMultiSelect)
				{
					if (m_index >= 0)
					{
						if (!m_filter.SelectedItems.Remove(m_index))
						{
							m_filter.SelectedItems.Add(m_index);
						}
						return true;
					}
				}
				else if (m_filter.SelectedIndex != m_index)
				{
					m_filter.SelectedIndex = m_index;
					return true;
				}
				return false;
			}
		}
	}
}
