/*
 * Shows a detail-view row's value as a flow of clickable text elements, one per bound list item,
 * per delegate value or for the single value, or as segmented buttons when the style and options
 * allow it. Setting Value rebuilds the elements through UpdateElements, which lays them out in
 * rows within the available width; DrawItemTextArea paints them and OnClick hit-tests the mouse
 * against them. A click outside the elements either calls the Handler or opens a drop-down
 * ListView popup on the top-level control, which stays registered as a message filter until
 * EndEdit. While m_listView is non-null the popup counts as open, and m_selectedItem marks the one
 * element armed for deletion.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.ComponentModel;
using System.Reflection;
using System.Linq;

using Renvaren.Controls.AdvancedList;
using Renvaren.Controls.DetailView;

namespace Renvaren.UI.WindowsMobile
{
	internal class ItemHyperlink : DetailViewEx.ItemLinkEx, IDetailItemInlineLink, IDetailItemLink, IDetailItem, IMessageFilter, ISelectableItem, ISegmentControlContainer {

		/// <summary>
		/// Local multiselect flag; when true it wins over whatever the Handler reports.
		/// </summary>
		private bool _isMultiSelect;

		public bool AllowSegmentedControl
		{
			get;
			set;
		}

		private DetailViewItemStyle<Color> m_style;
		private ListView m_listView;
		/// <summary>
		/// Set by UpdatePopupPosition when the popup had to be placed above the item;
		/// PreFilterMessage uses it to decide which side of the list the item's own area lies on.
		/// </summary>
		private bool m_isPopupAtTop;
		/// <summary>
		/// Data of the element clicked once while the popup is open; it is drawn red with an X, and
		/// a second click or Back/Delete removes it. UpdateElements and EndEdit reset it to null.
		/// </summary>
		private object m_selectedItem;
		/// <summary>
		/// Non-null only after InternalSetStyle chose segment mode; Click, GetMinimumHeight and
		/// DrawItemTextArea then take their segment branches.
		/// </summary>
		private KeyValuePair<string, string>[] _segmentedButtonsOptions;

		public bool IsMultiselect
		{
			get
			{
				//non-empty hidden implementor has higher priority
				if (_isMultiSelect)
					return true;
				// A Handler that does not implement IDetailViewItemDelegate4, or a null Handler,
				// yields false.
				return (Handler as IDetailViewItemDelegate4)?.IsMultiselect ?? false;
			}
			set
			{
				if (this._isMultiSelect != value)
					this._isMultiSelect = value;
			}
		}

		public IDetailViewItemDelegate Handler { get; set; }
		public IDetailViewItemStyle ItemStyle
		{
			get { return this.m_style; }
			set {
				// The incoming style is converted to the platform form; the getter returns that
				// converted copy.
				this.InternalSetStyle(value.ToPlatformStyle());
			}
		}

		private void InternalSetStyle(DetailViewItemStyle<Color> style)
		{
			this.m_style = style;
			this.ApplyStyle(this.m_style);
			// The style's weight value is cast straight to FontStyle, so Underline can be OR-ed in
			// below.
			FontStyle fontStyle = (FontStyle)style.EditorFontWeight;
			var segmentedButtonsOptions = (this.Handler as IDetailViewItemDelegate3)?.GetOptions();
			// Segment mode needs both AllowSegmentedControl and ItemSegmentButton's approval of
			// the Handler's options; the options are kept for drawing and clicking.
			if (this.AllowSegmentedControl && ItemSegmentButton.ShowAsSegmentControl(segmentedButtonsOptions, style))
			{
				this.ShowAsSegmentButtons = true;
				this._segmentedButtonsOptions = segmentedButtonsOptions;
			}
			else
				fontStyle |= FontStyle.Underline;

			this.TextForeColor = (Color)style.LinkColor;
			// The base size is 13 plus the relative size, so a RelativeTextFontSize of -2 gives an
			// 11 point font.
			this.TextFont = DetailViewEx.GetFont(13 + style.RelativeTextFontSize, fontStyle, style.EditorFontName);
		}

		public bool WrapText { get; set; }
		public bool IsMultiline
		{
			get { return this.WordWrap; }
			set {
				this.WordWrap = value;
				MultiLine = value;
			}
		}

		public bool QuickChange { get; set; }

		public ItemHyperlink()
		{
			this.QuickChange = true;
		}

		protected override string FormatValue(object value)
		{
			if (Handler != null)
				return Handler.FormatValue(value);
			return value == null ? null : value.ToString();
		}

		#region Editor implementaton
		public override object Value
		{
			get
			{
				return base.Value;
			}
			set
			{
				// Must be computed before base.Value changes. Assigning the same IBindingList
				// instance again is treated as "its contents changed", and OnChanged is raised for
				// it explicitly below.
				bool isSameListUpdated = base.Value == value && value is IBindingList;

				base.Value = value;
				// Segment buttons read the value at paint time, so a repaint is enough; the link
				// form needs its elements rebuilt.
				if (this.ShowAsSegmentButtons)
					this.Parent.Invalidate();
				else
				{
					UpdateText();
					UpdateElements();
				}

				if (isSameListUpdated)
					OnChanged(this, new Renvaren.Controls.DetailView.ItemEventArgs(this, this.Index, this.Name));
			}
		}

		protected override void DrawLink(Graphics g, Rectangle r)
		{

			if (!this.ShowAsSegmentButtons)
			{
				// A closed popup-capable item gets the chevron; an open popup or an item without
				// PopupOpened subscribers gets the "more" image.
				if (m_listView == null && PopupOpened != null)
				{
					DrawDropDownIndicator(g, r, m_style != null ? (Color)m_style.EditorForegroundColor : GetTextForeColor());
				}
				else
				{
					int onatFill = (int)Platform.AppStyle.FormItemForeground;
					var prov = BaseForm.ImageProvider;
					// The second image name is tried only when the first is not found.
					var bmp = prov.GetImage("DetailView.More.png", onatFill) ?? prov.GetImage("Tabs.More-.png", onatFill);
					g.DrawImage(bmp, r.X + (r.Width - bmp.Width) / 2, r.Y + (r.Height - bmp.Height) / 2);
				}
			}
		}

		protected override void DrawItemLabelArea(Graphics gr, Rectangle labelBounds)
		{
			this.DrawAsteriskLabel(gr, ref labelBounds);
			base.DrawItemLabelArea(gr, labelBounds);
		}

		/// <summary>
		/// Draws a V chevron as two 2-pixel lines. The square side is the inset width, e.g. a 30x30
		/// rect shrinks to 22x22, is moved up 3 pixels, and the lines run from (Left, Top+11) down
		/// to (Left+11, Bottom) and up to (Right, Top+11).
		/// </summary>
		public static void DrawDropDownIndicator(Graphics g, Rectangle r, Color color)
		{
			r.Inflate(-4, -4);
			int sz = r.Width;
			r.Y += (r.Height - sz) / 2 - 3;
			r.Height = sz;

			int dx = r.Height / 2;
			int cx = r.Width / 2;

			using (Pen pen = new Pen(color, 2.0f))
			{
				var oldMode = g.SmoothingMode;
				g.SmoothingMode = SmoothingMode.AntiAlias;
				pen.EndCap = System.Drawing.Drawing2D.LineCap.Square;
				pen.StartCap = System.Drawing.Drawing2D.LineCap.Square;
				g.DrawLine(pen, r.Left, r.Top + dx, r.Left + cx, r.Bottom);
				g.DrawLine(pen, r.Left + cx, r.Bottom, r.Right, r.Top + dx);
				g.SmoothingMode = oldMode;
			}
		}

		#endregion

		#region Click & MC list

		/// <summary>
		/// Setting a non-empty text first guarantees the second assignment is a real change even
		/// when Text is already empty.
		/// </summary>
		public void UpdateText()
		{
			this.Text = "a";
			this.Text = String.Empty;
		}
		/// <summary>
		/// Decides from the mouse position whether the click hit an element, the empty text area or
		/// the link part, then calls the Handler, arms or deletes an element, or toggles the popup.
		/// </summary>
		protected override void OnClick(int yOffset, int parentWidth, bool useClickVisualize)
		{
			if (!QuickChange && !this.IsEnabled)
				return;

			Point p = Control.MousePosition;
			p = this.Parent.PointToClient(p);
			Rectangle linkRect = GetActivePartBoundsLink(yOffset);
			// Anything left of the link area counts as text; everything else is the "more" button.
			bool onLinkText = p.X < linkRect.Left;
			bool onMoreButton = !onLinkText;
			base.OnClick(yOffset, parentWidth, useClickVisualize);
			if (this.Handler != null)
			{
				bool enabled = Enabled && ((DetailViewEx)Parent).IsEnabled;
				// rr covers the text plus the link area, inset by one pixel, and is the origin
				// that element coordinates are relative to.
				Rectangle rr = this.GetActivePartBounds(yOffset);
				rr.X += 1;
				rr.Width += linkRect.Width - 2;
				rr.Height -= 1;

				if (onLinkText && m_elements != null)
				{
					foreach (LinkElement elem in m_elements)
					{
						Rectangle r = new Rectangle(elem.X, elem.Y, elem.ActualWidth, elem.Height);
						r.X += rr.X;
						r.Y += rr.Y;
						if (r.Contains(p))
						{
							if (m_listView != null)
							{
								// In popup mode the first click on an element only selects it;
								// clicking it again while selected deletes it.
								if (m_selectedItem != elem.Data)
								{
									m_selectedItem = elem.Data;
									Parent.Invalidate(r);
								}
								else
								{
									DeleteSelectedElement(elem.Data);
									BeginEdit(r);
								}
							}
							else
								Handler.OnClick(elem.Data, true);
							return;
						}
					}
					// A click in the text area that misses every element is handled like a click
					// on the link part.
					onLinkText = false;
				}

				if (!onLinkText && enabled && !this.ShowAsSegmentButtons)
				{
					// With popup subscribers, a click opens the popup, or closes it if open; a
					// click on the button also notifies the Handler after closing.
					if (PopupOpened != null)
					{
						//multiple click on control brings popup back again
						if (m_listView == null)
							BeginEdit(rr);
						else
						{
							EndEdit();

							//close if clicked on MoreButton
							if (onMoreButton)
								OnMoreButtonClicked();

						}
					}
					else
						OnMoreButtonClicked();
				}
			}
		}

		/// <summary>
		/// Removes one element by the first route that applies: from the bound IBindingList,
		/// through the IDetailViewItemDelegate3 for string values, or by clearing the whole Value.
		/// </summary>
		private void DeleteSelectedElement(object selection)
		{
			m_selectedItem = null;
			var blist = this.Value as IBindingList;
			if (blist != null)
			{
				blist.Remove(selection);
			}
			else
			{
				string s = selection as string;
				var d3 = this.Handler as IDetailViewItemDelegate3;
				if (s != null && d3 != null)
				{
					d3.Remove(s, m_listView);
				}
				else
					Value = null;
			}
		}

		protected override void Click(int yOffset, int parentWidth)
		{
			if (!this.IsItemAndParentEnabled() || !QuickChange)
				return;
			if (this._segmentedButtonsOptions != null)
			{
				var rr = this.GetActivePartBounds(yOffset);
				// The option count and the vertical-layout flag let the segment helper map the
				// click to a button index.
				ItemSegmentButton.OnSegmentClick(this, this._segmentedButtonsOptions.Length, this.m_style?.SegmentedButtonsLayout == SegmentedButtonsLayout.Vertical, rr);
			}
			else
				base.Click(yOffset, parentWidth);
		}

		/// <summary>
		/// Acts like a click on the first element, with the same true flag that element clicks
		/// pass.
		/// </summary>
		public void PerformTextClick()
		{
			if (m_elements != null && m_elements.Count > 0 && Handler != null)
			{
				Handler.OnClick(m_elements[0].Data, true);
			}
		}

		private void OnMoreButtonClicked()
		{
			// The whole Value goes to the Handler with false, unlike element clicks, which pass
			// one element's Data with true.
			this.Handler.OnClick(this.Value, false);
		}

		/// <summary>
		/// Converts the item rect to top-level client coordinates and places the list below it, 300
		/// scaled units high. If that overflows, it flips above: with item bottom 500 and client
		/// height 600, 500 + 300 &gt; 600, so Y becomes 500 - 300 - MinHeight. A negative Y is
		/// clamped to 0.
		/// </summary>
		private void UpdatePopupPosition(Rectangle itemRect)
		{
			if (m_listView != null)
			{
				// With right-aligned labels the popup is stretched left to start at the label.
				if (this.LabelAlignment == HorizontalAlignment.Right)
				{
					Rectangle labelRect = GetLabelBounds(0);
					itemRect.Width = itemRect.Right - labelRect.X;
					itemRect.X = labelRect.X;
				}
				Control top = Parent.TopLevelControl;
				Rectangle r = Parent.RectangleToScreen(itemRect);
				itemRect = top.RectangleToClient(r);
				Rectangle rList = itemRect;
				rList.Y = itemRect.Bottom;
				rList.Height = BaseForm.ScaleCoord(300);
				int maxHeight = top.ClientRectangle.Height;
				if (rList.Bottom > maxHeight)
				{
					m_isPopupAtTop = true;
					rList.Y = itemRect.Bottom - rList.Height - DetailItem.MinHeight;
				}
				else
					m_isPopupAtTop = false;
				if (rList.Y < 0)
				{
					rList.Y = 0;
					rList.Height = Math.Min(rList.Height, maxHeight);
				}
				m_listView.Parent = top;
				m_listView.Bounds = rList;
			}
		}

		/// <summary>
		/// Opens at most one popup. PopupOpened is raised with IsOpen true after positioning and
		/// before Show, so subscribers fill the list before it appears. The message filter is added
		/// last so outside clicks are watched only while the list exists.
		/// </summary>
		private void BeginEdit(Rectangle itemRect)
		{
			if (m_listView != null || this.Parent.TopLevelControl == null)
				return;

			m_listView = new ListView();
			m_listView.AlwaysShowFilter = true;
			m_listView.Form = ((DetailViewEx)Parent).Form;
			m_listView.BorderStyle = BorderStyle.FixedSingle;
			m_listView.FilterChanged += m_listView_FilterChanged;
			m_listView.AdvancedList.KeyDown += SearchPanel_KeyDown;

			if (IsMultiselect)
				m_listView.TemplateSelector += TemplateMultiselectSelector;
			
			UpdatePopupPosition(itemRect);

			LinkItemPopupArgs args = new LinkItemPopupArgs();
			args.ListView = m_listView;
			args.IsOpen = true;
			PopupOpened(this, args);

			m_listView.Show();
			m_listView.BringToFront();
			m_listView.Focus();
			Application.AddMessageFilter(this);
			// Set condition to prevent popup close on keyboard show/hide
			PopupList.OpenPopupHandle = m_listView.AdvancedList.Handle;
		}

        /// <summary>
        /// An IsSelected bool property on the row data overrides the selected flag the list passes
        /// in; other data keeps that flag.
        /// </summary>
        private int TemplateMultiselectSelector(object sender, object data, bool selected, IList<ListViewCell> cellStyles)
        {
			if (data != null)
			{
				var isSelectedValue = GetItemProperty(data, "IsSelected");
				if (isSelectedValue is bool)
				{
					var sel = (bool)isSelectedValue;
					selected = sel;
				}
			}

			if (!selected)
				return m_listView.TemplateIndex;
            
			return m_listView.SelectedTemplateIndex;
        }

		/// <summary>
		/// Returns the item itself when the name is empty or the property does not exist, so
		/// callers must check the result's type.
		/// </summary>
		private static object GetItemProperty(object item,string propertyName)
		{
			object value = item;
			if (item != null && !string.IsNullOrEmpty(propertyName))
			{
				PropertyInfo prop = item.GetType().GetProperty(propertyName);
				if (prop != null)
					value = prop.GetValue(item);
			}
			return value;
		}

		private void SearchPanel_KeyDown(object sender, KeyEventArgs e)
		{
			if (m_listView != null)
			{
				// The first Escape clears a non-empty filter; only an Escape on an empty filter
				// closes the popup.
				if (e.KeyData == Keys.Escape)
				{
					if (!String.IsNullOrEmpty(m_listView.FilterText))
					{
						m_listView.SetFilterText(String.Empty, true);
					}
					else
						EndEdit();
				}
				else if (e.KeyData == Keys.Back || e.KeyData == Keys.Delete)
				{
					// With an empty filter, the first Back/Delete arms the last element and the
					// next one deletes it.
					if (String.IsNullOrEmpty(m_listView.FilterText) && m_elements != null && m_elements.Count > 0)
					{
						if (m_selectedItem != null)
							DeleteSelectedElement(m_selectedItem);
						else
							m_selectedItem = m_elements.Last().Data;
						Parent.Invalidate();
					}
				}        			
			}
		}

		/// <summary>
		/// Relays the filter text to TextChanged; EnterPressed is set when the filter lost focus. A
		/// subscriber may rewrite args.Text, which is then pushed back into the filter; m_listView
		/// is rechecked because the subscriber may have closed the popup.
		/// </summary>
		private void m_listView_FilterChanged(object sender, FilterChangedEventArgs e)
		{
			if (this.TextChanged != null)
			{
				var text = m_listView.FilterText;
				LinkItemTextChangedArgs args = new LinkItemTextChangedArgs();
				args.ListView = m_listView;
				args.EnterPressed = e.Kind == FilterChangeKind.LeaveFocus;
				args.Text = text;
				this.TextChanged(this, args);

				if (text != args.Text && m_listView != null)
					m_listView.SetFilterText(args.Text, false);
			}
		}

		#region IMessageFilter Members
		/// <summary>
		/// Watches application messages only while the popup is open; returning true swallows the
		/// message after closing the popup.
		/// </summary>
		public bool PreFilterMessage(ref Message m)
		{
			if (m_listView == null)
				return false;

			Point p;
			Control c;
			Rectangle vr;
			if (m.Msg == 513 || m.Msg == 516 || m.Msg == 519 || m.Msg == 161 || m.Msg == 164 || m.Msg == 167)
			{
				// The low and high 16 bits of LParam are the point in the target window's client
				// space; it is mapped to screen and then to the list's client space.
				p = new Point(m.LParam.ToInt32() & 0xFFFF, m.LParam.ToInt32() >> 16);
				c = Control.FromHandle(m.HWnd);
				if (c != null)
					p = c.PointToScreen(p);
				p = m_listView.PointToClient(p);
				vr = m_listView.ClientRectangle;
				// The hit area grows by one item height toward the item, above the list or below
				// it when the popup is on top, so clicks on the item itself reach OnClick instead
				// of closing the popup.
				int d = this.GetMinimumHeight();
				if (!m_isPopupAtTop)
					vr.Y -= d;
				vr.Height += d;
				if (!vr.Contains(p.X, p.Y))
				{
					this.EndEdit();
					return true;
				}
			}
			else if (m.Msg == 0x100)
			{
				// For this message WParam is read as a key code; the listed keys close the popup.
				var key = (Keys)(int)m.WParam;
				if (key == Keys.Escape || key == Keys.Tab || key == (Keys.LButton | Keys.Back | Keys.Shift))
				{
					this.EndEdit();
					return true;
				}
			}
			return false;
		}

		#endregion

		public void ClosePopup()
		{
			EndEdit();
		}

		/// <summary>
		/// Raises PopupOpened with IsOpen false while the list still exists, then detaches filter
		/// and handlers, hides and detaches the list, returns focus to the parent and disposes the
		/// list. The global popup handle and the armed element are reset last.
		/// </summary>
		private void EndEdit()
		{
			if (m_listView != null)
			{
				LinkItemPopupArgs args = new LinkItemPopupArgs();
				args.ListView = m_listView;
				args.IsOpen = false;
				PopupOpened(this, args);

				Application.RemoveMessageFilter(this);
				m_listView.FilterChanged -= m_listView_FilterChanged;
				m_listView.AdvancedList.SearchPanel.KeyDown -= SearchPanel_KeyDown;
				m_listView.TemplateSelector -= TemplateMultiselectSelector;
				m_listView.Capture = false;
				// Off the window before the field takes the focus back: Mono gave the removed list's focus to the window's next control (the form beside).
				m_listView.Hide();
				m_listView.Parent = null;
				if (this.Parent != null)
				{
					this.Parent.Focus();
					this.Parent.Invalidate();
				}
				m_listView.Dispose();
				m_listView.Tag = null;
				m_listView = null;
				PopupList.OpenPopupHandle = IntPtr.Zero;
				m_selectedItem = null;
			}
		}

		public event EventHandler<LinkItemTextChangedArgs> TextChanged;

		public event EventHandler<LinkItemPopupArgs> PopupOpened;

		#endregion

		#region IDetailItem + IListElement Members

		string IDetailItem.Label
		{
			get
			{
				return this.Label;
			}
			set
			{
				this.Label = value;
				// The label's width affects the layout, so it is recomputed.
				this.Layout();
			}
		}

		public bool IsVisible
		{
			get { return base.Visible; }
			set { this.SetVisible(value); }
		}

		public bool Validate
		{
			get { return this.GetValidate(); }
			set { this.SetValidate(value); }
		}

		public bool IsEnabled
		{
			get { return this.Enabled; }
			set {
				this.Enabled = value;
				// Refreshes the text so the row redraws in its enabled or disabled look.
				this.UpdateText();
			}
		}

		public bool IsNullable { get; set; }

		#endregion

		/// <summary>
		/// Added to each measured element's width and height.
		/// </summary>
		const int Padding = 4;
		/// <summary>
		/// Width used by the last layout; TryUpdateElements lays out again when the available width
		/// differs.
		/// </summary>
		private int m_lastUpdateWidth;
		private List<LinkElement> m_elements;

		/// <summary>
		/// Vertical segments get 5/6 of a row each, e.g. 3 options with MinHeight 30 give 75; one
		/// option or a horizontal layout gives MinHeight. Otherwise the result is the larger of
		/// MinHeight and the height of the laid-out elements.
		/// </summary>
		protected override int GetMinimumHeight()
		{
			int minHeight = DetailItem.MinHeight;
			if (this._segmentedButtonsOptions != null)
			{
				if (m_style?.SegmentedButtonsLayout != SegmentedButtonsLayout.Vertical || _segmentedButtonsOptions.Length <= 1)
					return DetailItem.MinHeight;
				return _segmentedButtonsOptions.Length * DetailItem.MinHeight * 5 / 6;
			}

			int height = ElementHeight;
			if (minHeight < height)
				minHeight = height;
			return minHeight;
		}

		private int ElementHeight
		{
			get
			{
				// May rebuild the elements as a side effect. The last element lies in the lowest
				// row, so its bottom is the total height.
				TryUpdateElements();
				if (m_elements != null && m_elements.Count > 0)
				{
					var el = m_elements[m_elements.Count - 1];
					return el.Y + el.Height;
				}
				return 0;
			}
		}

		protected override void DrawItemTextArea(Graphics gr, ref Rectangle textBounds)
		{
			if (this._segmentedButtonsOptions != null)
			{
				ItemSegmentButton.DrawSegmentControl(this, this._segmentedButtonsOptions, gr, ref textBounds);
				return;
			}
			
			StringFormatFlags sff = StringFormatFlags.NoWrap;
			StringTrimming st = StringTrimming.EllipsisCharacter;
			// Wrapping turns off no-wrap and ellipsis trimming.
			if (base.WordWrap)
			{
				sff = StringFormatFlags.FitBlackBox;
				st = StringTrimming.None;
			}

			Brush forebrush = this.GetTextForeBrush();

			using (SolidBrush redbrush = new SolidBrush(Color.Red))
			using (StringFormat sf = new StringFormat { Trimming = st, FormatFlags = sff, LineAlignment = StringAlignment.Center })
			{
				Point offset = textBounds.Location;
				int elHeight = this.ElementHeight;
				// Elements shorter than the bounds are centered vertically.
				if (textBounds.Height > elHeight)
					offset.Y += (textBounds.Height - elHeight) / 2;

				if (m_elements != null && m_elements.Count > 0)
				{
					foreach (LinkElement el in m_elements)
					{
						const int pad = 2;
						bool isSelected = el.Data == m_selectedItem;

						Brush background = forebrush;
						Rectangle r = new Rectangle(offset.X + el.X + pad, offset.Y + el.Y + pad, el.ActualWidth - pad * 2, el.Height);
						int textColor = el.Color;
						// An element colour of 0 means "not set" and falls back to the default
						// foreground, assumed to be a SolidBrush.
						if (textColor == 0)
							textColor = ((SolidBrush)forebrush).Color.ToArgb();
						object elImage = el.Image;

						//Xclicked
						if (isSelected)
						{
							textColor = redbrush.Color.ToArgb();
							background = redbrush;
							const int xWidth = 8;
							var xRect = r;
							xRect.X = r.Right - xWidth;
							xRect.Width = 20;
							gr.DrawString("X", TextFont, background, xRect, sf);
						}
						else if (elImage != null)
						{
							//draw icon
							Rectangle iconRect = r;
							const int iconPad = 3;
							// The icon is a square of the row height minus 3 pixels on each side,
							// and the text moves right by that width.
							int iconwidth = iconRect.Height - 2 * iconPad;
							iconRect.Y += iconPad;
							iconRect.Height = iconwidth;
							iconRect.Width = iconwidth;

							r.X += iconwidth;
							r.Width -= iconwidth;

							var bmp = ConvertBitmap(elImage, textColor);
							if (bmp != null)
								DrawBitmapCenter(gr, iconRect, bmp);

						}

						//draw text
						using (SolidBrush txtColorBrush = new SolidBrush(Color.FromArgb(textColor)))
							gr.DrawString(el.Text, TextFont, txtColorBrush, r, sf);
					}
				}
				else if (this.Handler != null)
				{
					// With no elements, the Handler's text for a null value is drawn as a
					// placeholder, if it returns one.
					string val = Handler.FormatValue(null);
					if (!String.IsNullOrEmpty(val))
						gr.DrawString(val, TextFont, forebrush, textBounds, sf);
				}
			}
			// Repositioning on every paint keeps an open popup attached to the item when it moves.
			this.UpdatePopupPosition(textBounds);
			this.DrawFocusRectangle(gr, ref textBounds);
		}

		/// <summary>
		/// A Bitmap is used as is; a string is read as an image name and loaded tinted with the
		/// given colour; anything else gives null.
		/// </summary>
		private static Bitmap ConvertBitmap(object value, int colorize)
		{
			Bitmap bmp = value as Bitmap;
			if (bmp == null)
			{
				string val = value as string;
				if (val != null)
				{
					bmp=BaseForm.ImageProvider.GetImage(val, colorize);
				}
			}
			return bmp;
		}

		/// <summary>
		/// Centers the image in rr. On an axis where it is larger than rr, it starts at rr's edge
		/// and is scaled to rr's size: a 24x16 image in 20x20 is drawn 20 wide at dx 0 and 16 high
		/// at dy 2.
		/// </summary>
		private static void DrawBitmapCenter(Graphics graphics, Rectangle rr, Image bmp)
		{
			int dx = (rr.Width - bmp.Width) / 2;
			int dy = (rr.Height - bmp.Height) / 2;
			int bw = bmp.Width;
			int bh = bmp.Height;
			if (dx < 0)
			{
				dx = 0;
				bw = rr.Width;
			}
			if (dy < 0)
			{
				dy = 0;
				bh = rr.Height;
			}

			var oldMode = graphics.InterpolationMode;
			try
			{
				graphics.InterpolationMode = InterpolationMode.HighQualityBilinear;

				using (var ia = new ImageAttributes())
				{
					Rectangle dr = new Rectangle(rr.X + dx, rr.Y + dy, bw, bh);
					graphics.DrawImage(bmp, dr, 0, 0, bmp.Width, bmp.Height, GraphicsUnit.Pixel, ia);
				}

			}
			finally
			{
				graphics.InterpolationMode = oldMode;
			}
		}

		private void TryUpdateElements()
		{
			if (m_elements == null || m_lastUpdateWidth != CalculateAvailableWidth())
				UpdateElements();
		}
		
		/// <summary>
		/// Needs Parent to create a Graphics for measuring. A null Value leaves an empty list.
		/// </summary>
		private void UpdateElements()
		{
			if (this.Parent == null)
				return;

			m_selectedItem = null;
			m_elements = new List<LinkElement>();
			object val = Value;
			if (val != null)
			{
				IBindingList list = val as IBindingList;
				if (list != null)
				{
					foreach (object o in list)
					{
						m_elements.Add(new LinkElement { Data = o });
					}
				}
				else
				{
					IDetailViewItemDelegate3 d3 = this.Handler as IDetailViewItemDelegate3;
					if (d3 != null)
					{
						foreach (var o in d3.GetItemValues())
						{
							m_elements.Add(new LinkElement { Data = o });
						}
					}
					else
					{
						//singleValue
						m_elements.Add(new LinkElement { Data = val });
					}
				}

				// Elements flow left to right and wrap when a non-empty row would exceed maxWidth.
				// An element wider than a row is capped to maxWidth through ActualWidth.
				int maxWidth = m_lastUpdateWidth = CalculateAvailableWidth();
				int width = 0;
				int top = 0;
				IDetailViewItemDelegate2 d2 = this.Handler as IDetailViewItemDelegate2;
				using (Graphics gr = this.Parent.CreateGraphics())
				{
					//integral layout
					var horizontalAlign = ContentAlignment.MiddleLeft;
					if (this.ItemStyle != null)
						horizontalAlign = this.ItemStyle.EditorHorizontalAlignment;

					// Under right-to-left, left and right alignment swap; centering is unchanged.
					if (Platform.IsRightToLeft)
					{
						if (horizontalAlign == ContentAlignment.MiddleLeft)
							horizontalAlign = ContentAlignment.MiddleRight;
						else if (horizontalAlign == ContentAlignment.MiddleRight)
							horizontalAlign = ContentAlignment.MiddleLeft;
					}
					
					
					int rowStart = 0;
					//first element in row has height of line
					for (int i = 0; i < m_elements.Count; i++)
					{
						LinkElement el = m_elements[i];
						var data = el.Data;

						if (Handler != null)
							el.Text = Handler.FormatValue(data);
						else
							el.Text = data?.ToString() ?? "";

						if (d2 != null)
						{
							el.Image = d2.GetImage(data);
							el.Color = d2.GetTextColor(data);
						}
						var size = MeasureTextSize(gr, TextFont, el.Text, maxWidth, WordWrap);
						el.Width = size.Width + Padding;
						el.Height = size.Height + Padding;
						if (el.Image != null)
							el.Width += el.Height;

						el.ActualWidth = Math.Min(el.Width, maxWidth);
						if (width > 0 && width + el.ActualWidth > maxWidth)
						{
							// A finished centered row is shifted by half its leftover space. With
							// maxWidth 200 and widths 80, 70, 90, the 90 wraps and the first row
							// shifts by (200 - 150) / 2 = 25.
							if (horizontalAlign == ContentAlignment.MiddleCenter)
							{
								int dx = (maxWidth - width) / 2;
								for (int ir = rowStart; ir < i; ir++)
									m_elements[ir].X += dx;
								rowStart = i;
							}

							top += el.Height;
							width = 0;
						}
						// Right alignment fills each row from the right edge, so the first element
						// sits rightmost and later ones are placed to its left.
						if (horizontalAlign == ContentAlignment.MiddleRight)
							el.X = Math.Max(0, maxWidth - el.ActualWidth - width);
						else
							el.X = width;
						el.Y = top;
						width += el.ActualWidth;
					}

					// The last row never hits the wrap branch, so it is centered here.
					if (m_elements.Count > 0 && horizontalAlign == ContentAlignment.MiddleCenter)
					{
						int dx = (maxWidth - width) / 2;
						for (int ir = rowStart; ir < m_elements.Count; ir++)
							m_elements[ir].X += dx;
					}
				}
			}
		}

		private int CalculateAvailableWidth()
		{
			// The link part's width is reserved only when the item and its parent are enabled.
			int width = GetActiveWidth() - 1 - 8;
			if (IsItemAndParentEnabled)
				width -= ItemLink.LinkWidth;
			return width;
		}

		#region ISegmentControlContainer Members

		string ISegmentControlContainer.DisplayMember {
			get
			{
				return "Value";
			}
		}

		bool ISegmentControlContainer.IsSelected(int index)
		{
			// True only when the Handler implements IDetailViewItemDelegate3 and its current
			// values contain the option's key.
			return (this.Handler as IDetailViewItemDelegate3)?.GetItemValues().Contains(this._segmentedButtonsOptions[index].Key) == true;
		}

		/// <summary>
		/// In multiselect mode, adds or removes the option's key through the Handler, which must
		/// implement IDetailViewItemDelegate3. Otherwise Value becomes the key.
		/// </summary>
		void ISegmentControlContainer.ToggleSelection(int index)
		{
			var detailDelegate=(IDetailViewItemDelegate3)Handler;
			var key = this._segmentedButtonsOptions[index].Key;

			if (IsMultiselect)
			{
				if (detailDelegate.GetItemValues().Contains(key))
					detailDelegate.Remove(key,null);
				else
					detailDelegate.Add(key);
			}
			else
			{ 
				//can be set to null, if clicked on value (for not mandatory fields)
				if (IsNullable && key.Equals(Value))
					Value = null;
				else
					Value = key;
			}
			Parent.Invalidate();
		}

		Color ISegmentControlContainer.GetTextForeColor()
		{
			return GetTextForeColor();
		}

		Color ISegmentControlContainer.GetTextBackColor()
		{
			return base.GetTextBackColor();
		}
		#endregion

		#region IDetailItem Members

		string IDetailItem.Name
		{
			get
			{
				return this.Name;
			}
			set
			{
				this.Name = value;
			}
		}

		string IDetailItem.DataMember
		{
			get
			{
				return this.DataMember;
			}
			set
			{
				this.DataMember = value;
			}
		}

		string IDetailItem.ErrorMessage
		{
			get
			{
				return this.ErrorMessage;
			}
			set
			{
				this.ErrorMessage = value;
			}
		}

		string IDetailItem.SupportingText
		{
			get
			{
				return this.SupportingText;
			}
			set
			{
				this.SupportingText = value;
			}
		}

		#endregion
	}


	/// <summary>
	/// Display and layout data for one element; X and Y are relative to the text area's origin.
	/// </summary>
	internal class LinkElement
	{
		public object Data
		{
			get;
			set;
		}
		public object Image
		{
			get;
			set;
		}
		public string Text
		{
			get;
			set;
		}
		/// <summary>
		/// ARGB value from the Handler; 0 means the default foreground is used.
		/// </summary>
		public int Color
		{
			get;
			set;
		}
		public int Width
		{
			get;
			set;
		}
		public int Height
		{
			get;
			set;
		}
		/// <summary>
		/// Width capped to the available row width; used for hit-testing and drawing, while Width
		/// keeps the measured size.
		/// </summary>
		public int ActualWidth
		{
			get;
			set;
		}
		public int X
		{
			get;
			set;
		}
		public int Y
		{
			get;
			set;
		}
	}
}
