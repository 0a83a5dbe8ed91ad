/*
 * Draws a detail-view choice item either as a segmented control or as text with a drop-down arrow,
 * and lets the user change its selection by tapping or by keys. Segment mode is chosen by
 * ItemSegmentButton.ShowAsSegmentControl from the collection data source and the style. Otherwise
 * a tap converts the item's active area to screen coordinates and opens a UIPopupList shared by
 * the whole top-level control. The popup reads the data through IPopupListHost, writes
 * SelectedIndex back, and flips IsDroppedDown, which repaints the parent. Arrow keys step the
 * selection, and other keys run an incremental prefix search through KeySearcher, which resets
 * after a pause of more than one second.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Windows.Forms;
using System.Drawing;
using Renvaren.Controls.DetailView;
using Renvaren.UIElements;

namespace Renvaren.UI.WindowsMobile
{
    public class ItemComboBoxEx : ItemComboBox, IPopupListHost, IDetailItemKeyFilter, ISelectableItem, ISegmentControlContainer
    {
        /// <summary>
        /// Cached after the first lookup in GetListControl and reused for every later drop-down of
        /// this item.
        /// </summary>
        UIPopupList m_popupList;
        /// <summary>
        /// Stays null until ItemStyle is assigned, so drawing, sizing and ShowPopup all have a
        /// fallback for a missing style.
        /// </summary>
        DetailViewItemStyle<Color> m_style;
        /// <summary>
        /// Created on the first key that is not an arrow, so the typed prefix builds up across key
        /// presses.
        /// </summary>
        KeySearcher m_search;
        /// <summary>
        /// Screen rectangle of the last drop-down, kept so RefreshDropDown can show the popup again
        /// at the same place.
        /// </summary>
        Rectangle m_dropDownBounds;

        public ItemComboBoxEx()
        {
            // Click returns early when this is false, so by default a tap opens the popup or
            // changes the segment at once.
            QuickChange = true;
        }

        public bool QuickChange
        {
            get;
            set;
        }

        public int UnscaledHeight
        {
            get
            {
                // Turns the scaled minimum height back into unscaled units and rounds up, e.g. 66
                // pixels at a scale of 1.5 gives 44; UIPopupList builds its row templates from
                // this unscaled value.
                return (int)Math.Ceiling(GetMinimumHeight() / BaseForm.ScaleCoord(1f));
            }
        }

        public IDetailViewItemStyle ItemStyle
        {
            get
            {
                return m_style;
            }
            set
            {
                // The value is converted to the platform style first, so the getter returns the
                // converted object, not the one that was assigned.
                InternalSetStyle(value.ToPlatformStyle());
            }
        }

        private void InternalSetStyle(DetailViewItemStyle<Color> style)
        {
            m_style = style;
            this.ApplyStyle(m_style);
        }

        protected virtual UIPopupList GetListControl()
        {
            // Returns null while the item has no parent or top-level control. Any UIPopupList
            // already among the top-level control's direct children is reused, so all items on a
            // form share one popup. A new one adds itself to that parent in its constructor.
            if (m_popupList == null && this.Parent != null && this.Parent.TopLevelControl != null)
            {
                Control parent = this.Parent.TopLevelControl;
                foreach (var ctrl in parent.Controls)
                {
                    if (ctrl is UIPopupList) // already created
                    {
                        m_popupList = (UIPopupList)ctrl;
                        return m_popupList;
                    }
                }
                m_popupList = new UIPopupList(parent);
            }
            return m_popupList;
        }

        protected override void DrawItemTextArea(Graphics gr, ref Rectangle textBounds)
        {
            ICollection collection = DataSource as ICollection;
            if (collection != null && ItemSegmentButton.ShowAsSegmentControl(collection, m_style))
            {
                ItemSegmentButton.DrawSegmentControl(this, collection, gr, ref textBounds);
                return;
            }
            // Works on a copy so that textBounds keeps the full area for the focus rectangle drawn
            // at the end.
            Rectangle tb = textBounds;
            bool enabled = this.IsItemAndParentEnabled();

            // the actual object value
			// the drop-down indicator takes part of the free space
            int arrowSize = BaseForm.ScaleCoord(32);
            // Room for the arrow is taken only when the item is enabled; a disabled item uses the
            // full width for text and shows no arrow. With a scale of 2 the strip is 64 pixels
            // wide.
            if (enabled)
            {
                tb.Width -= arrowSize;
            }
            this.DrawAlignmentString(gr, Text, TextFont, GetTextForeBrush(), tb, TextAlign, LineAlign, true);

            // draw drop down indicator
            if (enabled)
            {
                // Moves the copy into the strip just right of the shortened text area.
                tb.X = tb.X + tb.Width;
                tb.Width = arrowSize;

                ItemHyperlink.DrawDropDownIndicator(gr, tb, m_style != null ? m_style.EditorForegroundColor : GetTextForeColor());
            }

            // While the list is open, DrawBackground draws a frame instead, so no focus rectangle
            // is drawn.
            if (!IsDroppedDown)
            {
                ItemSegmentButton.DrawFocusRectangle(this,gr, ref textBounds);
            }
        }

        /// <summary>
        /// Returns true when the key was handled. Left/Up and Right/Down move by one and stop at
        /// the ends, yet still count as handled. Right/Down also needs an ICollection source to
        /// know the count. Any other key goes to the prefix search, and a miss returns false
        /// without repainting.
        /// </summary>
        public bool OnKeyUp(Keys key)
        {
            // Left: select previous option                
            if (key == Keys.Left || key == Keys.Up)
            {
                if (SelectedIndex > 0)
                {
                    SelectedIndex--;
                }
            }
            // Right: select next option
            else if (key == Keys.Right || key == Keys.Down)
            {
                var collection = DataSource as ICollection;
                if (collection != null && SelectedIndex < collection.Count - 1)
                {
                    SelectedIndex++;
                }
            }
            else
            {
                if (m_search == null)
                    m_search = new KeySearcher();

                int index = m_search.HandleKey(key, DataSource, DisplayMember);
                if (index >= 0)
                    SelectedIndex = index;
                else
                {
                    return false;
                }
            }
            // Repaints the whole parent so the new text or segment shows at once.
            this.Parent.Invalidate();
            return true;
        }

        public event ItemEventHandler BeforeDropDown;
        /// <summary>
        /// Raised before ShowPopup reads the style and before Popup compares data sources, so
        /// handlers that change the data source still affect the list that opens.
        /// </summary>
        protected virtual void OnDropDown()
        {
            if (BeforeDropDown != null)
            {
                ItemEventArgs args = new ItemEventArgs(this, this.Index, this.Name);
                this.BeforeDropDown(this, args);
            }
        }

        protected override void Click(int yOffset, int parentWidth)
        {   
            // Does nothing for a disabled item or when QuickChange is off.
            if (!this.IsItemAndParentEnabled() || !QuickChange)
                return;

            Rectangle activeRect = GetActivePartBounds(yOffset);
            ICollection collection = DataSource as ICollection;

            if (collection != null && ItemSegmentButton.ShowAsSegmentControl(collection, m_style))
            {
                // Taps on a segmented item change the selection in place, and no popup opens.
                ItemSegmentButton.OnSegmentClick(this, collection.Count, m_style?.SegmentedButtonsLayout == SegmentedButtonsLayout.Vertical, activeRect);
                return;
            }

            UIPopupList list = GetListControl();
            if (list != null)
            {
                // Converting in screen coordinates
                activeRect = Parent.RectangleToScreen(activeRect);
                // Offset
                activeRect.Height -= 1;
                // The rectangle was moved to screen coordinates because Popup converts it into the
                // client coordinates of the popup's own parent. Its height is cut by one pixel, so
                // a list placed at its bottom starts one pixel higher.
                OnDropDown();

                m_dropDownBounds = activeRect;
                ShowPopup(list, activeRect);
            }
        }

        /// <summary>
        /// Does nothing when the list is closed; otherwise it opens the list again at the stored
        /// bounds so a changed data source or selection is picked up.
        /// </summary>
        public void RefreshDropDown()
        {
            if (!IsDroppedDown)
            {
                return;
            }
            var list = GetListControl();
            if (list != null)
            {
                ShowPopup(list, m_dropDownBounds);
            }           
        }

        void ShowPopup(UIPopupList list, Rectangle rc)
        {                                    
            // Without a style the popup shows no images and aligns text top-left, and a command
            // color of 0 makes the popup use the app's link color.
            var pickerStyle = m_style != null ? m_style.PickerImageStyle : ComboBoxImageAlignment.None;
            var imagePath = m_style != null ? m_style.ImageBasePath : null;
            var align = m_style != null ? m_style.EditorHorizontalAlignment : ContentAlignment.TopLeft;
            var commandColor = m_style != null ? (int)m_style.LinkColor : 0;
            list.Popup(this, rc, align, pickerStyle, imagePath, commandColor);
        }

        private bool m_isDroppedDown;
        /// <summary>
        /// Set by UIPopupList when it opens and closes; the parent is repainted only when the value
        /// actually changes.
        /// </summary>
        public bool IsDroppedDown
        {
            get
            {
                return m_isDroppedDown;
            }
            set
            {
                if (m_isDroppedDown != value)
                {
                    m_isDroppedDown = value;
                    Parent.Invalidate();
                }
            }
        }

        protected override void DrawBackground(Graphics gr, int itemLeft, int itemTop, int itemWidth, int itemHeight, int textLeft, int textTop, int textWidth, int textHeight)
        {
            base.DrawBackground(gr, itemLeft, itemTop, itemWidth, itemHeight, textLeft, textTop, textWidth, textHeight);

            if (IsDroppedDown)
            {
                // Shrinking by 1 - dr keeps a thicker pen inside the text area: a dr of 3 shrinks
                // each side by 2 pixels, and a dr of 1 leaves the rectangle as it is.
                int dr = BaseForm.ScaleCoord(1); // drawing rectangle width correction
                using (Pen pen = new Pen(SystemColors.WindowFrame, dr))
                {
                    Rectangle rectangle = new Rectangle(textLeft, textTop, textWidth, textHeight);
                    rectangle.Inflate(1 - dr, 1 - dr);
                    gr.DrawRectangle(pen, rectangle);
                }
            }                        
        }

        public void UpdateAndFocus()
        {
            var parent = Parent;
            parent.Invalidate();
            parent.Focus();
        }

        protected override int GetMinimumHeight()
        {
            if (m_style?.SegmentedButtonsLayout == SegmentedButtonsLayout.Vertical)
            {
                var collection = DataSource as ICollection;
                if (collection != null && collection.Count > 1 && ItemSegmentButton.ShowAsSegmentControl(collection, m_style))
                {
                    // Vertical segments stack one row per option, each five sixths of the normal
                    // height. For example, 3 options with MinHeight 40 give 3*40*5/6 = 100; the
                    // multiplications run before the integer division.
                    return collection.Count * DetailItem.MinHeight * 5 / 6;
                }
            }
            return DetailItem.MinHeight;
        }

        protected override void UpdatePosition(object value, string bindingMember)
        {
            base.UpdatePosition(value, bindingMember);
            int minHeight = GetMinimumHeight();
            // Height is only ever raised to the minimum, never lowered.
            if (Height < minHeight)
            {
                Height = minHeight;
            }
        }

        Color ISegmentControlContainer.GetTextForeColor()
        {
            return base.GetTextForeColor();
        }

        Color ISegmentControlContainer.GetTextBackColor()
        {
            return base.GetTextBackColor();
        }

        bool ISegmentControlContainer.IsSelected(int index)
        {
            return SelectedIndex == index;
        }
        /// <summary>
        /// A tapped segment becomes the only selection; nothing is toggled off.
        /// </summary>
        void ISegmentControlContainer.ToggleSelection(int index)
        {
            SelectedIndex = index;
        }


        /// <summary>
        /// The IPopupListHost members read from and write to the base combo-box state, so the popup
        /// and this item share one selection.
        /// </summary>
        object IPopupListHost.DataSource
        {
            get { return base.DataSource; }
        }

        string IPopupListHost.DisplayMember
        {
            get { return base.DisplayMember; }
        }

        string IPopupListHost.ValueMember
        {
            get { return base.ValueMember; }
        }

        int IPopupListHost.SelectedIndex
        {
            get
            {
                return base.SelectedIndex;
            }
            set
            {
                base.SelectedIndex = value;
            }
        }

        string ISegmentControlContainer.DisplayMember => DisplayMember;
    }

    /// <summary>
    /// Keeps the typed prefix and the time of the last key between calls, so each caller needs its
    /// own instance for its own search.
    /// </summary>
    class KeySearcher
    {
        string m_searchText;
        DateTime m_searchDate;

        /// <summary>
        /// on success returns index of selected option, otherwise -1
        /// </summary>
        public int HandleKey(Keys key, object src, string propName)
        {
            int index = -1;
            DateTime cur = DateTime.UtcNow;
            if (!string.IsNullOrEmpty(m_searchText))
            {
                double dif = (cur - m_searchDate).TotalMilliseconds;
                // Starts a new prefix when more than 1000 ms have passed since the last key;
                // faster typing extends the old one.
                if (dif > 1000)
                    m_searchText = null;
            }

            KeysConverter kc = new KeysConverter();
            // The key's converter text is appended even when the previous prefix found no match,
            // so a wrong character stays in the prefix until the pause resets it.
            m_searchText += kc.ConvertToString(key);

            if (!string.IsNullOrEmpty(m_searchText))
            {
                // Only an IList source is searched; any other source returns -1.
                var list = src as IList;
                if (list != null)
                {
                    int i = 0;
                    foreach (object o in list)
                    {
                        // A null property value becomes an empty string and is skipped. The first
                        // item whose text starts with the prefix, ignoring case under the current
                        // culture, wins.
                        string text = ItemSegmentButton.GetObjectPropertyValue(o, propName)?.ToString() ?? "";

                        if (!string.IsNullOrEmpty(text) && text.StartsWith(m_searchText, StringComparison.CurrentCultureIgnoreCase))
                        {
                            index = i;
                            break;
                        }
                        ++i;
                    }
                }
            }
            // The timestamp is updated on a miss too, so pressing keys keeps the prefix alive.
            m_searchDate = cur;

            return index;
        }
    }
}
