using System;
using Renvaren.UIElements;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using Renvaren.Controls.AdvancedList;
using Renvaren.Controls.DetailView;

namespace Renvaren.UI.WindowsMobile
{
    /// <summary>
    /// Drop-down list shared by the items of one top-level control; the item currently shown is
    /// held in m_item.
    /// </summary>
    public class UIPopupList : ListView, IPopupControl
    {
        private IPopupListHost m_item;
        Size m_screenSize = new Size(0, 0);
        /// <summary>
        /// Unscaled maximum height of the list; Popup scales it and rounds it down to a whole
        /// number of rows.
        /// </summary>
        private int LIST_HEIGHT = 300;
        /// <summary>
        /// This search state belongs to the popup and is kept apart from the host item's own
        /// KeySearcher.
        /// </summary>
        KeySearcher m_search = new KeySearcher();

        private Size GetImageSize(IPopupListHost item, string formatString)
        {
            // The image name is built by formatting the first item's value member into the
            // pattern. An empty list or a missing image falls back to 40x40.
            var list = item.DataSource as IList;
            if (list != null && list.Count > 0)
            {
                object value = ItemSegmentButton.GetObjectPropertyValue(list[0], item.ValueMember);             
                var bmp = BaseForm.ImageProvider.GetImage("", string.Format(formatString, value), (int)Platform.AppStyle.ListForeground);
                if(bmp != null)
                    return bmp.Size;
            }
            return new Size(40, 40);        // when no image found...somehow defaul value
        }

