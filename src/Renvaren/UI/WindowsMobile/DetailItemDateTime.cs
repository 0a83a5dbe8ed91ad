/*
 * Date and time field for the detail view that splits its text area into a date part and a time
 * part. Drawing and tap handling both use CalculateDateRect to find where the date ends and the
 * time begins. IsTimeFocused records which part has focus: a tap on the time part, or focus
 * already on it, opens a TimePicker, and any other tap opens a DayPicker over the date part. Parts
 * selects date-only, time-only or both, and changing it rebuilds Format from the current culture's
 * short patterns. Values written through EditValue are cut to the date or rounded down to the
 * style's minute step.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;

namespace Renvaren.UI.WindowsMobile
{
    class DetailItemDateTime : Renvaren.Controls.DetailView.ItemUIDateTime, IDetailItemDateTime
    {
        /// <summary>
        /// Minute step taken from the item style, shared by the TimePicker and the rounding in
        /// EditValue.
        /// </summary>
        private int TimePickerMinuteInterval
        {
            get { return DetailViewItemStyle.GetMinuteIncrement(ItemStyle); }
        }

        private string DateFormat
        {
            get { return System.Globalization.DateTimeFormatInfo.CurrentInfo.ShortDatePattern; }
        }

        private string TimeFormat
        {
            get { return System.Globalization.DateTimeFormatInfo.CurrentInfo.ShortTimePattern; }
        }

        /// <summary>
        /// The label is stored before DetailItemExt.Layout runs, so the layout works with the new
        /// text.
        /// </summary>
        string IDetailItem.Label
        {
            get { return this.Label; }
            set
            {
                this.Label = value;
                DetailItemExt.Layout(this);
            }
        }

        public void EnsureVisible()
        {
            Parent.SelectedItem = this;
            Parent.EnsureVisible(this, false);
        }

        public bool IsVisible
        {
            get { return Visible; }
            set { DetailItemExt.SetVisible(this, value); }
        }

        public bool Validate
        {
            get { return DetailItemExt.GetValidate(this); }
            set { DetailItemExt.SetValidate(this, value); }
        }

        private bool m_isEnabled = true;
        public bool IsEnabled
        {
            get { return m_isEnabled; }
            set
            {
                m_isEnabled = value;
                DetailItemExt.UpdateEnabled(this);
            }
        }

        public bool IsNullable { get; set; }

        public string NullText
        {
            get { return NoneText; }
            set { NoneText = value; }
        }


        public DateTime Minimum
        {
            get { return MinDate; }
            set { MinDate = value; }
        }

        public DateTime Maximum
        {
            get { return MaxDate; }
            set { MaxDate = value; }
        }

        public ItemDateTimeParts Parts
        {
            get { return (ItemDateTimeParts)DateTimeStyle; }
            set
            {
                // ItemDateTimeParts is cast straight to the picker style enum, so the two enums
                // must keep matching underlying values.
                var style = (Renvaren.Controls.DetailView.RenvarenDateTimePickerStyle)value;
                if (DateTimeStyle != style)
                {
                    DateTimeStyle = style;
                    UpdateFormat();
                }
            }
        }
        /// <summary>
        /// Starts from the date and time patterns joined by a space and narrows to a single pattern
        /// for date-only or time-only. Any other Parts value keeps both.
        /// </summary>
        private void UpdateFormat()
        {
            var format = DateFormat + " " + TimeFormat;

            switch (Parts)
            {
                case ItemDateTimeParts.DateOnly: format = DateFormat; break;
                case ItemDateTimeParts.TimeOnly: format = TimeFormat; break;
            }

            Format = format;
        }

        /// <summary>
        /// The date part is the bounds minus the width of the current value formatted with the
        /// short time pattern, and an empty value is measured as default(DateTime). For example,
        /// 300 pixels with a 60-pixel time gives a 240-wide date area. If the bounds are under
        /// twice the time width, say 100 against 60, the date gets half (50) and the time shows
        /// only partly.
        /// </summary>
        Rectangle CalculateDateRect(Graphics g, Rectangle activeBounds)
        {
            var time = (Value as DateTime?).GetValueOrDefault();
            var size = g.MeasureString(time.ToString(TimeFormat, DateTimeFormatInfo.CurrentInfo), TextFont);
            int timeWidth = (int)Math.Ceiling(size.Width);

            var rf = new Rectangle(activeBounds.X, activeBounds.Y, activeBounds.Width - timeWidth, activeBounds.Height);

            //in case control width is really small, show partially
            if (activeBounds.Width < 2 * timeWidth)
                rf.Width = activeBounds.Width / 2;

            return rf;
        }

        /// <summary>
        /// True while the time part has focus. Keyboard navigation and Click set it, a mouse press
        /// clears it, and drawing uses it to place the focus rectangle.
        /// </summary>
        bool IsTimeFocused = false;

        /// <summary>
        /// Switches focus between the parts, where next true means the time part. Returns false for
        /// date-only fields, for empty or minimum values, or when focus is already on the requested
        /// part.
        /// </summary>
        public bool HandleKeyNavigation(bool next)
        {
            var value = Value as DateTime?;
            if (Parts == ItemDateTimeParts.DateOnly || !value.HasValue || value.Value == DateTime.MinValue)
                return false;

            if (IsTimeFocused != next)
            {
                IsTimeFocused = next;

                // Reselects through null so the parent sees a selection change even though the
                // same item stays selected.
                var p = this.Parent;
                p.SelectedItem = null;
                p.SelectedItem = this;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Resets focus to the date part before the base handles the press, so the next Click
        /// chooses the part from the tap position alone.
        /// </summary>
        protected override void MouseDown(int yOffset, int parentWidth, MouseEventArgs e)
        {
            IsTimeFocused = false;
            base.MouseDown(yOffset, parentWidth, e);
        }

        protected override void Click(int yOffset, int parentWidth)
        {
            if (!Enabled)
            {
                return;
            }

            //focusing DatePicker or TimePicker steals focus and doesn't invalidate
            Parent.Invalidate();

            // Converts the cursor into the parent's coordinates, the same space as the bounds from
            // GetActivePartBounds.
            Point mousePos = Parent.PointToClient(Cursor.Position);
            Rectangle textBounds = GetActivePartBounds(yOffset);
            using (Graphics g = Parent.CreateGraphics())
            {
                //remove space for drop-down indicator, which is always inside last activeBounds
                textBounds.Width -= BaseForm.ScaleCoord(32);

                //distinguish areas where to draw date and time
                Rectangle dateRect = CalculateDateRect(g, textBounds);

                // The time rectangle starts where the date rectangle ends and takes the remaining
                // width. For example, a 268-wide text area with a 208-wide date area leaves 60 for
                // the time.
                Rectangle timeRect = dateRect;
                timeRect.X += timeRect.Width;
                timeRect.Width = textBounds.Width - timeRect.Width;

                //set which part is focused
                bool showDatePicker = Parts == ItemDateTimeParts.DateOnly ||
                    (Parts != ItemDateTimeParts.TimeOnly && !timeRect.Contains(mousePos.X, mousePos.Y) && !IsTimeFocused);
                var val = this.Value as DateTime?;

                // An empty or minimum value gets a default of the next whole hour and opens the date
                // picker first, unless the field is time-only. For example, at 14:37 the default is
                // 15:00 today.
                if (!val.HasValue || val.Value == DateTime.MinValue)
                {
                    var now = DateTime.Now;
                    val = new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0, 0, DateTimeKind.Local).AddHours(1);
                    showDatePicker = Parts != ItemDateTimeParts.TimeOnly;
                }

                // Records the part being opened, so the focus rectangle follows the picker that is
                // shown.
                IsTimeFocused = !showDatePicker;
                if (showDatePicker)
                {
                    // Added to the top-level control and popped up at the date area's screen
                    // position. It receives this item rather than a callback.
                    var dp = new DayPicker();

                    dp.IsNullable = IsNullable;
                    dp.Parent = this.Parent.TopLevelControl;
                    dp.Parent.Controls.Add(dp);
                    dp.Date = val.Value;
                    var r = Parent.RectangleToScreen(dateRect);
                    dp.Popup(this, r);
                }
                else
                {
                    // Unlike the DayPicker, the TimePicker reports back through the
                    // TimePickerClosed callback.
                    var tp = new TimePicker(TimePickerMinuteInterval);

                    tp.Parent = this.Parent.TopLevelControl;
                    tp.Parent.Controls.Add(tp);
                    tp.Date = val.Value;
                    var r = Parent.RectangleToScreen(timeRect);
                    tp.Popup(TimePickerClosed, r);
                }
            }
        }

        /// <summary>
        /// Applies the chosen time only when one is returned, so a null selection keeps the old
        /// value. In both cases focus returns to the parent and the parent is repainted.
        /// </summary>
        public void TimePickerClosed(DateTime? selection)
        {
            if (selection.HasValue)
                DateTime = selection.Value;
            Parent.Focus();
            Parent.Invalidate();
        }

        public override object EditValue
        {
            get
            {
                return base.EditValue;
            }
            set
            {
                // Date-only fields drop the time of day. Other fields round minutes down to the
                // step and drop seconds, keeping Kind, so with a 15-minute step 10:37:42 becomes
                // 10:30:00. Non-DateTime values, null included, pass through unchanged.
                var newTime = value as DateTime?;
                if (newTime.HasValue)
                {
                    var time = newTime.Value;
                    if (Parts == ItemDateTimeParts.DateOnly)
                        time = time.Date;
                    else
                        time = new DateTime(time.Year, time.Month, time.Day, time.Hour, (time.Minute / TimePickerMinuteInterval) * TimePickerMinuteInterval, 0, time.Kind);
                    value = time;
                }
                base.EditValue = value;
            }
        }

        /// <summary>
        /// The none value draws NoneText across the whole area along with the focus rectangle.
        /// Otherwise each part draws in its own bounds, and the area is split only when both parts
        /// show.
        /// </summary>
        protected override void DrawItemText(Graphics gr, Rectangle textBounds)
        {
            var dateTime = DateTime;
            if (dateTime == NoneDateTime)
            {
                DrawAlignmentString(gr, NoneText, TextFont, GetTextForeBrush(), textBounds, TextAlign, LineAlign, false);
                ItemSegmentButton.DrawFocusRectangle(this, gr, ref textBounds);
                return;
            }

            Rectangle timeBounds = textBounds;
            Rectangle datetBounds = textBounds;

            bool showDate = true;
            bool showTime = true;

            switch ((Renvaren.Controls.DetailView.RenvarenDateTimePickerStyle)Parts)
            {
                case Renvaren.Controls.DetailView.RenvarenDateTimePickerStyle.DateOnly:
                    showTime = false;
                    break;
                case Renvaren.Controls.DetailView.RenvarenDateTimePickerStyle.TimeOnly:
                    showDate = false;
                    break;
                default:
                    datetBounds = CalculateDateRect(gr, datetBounds);

                    timeBounds.X += datetBounds.Width;
                    timeBounds.Width -= datetBounds.Width;
                    break;
            }

            if (showDate)
            {
                var date = dateTime.ToString(DateFormat, DateTimeFormatInfo.CurrentInfo);
                DrawAlignmentString(gr, date, TextFont, GetTextForeBrush(), datetBounds, TextAlign, LineAlign, false);
            }

            if (showTime)
            {
                var time = dateTime.ToString(TimeFormat, DateTimeFormatInfo.CurrentInfo);
                DrawAlignmentString(gr, time, TextFont, GetTextForeBrush(), timeBounds, TextAlign, LineAlign, false);
            }

            // In single-part modes both rectangles cover the whole area, so this choice matters
            // only for date-and-time fields.
            var focusBounds = IsTimeFocused ? timeBounds : datetBounds;
            ItemSegmentButton.DrawFocusRectangle(this, gr, ref focusBounds);
        }

        /// <summary>
        /// When the item is editable, a strip ScaleCoord(32) wide is taken from the right for the
        /// drop-down indicator, the same width Click subtracts. Exceptions from drawing the text
        /// are caught, so the indicator is still drawn afterwards.
        /// </summary>
        protected override void DrawItemTextArea(Graphics gr, ref Rectangle textBounds)
        {
            Rectangle tb = textBounds;
            bool editable = DetailItemExt.IsItemAndParentEnabled(this);
            int resolutionWidth = BaseForm.ScaleCoord(32);
            if (editable)
                tb.Width -= resolutionWidth;
            try
            {
                DrawItemText(gr, tb);
            }
            catch (Exception) { }
            if (editable)
            {
                tb.X += tb.Width;
                tb.Width = resolutionWidth;
                ItemHyperlink.DrawDropDownIndicator(gr, tb, m_style.EditorForegroundColor);
            }
        }

        protected override int GetMinimumHeight()
        {
            return DetailItem.MinHeight;
        }

        DetailViewItemStyle<Color> m_style;
        /// <summary>
        /// The setter converts the style to the platform form and applies it. The getter returns
        /// that converted style.
        /// </summary>
        public IDetailViewItemStyle ItemStyle
        {
            get
            {
                return m_style;
            }
            set
            {
                InternalSetStyle(value.ToPlatformStyle());
            }
        }

        private void InternalSetStyle(DetailViewItemStyle<Color> style)
        {
            m_style = style;
            DetailItemExt.ApplyStyle(this, m_style);
        }

        #region IDetailItem Members


        string IDetailItem.Name
        {
            get
            {
                return base.Name;
            }
            set
            {
                base.Name = value;
            }
        }

        string IDetailItem.DataMember
        {
            get
            {
                return base.DataMember;
            }
            set
            {
                base.DataMember = value;
            }
        }

        string IDetailItem.ErrorMessage
        {
            get
            {
                return base.ErrorMessage;
            }
            set
            {
                base.ErrorMessage = value;
            }
        }

        string IDetailItem.SupportingText
        {
            get
            {
                return base.SupportingText;
            }
            set
            {
                base.SupportingText = value;
            }
        }

        /// <summary>
        /// Starts with no border, the date-and-time pair style and a none date allowed. The initial
        /// Format is the same string UpdateFormat builds when both parts show.
        /// </summary>
        public DetailItemDateTime()
        {
            ItemBorder = Renvaren.Controls.DetailView.ItemBorder.None;
            Format = DateFormat + " " + TimeFormat;
            DateTimeStyle = Renvaren.Controls.DetailView.RenvarenDateTimePickerStyle.DateTimePair;
            DropDownStyle = Renvaren.Controls.DetailView.RenvarenComboBoxStyle.DropDown;
            AllowNoneDate = true;
        }
        #endregion
    }
}
