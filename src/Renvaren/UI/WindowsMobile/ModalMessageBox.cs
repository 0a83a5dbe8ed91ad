/*
 * Shows a borderless, centered picker form that lists caption strings in a list, with an optional
 * title docked on top and an optional cancel label docked at the bottom. The constructor fits the
 * title font and the form height to the screen's working area, binds the captions to the list, and
 * puts an overlay over the parent when the parent has a non-empty client area. A row click, the
 * cancel label or Escape all go through CloseDialogWithResult, which disposes the overlay, stores
 * the row index (null for cancel) and sets DialogResult. Typed keys move the selection to the
 * first caption that starts with the typed text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Renvaren.Controls.MessageBox;
using Renvaren.UI;
using Renvaren.UI.WindowsMobile.UIElements;
using Renvaren.Drawing;

namespace Renvaren.UI.WindowsMobile
{
	public class ModalMessageBox : Form
	{
		#region Fields (7) 

		private bool m_hasCancel;
		private string m_searchText;
		private DateTime m_searchDate;
		private Control m_overlay;
		private UIAdvancedList m_uiList;
		private List<ModalMessageBoxButton> m_dataSource;
		private int m_itemHeight = 60;

		#endregion Fields 

		#region Constructors (1) 

		public ModalMessageBox(Control parent, string title, bool multiline, string cancel, string[] buttons)
		{
			var workArea = Screen.FromControl(parent).WorkingArea;
			Width = BaseForm.ScaleCoord(320);
			m_itemHeight = BaseForm.ScaleCoord(60);

			InitializeList();

			int titleHeight = 0;

			if (!String.IsNullOrEmpty(title))
			{
				// A newline in the title forces multiline layout, which raises the minimum title
				// height to 50.
				if (!multiline && title.IndexOf('\n') >= 0)
				{
					multiline = true;
				}

				int margin = 20;
				// Caps the title height so that, after the margins, at least three rows of list
				// height remain in the working area.
				int listControlHeight = workArea.Height - 2 * margin - 3 * m_itemHeight;
				int contentWidth = Width - 2 * margin;

				int defaultHeight = BaseForm.ScaleCoord(27);
				if (multiline)
				{
					defaultHeight = 50;
				}

				Font titleFont = null;
				using (Graphics graphics = parent.CreateGraphics())
				{
					// Tries a 12-point font, then an 8-point one. If the 12-point text measures
					// 400 against a cap of 300, the 8-point font is tried. If that still exceeds
					// the cap, the height is clamped to the cap and the 8-point font is kept.
					for (int i = 0; i < 2; i++)
					{
						titleFont = BaseForm.CreateFont2(12 - i * 4, FontStyle.Regular, null, false);
						titleHeight = (int)Math.Ceiling(graphics.MeasureString(title, titleFont, contentWidth).Height) + 2;
						if (titleHeight < defaultHeight)
						{
							titleHeight = defaultHeight;
						}

						if (titleHeight <= listControlHeight)
						{
							break;
						}
						titleHeight = listControlHeight;
					}
				}

				Label title_label = new Label
				{
					Text = title,
					Font = titleFont,
					ForeColor = Platform.AppStyle.TitleForeground,
					BackColor = Platform.AppStyle.TitleBackground,
					TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
					Height = titleHeight,
					Dock = DockStyle.Top
				};
				Controls.Add(title_label);
			}

			this.ControlBox = false;
			this.ShowInTaskbar = false;
			this.FormBorderStyle = FormBorderStyle.None;

			m_dataSource = buttons.Select(b => new ModalMessageBoxButton(b)).ToList();
			int itemsCount = m_dataSource.Count;

			if (!String.IsNullOrEmpty(cancel))
			{
				Label cancelBox = new Label
					{
						Text = cancel,
						Font = GetItemFont(),
						ForeColor = Platform.AppStyle.ListForeground,
						BackColor = Platform.AppStyle.ListBackground,
						TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
						Height = m_itemHeight,
						Dock = DockStyle.Bottom
					};
				Controls.Add(cancelBox);

				cancelBox.Click += new EventHandler(cancelBox_Click);

				// The cancel label takes one row of form height, like a list item.
				itemsCount++;
				m_hasCancel = true;
			}

			// For a 640-high working area, a 40-high title and 60-high rows, at most (640-40)/60 =
			// 10 rows fit. With four buttons plus cancel, Height = 40 + 5*60 = 340. Math.Max keeps
			// at least one row.
			int maxItemsVisible = Math.Max(1, (workArea.Height - titleHeight) / m_itemHeight);
			Height = titleHeight + m_itemHeight * Math.Min(maxItemsVisible, itemsCount);

			StartPosition = FormStartPosition.Manual;
			Location = new Point((workArea.Left + (workArea.Width - Width) / 2), workArea.Y + ((workArea.Height - Height) / 2));

			m_uiList.ObjectConnector = m_dataSource;
			m_uiList.ReloadData();

			// The overlay is created only when the parent has a non-zero client size, so m_overlay
			// can stay null.
			if (parent.ClientRectangle.Width > 0 && parent.ClientRectangle.Height > 0)
			{
				m_overlay = new Renvaren.Controls.MessageBox.OverlayForm(parent, true);
				parent.Controls.Add(m_overlay);
				m_overlay.Show();
				m_overlay.BringToFront();
			}
		}
		#endregion Constructors 

		#region Properties (1) 

		public int? SelectedIndex { get; private set; }

		#endregion Properties 

		#region Methods (9) 

		protected override bool ProcessDialogKey(Keys keyData)
		{
			// Escape closes the form only when a cancel option exists.
			if (m_hasCancel && Control.ModifierKeys == 0 && keyData == Keys.Escape)
			{
				CloseDialogWithResult(null);
				return true;
			}

			var now = DateTime.UtcNow;
			// Keys pressed within one second of each other build up one search string. A longer
			// gap starts a new search.
			if (!String.IsNullOrEmpty(m_searchText))
			{
				if ((now - m_searchDate).TotalMilliseconds > 1000)
				{
					m_searchText = null;
				}
			}
			KeysConverter converter = new KeysConverter();
			m_searchText += converter.ConvertToString(keyData);

			if (!String.IsNullOrEmpty(m_searchText))
			{
				var itemSource = m_dataSource;
				if (itemSource != null)
				{
					var i = 0;
					// The first caption in list order that matches wins, and i follows the list
					// row index.
					foreach (var caption in itemSource)
					{

						var cap = caption.Label;

						if (!String.IsNullOrEmpty(cap) && cap.StartsWith(m_searchText, StringComparison.CurrentCultureIgnoreCase))
						{
							m_uiList.SelectedIndex = i;
							break;
						}
						i++;
					}
				}
			}

			// Updated on every key, so the one-second gap is measured from the last key press.
			m_searchDate = now;

			return base.ProcessDialogKey(keyData);
		}

		private void cancelBox_Click(object sender, EventArgs e)
		{
			CloseDialogWithResult(null);
		}

		private void InitializeList()
		{
			m_uiList = new UIAdvancedList
			{
				FilterVisible = false,
				Dock = DockStyle.Fill
			};
			Controls.Add(m_uiList);

			m_uiList.BackColor = Platform.AppStyle.ListBackground;
			var texTemplate = CreateTemplate(Platform.AppStyle.ListBackground, Platform.AppStyle.ListForeground);
			m_uiList.Templates.Add(texTemplate);
			var selTemplate = CreateTemplate(Platform.AppStyle.ListSelBackground, Platform.AppStyle.ListSelForeground);
			m_uiList.Templates.Add(selTemplate);
			// Points at the second template added above, used to draw the selected row.
			m_uiList.SelectedTemplateIndex = 1;

			m_uiList.RowClick += new EventHandler<UIAdvancedList.RowClickEventArgs>(m_uiList_RowClick);
		}

		private UIRowTemplate CreateTemplate(Color backColor, Color foreColor)
		{
			UIRowTemplate res = new UIRowTemplate(320, m_itemHeight) { Name = "zzz" + backColor, BackColor = backColor, SeparatorColor = Platform.AppStyle.ListSeparator };
			UILabelCell label = new UILabelCell
			{
				Layout = new Renvaren.UIElements.ElementLayout(Renvaren.UIElements.HAlignment.Stretch, Renvaren.UIElements.VAlignment.Stretch, 0, 0, 0, 0, res.Width, res.Height),
				TextAlignment = Alignment.Left,
				Font = GetItemFont()
			};
			// Binds to the Label property of each ModalMessageBoxButton in the data source.
			label.DataBind("Label", false);
			label.Name = "k" + backColor;
			label.ForeColor = foreColor;
			res.Children.Add(label);
			return res;
		}

		static Font GetItemFont()
		{
			return BaseForm.CreateFont2(12, FontStyle.Regular, null, false);
		}

		private void m_uiList_RowClick(object sender, UIAdvancedList.RowClickEventArgs e)
		{
			var index = e.Row;
			CloseDialogWithResult(index);
		}

		private void CloseDialogWithResult(int? index)
		{
			DisposeOverlay();

			// DialogResult is OK even for cancel, so callers tell cancel apart by a null
			// SelectedIndex.
			SelectedIndex = index;
			this.DialogResult = DialogResult.OK;
		}

		private void DisposeOverlay()
		{
			if (m_overlay != null)
			{
				m_overlay.Dispose();
				// Clearing the field lets closing and Dispose both call this without disposing
				// twice.
				m_overlay = null;
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				DisposeOverlay();
			}
			base.Dispose(disposing);
		}

		#endregion Methods 
	}


	/// <summary>
	/// Wraps one caption so that the list template can bind to its Label property.
	/// </summary>
	public class ModalMessageBoxButton
	{
		public ModalMessageBoxButton(string label)
		{
			this.Label = label;
		}

		public string Label { get; private set; }
	}
}