        private void Initialize(IPopupListHost item, ContentAlignment align, ComboBoxImageAlignment imgStyle, string imageBasePath, int commandColor)
        {
            // Templates use unscaled units on a fixed width of 320. A text-only row is 4/3 of the
            // host's height, e.g. 45 gives 60.
            int templateMinHeight = item.UnscaledHeight;            // Non scaled!
            int imageTemplateMinHeight = (templateMinHeight * 4) / 3;
            Size imgSize = new Size(40, 40);

            int margin = 3;
            int width = 320;

            string imgBasePath = "";           
            if (!string.IsNullOrEmpty(imageBasePath))
            {
                // Slashes become dots and the option value goes into a .png name, e.g.
                // "icons/flags" becomes "icons.flags.{0}.png".
                imgBasePath = imageBasePath.Replace('/', '.') + ".{0}.png";
                imgSize = GetImageSize(item, imgBasePath);
            }
            // 0 means no color was given, so the app's link color is used.
            if (commandColor == 0)
            {
                commandColor = Platform.AppStyle.FormItemLink;
            }
            // Bit 0 of i marks the selected look and bit 1 marks a command, the same layout that
            // TemplateSelector returns.
            for (int i = 0; i < 4; ++i) // 4 templates for normal, selected, command & selected command options
            {
                bool selColor = ((i & 1) != 0);
                bool isCommand = (i > 1);

                int templateHeight = imageTemplateMinHeight;
                int[] anchorBounds = new int[]{ margin, 0, width - margin - margin, imageTemplateMinHeight };
                ListCellStyle textStyle = new ListCellStyle { FontSize = 17, ForeColor = (int)Platform.AppStyle.ListForeground, VerticalAlignment = ContentAlignment.MiddleCenter, HorizontalAlignment = isCommand ? ContentAlignment.MiddleCenter : align };
                AppColor<Color> backColor = Platform.AppStyle.ListBackground;
                if (selColor)
                {
                    backColor = Platform.AppStyle.ListSelBackground;
                    textStyle.ForeColor = (int)Platform.AppStyle.ListSelForeground;
                }
                if (isCommand)
                {
                    textStyle.ForeColor = commandColor;
                }

                int[] img = new int[]{ 0, 0, width, imgSize.Height };
                ListCellAnchor imgAnchor = ListCellAnchor.Center;

                // Side images use the taller of the image and the text height for the whole row.
                int maxHeight = Math.Max(imgSize.Height, templateMinHeight);
                switch (imgStyle)
                {
                    case ComboBoxImageAlignment.Left:
                        imgAnchor = ListCellAnchor.Left;
                        img = new int[] { 0, 0, imgSize.Width, maxHeight };
                        anchorBounds = new int[] { imgSize.Width + margin, 0, width - imgSize.Width - margin, maxHeight };
                        templateHeight = maxHeight;
                        break;
                    case ComboBoxImageAlignment.Right:
                        imgAnchor = ListCellAnchor.Right;
                        img = new int[] { width - imgSize.Width - margin, 0, imgSize.Width, maxHeight };
                        anchorBounds = new int[] { margin, 0, width - imgSize.Width - margin, maxHeight };
                        templateHeight = maxHeight;
                        break;
                    case ComboBoxImageAlignment.Bottom:
                        // Text starts below the image, so the row height is the image height plus
                        // the text height.
                        anchorBounds[1] = imgSize.Height;
                        anchorBounds[3] = templateMinHeight;
                        templateHeight = templateMinHeight + imgSize.Height;
                        textStyle.HorizontalAlignment = ContentAlignment.MiddleCenter;
                        break;
                    case ComboBoxImageAlignment.Top:
                        // The image is pushed below the text area, and the row height is the text
                        // height plus the image height.
                        img[1] = templateMinHeight;
                        templateHeight = templateMinHeight + imgSize.Height;
                        textStyle.HorizontalAlignment = ContentAlignment.MiddleCenter;
                        break;
                    case ComboBoxImageAlignment.ImageOnly:
                        templateHeight = imgSize.Height;
                        break;
                    default:
                        break;
                }
                // Each template is added before its cells, so AddCell(i, ...) refers to the
                // template just added; this relies on Popup having cleared the templates first.
                AddTemplate("", -1, width, templateHeight, (int)backColor);

                if (imgStyle != ComboBoxImageAlignment.ImageOnly)
                {
                    AddCell(i, ListCellKind.TextValue, "", false, item.DisplayMember, anchorBounds, ListCellAnchor.Center, textStyle);
                }
                if (imgStyle != ComboBoxImageAlignment.None)
                {
                    ListCellStyle imageStyle = textStyle.Clone();
                    imageStyle.VerticalAlignment = ContentAlignment.MiddleCenter;
                    imageStyle.HorizontalAlignment = ContentAlignment.MiddleCenter;
                    imageStyle.FormatString = imgBasePath;
                    AddCell(i, ListCellKind.ThemeImage, "", false, item.ValueMember, img, imgAnchor, imageStyle);
                }
                
            }

            // Picks the template per row, e.g. a selected command option returns 1 | 2 = 3.
            TemplateSelector = delegate(object list, object data, bool selected, IList<ListViewCell> cells)
            {
                int option = 0;
                if (selected)
                {
                    option |= 1;
                }
                // Commands have different color
                if ((data as ComboBoxOption)?.IsCommand ?? false)
                {
                    option |= 2;
                }
                return option;
            };
        }

        public UIPopupList(Control parent)
        {
            // The list starts hidden and attaches itself to the given parent; it stays hidden
            // until Popup is called.
            IsFilterVisible = false;            
            Visible = false;
            BorderStyle = BorderStyle.FixedSingle;            
            BackColor = Platform.AppStyle.ListBackground;            
            SelectedTemplateIndex = 1;            
            TabStop = false;
            parent.Controls.Add(this);
        }

        protected override void OnRowClick(object sender, EventArgs e)
        {
            SelectValueAndClose();
            base.OnRowClick(sender, e);
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)     // emulator didn't get shift-tab
        {
            // Tab and Shift+Tab commit the highlighted row, close the list and are consumed.
            if (keyData == Keys.Tab || keyData == (Keys.Tab | Keys.Shift))
            {
                SelectValueAndClose();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected override void OnListKeyDown(object sender, KeyEventArgs e)
        {
            base.OnKeyDown(e);

            // Escape closes the list without writing a selection back.
            if(e.KeyCode == Keys.Escape)
            {
                Close();
                return;
            }
            // Other keys search the popup's own data source by the host's display member; this
            // relies on m_item set in Popup.
            int index = m_search.HandleKey(e.KeyCode, DataSource, m_item.DisplayMember);
            if (index >= 0)
                SelectedIndex = index;
     
        }

        public void Popup(IPopupListHost item, Rectangle rc, ContentAlignment align = ContentAlignment.TopLeft, ComboBoxImageAlignment style = ComboBoxImageAlignment.None, string imageBasePath = null, int commandColor = 0)
        {          
            var templates = AdvancedList.Templates;
            Size parentSize = (this.Parent == null) ? Screen.PrimaryScreen.Bounds.Size : this.Parent.Size;

            // Templates are rebuilt only when the data source reference changes, so reopening with
            // the same source keeps the earlier alignment, image style and colors.
            if (DataSource != item.DataSource)
            {
                templates.Clear();
                Initialize(item, align, style, imageBasePath, commandColor);
                DataSource = item.DataSource;
            }
            int listHeight = BaseForm.ScaleCoord(LIST_HEIGHT);
            int fullListHeight = listHeight;
            int rowHeight = templates[0].Height;               
            // At scale 1 with 60-pixel rows, 300 / 60 allows 5 rows, so 8 options give a 300-pixel
            // list and 3 options give 180.
            int maxRows = listHeight / rowHeight; // max. possible rows in popup list
                                               
            int rows = Math.Min(AdvancedList.DataObjectCount, maxRows);  // const data source count
            fullListHeight = rows * rowHeight;       // max list height

            int height = parentSize.Height;
            if (this.Parent != null)
            {
                rc = this.Parent.RectangleToClient(rc);
                height = this.Parent.Height;
            }

            // The list opens below if it fits, otherwise above the item, and if neither fits it
            // sits at the bottom of the parent. For example, with a parent height of 480, an item
            // at 400–430 and a 180-pixel list, 610 > 480 and 220 ≥ 0, so the list starts at 220.
            if (rc.Bottom + fullListHeight > height)
            {
                if (rc.Top - fullListHeight < 0)
                {
                    rc.Y = height - fullListHeight;
                }
                else
                {
                    rc.Y = rc.Y - fullListHeight;
                }
            }
            else
            {
                rc.Y = rc.Bottom;
            }
            // opening upwards or downwards
            rc.Height = fullListHeight + 2 * BaseForm.ScaleCoord(1);   // added bottom border
            Bounds = rc;

            // The host is stored before the list is shown, because key handling, selection and
            // Close all go through it.
            m_item = item;
            m_screenSize = parentSize;

            item.IsDroppedDown = true;
            BringToFront();
            Show();
            AdvancedList.Focus();
            // The row the host already has selected is highlighted.
            SelectedIndex = item.SelectedIndex;

            // Records this list as the open popup until Close clears the handle.
            PopupList.OpenPopupHandle = this.Handle; // mark this list
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            AdvancedList.SendMouseWheel(e);
        }

        public void ResetDataSource(ItemComboBox item)
        {
            // Only the current host can detach the list; clearing DataSource forces the templates
            // to be rebuilt on the next Popup.
            if (m_item == item)
            {
                m_item = null;
                DataSource = null;
            }
        }

        /// <summary>
        /// Passes the highlighted row to the host as its selection, then closes.
        /// </summary>
        void SelectValueAndClose()
        {
            if (m_item != null && SelectedIndex >= 0)
                m_item.SelectedIndex = SelectedIndex;
            Close();
        }

        public bool DisposeOnClose { get; set; }

        public void Close()
        {
            // Clearing IsDroppedDown repaints the host's parent, and UpdateAndFocus then gives
            // that parent focus. m_item stays set, so later clicks and keys still address the same
            // host.
            if (m_item != null)
                m_item.IsDroppedDown = false;
            if (m_item != null)
                m_item.UpdateAndFocus();
            Visible = false;

            PopupList.OpenPopupHandle = IntPtr.Zero; // unmark for another popup lists
            if (DisposeOnClose)
            {
                base.Dispose();
            }
        }
    }
}
