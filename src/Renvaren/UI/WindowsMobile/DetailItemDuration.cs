/*
 * Lets a detail view row show and edit a TimeSpan duration through a drop-down of scrolling day,
 * hour and minute rollers. On Click the item borrows a UIDurationPickerControl from its parent,
 * copies its texts, formats, nullability and value into it, and opens the drop-down. That control
 * wraps a UIDurationPicker combo box whose drop-down is a UIDurationForm holding a
 * UIDurationRoller plus None and Done buttons, and each roller gets its rows from a
 * DurationRollerList built from a first value, a step and a count. A roller change travels back up
 * as ValueChanged, is committed by the picker when the drop-down closes, and reaches the item's
 * EditValue through OnValueChanged. Hide closes and releases the borrowed control, so the next
 * Click configures it again.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Windows.Forms;

using Renvaren.Controls.DetailView;
using Renvaren.UIElements;
using Renvaren.UIElements.Controls;

namespace Renvaren.UI.WindowsMobile
{

    /// <summary>
    /// The Value setter stores either null or a TimeSpan, converting DateTime and string input;
    /// _editControl is held only between Click and Hide.
    /// </summary>
    internal class DetailItemDuration : Item, IDetailItemDuration, IDetailItem
    {
        #region UIDurationRoller

        /// <summary>
        /// Tells each roller which component of the selected TimeSpan it shows and edits.
        /// </summary>
        private enum DurationValueRollerType
        {
            Day,
            Hour,
            Minute
        }

        /// <summary>
        /// Keeps two values: m_value is the nullable value last given through Value, and
        /// m_selectedTimeSpan is the never-null span the rollers show, so a null Value still leaves
        /// the rollers at zero.
        /// </summary>
        private class UIDurationRoller : UIRollerPanel
        {
            private TimeSpan m_selectedTimeSpan = TimeSpan.Zero;
            private TimeSpan? m_value;
            /// <summary>
            /// Checked by ValidateSelections before it raises ValueChanged; Set holds it while it
            /// moves the rollers in code.
            /// </summary>
            private bool m_bDisableValueChangedEvent = false;
            /// <summary>
            /// While set, OnSelectionChanged neither reads the rollers back nor calls the base
            /// handler, so selections made in code do not loop back into the value.
            /// </summary>
            private bool m_bDisableOnSelectionChangedEvent = false;
            /// <summary>
            /// Inclusive ranges for each roller; the three maximums also form the clamp span that
            /// Set uses when the days exceed m_dayMax, 30.23:59:00 with these defaults.
            /// </summary>
            private int m_dayMin = 0;
            private int m_dayMax = 30;
            private int m_hourMin = 0;
            private int m_hourMax = 23;
            private int m_minuteMin = 0;
            private int m_minuteMax = 59;
            /// <summary>
            /// Distance between listed values; a minute interval of 5 gives 60 / 5 = 12 rows: 0, 5,
            /// and so on up to 55.
            /// </summary>
            private int m_dayInterval = 1;
            private int m_hourInterval = 1;
            private int m_minuteInterval = 5;
            /// <summary>
            /// Composite format for each roller row; "{0:00}" pads hours and minutes to two digits,
            /// while days are not padded.
            /// </summary>
            private string m_dayTextFormat = "{0}";
            private string m_hourTextFormat = "{0:00}";
            private string m_minuteTextFormat = "{0:00}";

            /// <summary>
            /// With hideDays there is no day roller, so every loop over Rollers meets only the hour
            /// and minute cases and the day component is left as it is.
            /// </summary>
            public UIDurationRoller(bool hideDays)
            {
                // Layout stays suspended while the rollers are added, so it is computed once at
                // ResumeLayout.
                SuspendLayout();
                Size = Size.Empty;

                AutoSize = false;
                ShowRollerTitles = true;

                if (!hideDays)
                {
                    // The roller titles are localized strings looked up by key through
                    // Platform.GetLocalizedString.
                    Rollers.Add(new UIDurationValueRoller(DurationValueRollerType.Day, m_dayTextFormat, m_dayMin, m_dayMax, m_dayInterval), Size.Empty, Platform.GetLocalizedString.Invoke("Pickers.Days"));
                }

                Rollers.Add(new UIDurationValueRoller(DurationValueRollerType.Hour, m_hourTextFormat, m_hourMin, m_hourMax, m_hourInterval), Size.Empty, Platform.GetLocalizedString.Invoke("Pickers.Hours"));
                Rollers.Add(new UIDurationValueRoller(DurationValueRollerType.Minute, m_minuteTextFormat, m_minuteMin, m_minuteMax, m_minuteInterval), Size.Empty, Platform.GetLocalizedString.Invoke("Pickers.Minutes"));

                ResumeLayout();
            }

            /// <summary>
            /// A new DayMax rebuilds the day list and may clamp the current value; assigning the
            /// value it already has does nothing.
            /// </summary>
            public int DayMax
            {
                get { return m_dayMax; }
                set 
                {
                    if (m_dayMax != value)
                    {
                        m_dayMax = value;
                        OnDurationPropertyChanged(DurationValueRollerType.Day);
                    }
                }
            }

            /// <summary>
            /// A new interval rebuilds the minute list and reselects the nearest lower row; the
            /// stored minutes themselves are not rounded.
            /// </summary>
            public int MinuteInterval
            {
                get { return m_minuteInterval; }
                set 
                {
                    if (m_minuteInterval != value)
                    {
                        m_minuteInterval = value;
                        OnDurationPropertyChanged(DurationValueRollerType.Minute);
                    }
                }
            }

            /// <summary>
            /// Only a changed value reaches Set; null is shown on the rollers as zero, while
            /// m_value stays null so the form and picker still read null.
            /// </summary>
            public TimeSpan? Value
            {
                get { return m_value; }
                set
                {
                    if (m_value != value)
                    {
                        m_value = value;
                        if (!value.HasValue)
                        {
                            Set(TimeSpan.Zero);
                        }
                        else
                        {
                            Set(value.Value);
                        }
                    }
                }
            }

            /// <summary>
            /// Clamps the span into range, stores it, raises ValueChanged, and then moves every
            /// roller to the matching row.
            /// </summary>
            public void Set(TimeSpan ts)           
            {
                StopScroll();
                // Any negative span is shown as zero.
                if (ts.Ticks < 0) //DateTimeConst.MinTicks  = 0
                {
                    ts = TimeSpan.Zero;
                }
                else if (ts.Days > m_dayMax)
                {
                    // The input's hours and minutes are discarded here: with DayMax 30, a span of
                    // 45 days becomes 30.23:59:00.
                    ts = new TimeSpan(m_dayMax, m_hourMax, m_minuteMax, 0);
                }
                // ValidateSelections relies on this: it stores the new span before assigning
                // Value, so the Set that follows stops here and does not move the rollers again.
                if (ts.Equals(m_selectedTimeSpan))
                {
                    return;
                }
                m_selectedTimeSpan = ts;
                // Raised here whatever m_bDisableValueChangedEvent says, so values pushed in from
                // code also reach UIDurationForm.ValueChanged.
                if (ValueChanged != null)
                {
                    ValueChanged(this, EventArgs.Empty);
                }

                // When IsValid is false the span stays stored and ValueChanged has already fired,
                // but the rollers are not moved.
                if (!IsValid)
                {
                    return;
                }
                // Both flags stay set while rows are selected in code, so OnSelectionChanged does
                // not read the rollers back while they are half updated.
                m_bDisableValueChangedEvent = true;
                m_bDisableOnSelectionChangedEvent = true;
                foreach (UIDurationValueRoller roller in Rollers)
                {
                    int index = -1;
                    switch (roller.RollerType)
                    {
                        case DurationValueRollerType.Day:
                            // GetValueIndex clamps the value and rounds it down to the step: 7
                            // minutes with step 5 gives index 1, shown as 05, while
                            // m_selectedTimeSpan keeps 7.
                            index = roller.GetValueIndex(m_selectedTimeSpan.Days);
                            break;
                        case DurationValueRollerType.Hour:
                            index = roller.GetValueIndex(m_selectedTimeSpan.Hours);
                            break;
                        case DurationValueRollerType.Minute:
                            index = roller.GetValueIndex(m_selectedTimeSpan.Minutes);
                            break;
                    }

                    if (index == -1)
                    {     
                        throw new Exception("Set(): Roller NotFoundException!");
                    }
                    roller.Select(index, false, 0);
                }

                // Rollers are user-driven again once every roller has been positioned.
                m_bDisableOnSelectionChangedEvent = false;
                m_bDisableValueChangedEvent = false;

            }

            #region events
            public event EventHandler ValueChanged;
            public event EventHandler DurationPropertyChanged;
            #endregion
            #region overrides

            /// <summary>
            /// A selection change made by the user is first read back into the value, so handlers
            /// of the base event already see the new Value.
            /// </summary>
            protected override void OnSelectionChanged(EventArgs e)
            {
                if (m_bDisableOnSelectionChangedEvent)
                {
                    return;
                }
                ValidateSelections();
                base.OnSelectionChanged(e);
            }

            /// <summary>
            /// Rebuilds the row list of the roller whose range or step changed, reselects the
            /// current value in it, relays out, and raises DurationPropertyChanged.
            /// </summary>
            protected void OnDurationPropertyChanged(DurationValueRollerType e)
            {
                m_bDisableOnSelectionChangedEvent = true;

                foreach (UIDurationValueRoller roller in Rollers)
                {
                    int index = -1;
                    switch (roller.RollerType)
                    {
                        case DurationValueRollerType.Day:
                            if (DurationValueRollerType.Day == e) //update day list range as defined by m_dayMax
                            {
                                roller.SetRollerList(m_dayTextFormat, m_dayMin, m_dayMax, m_dayInterval);
                                // The index is looked up before the range check but is only used
                                // when no clamping is needed.
                                index = roller.GetValueIndex(m_selectedTimeSpan.Days);
                                // Compares the selected days with the day limit to decide between
                                // clamping the value and reselecting the current day.
                                if (m_selectedTimeSpan.Days > m_dayMax) //new DayMax is smaller
                                {
                                    // Assigning Value normally reaches Set, which stores the span,
                                    // raises ValueChanged and repositions the rollers; 12 days
                                    // with a new DayMax of 10 becomes 10 days with the same hours
                                    // and minutes.
                                    Value = new TimeSpan(m_dayMax, m_selectedTimeSpan.Hours, m_selectedTimeSpan.Minutes, 0);
                                }
                                else
                                {
                                    roller.Select(index, false, 0);
                                }
                            }
                            break;
                        case DurationValueRollerType.Hour:
                            // The hour list is rebuilt with its unchanged range on every property
                            // change, whichever roller type changed.
                            roller.SetRollerList(m_hourTextFormat, m_hourMin, m_hourMax, m_hourInterval);
                            // Keep hour index the same
                            // No hour property setting can change where the hour is pointing at, even though pointing day might change
                            break;
                        case DurationValueRollerType.Minute:
                            if (e == DurationValueRollerType.Minute)
                            {
                                // Switching the interval to 15 gives (59 + 1 - 0) / 15 = 4 rows,
                                // 0, 15, 30 and 45; a selected 20 minutes gets index 1 and shows
                                // 15.
                                roller.SetRollerList(m_minuteTextFormat, m_minuteMin, m_minuteMax, m_minuteInterval);
                                index = roller.GetValueIndex(m_selectedTimeSpan.Minutes);
                                roller.Select(index, false, 0);
                            }
                            break;
                    }
                }

                m_bDisableOnSelectionChangedEvent = false;
                // Layout is refreshed before the event fires, so the form and picker react to the
                // new row sizes.
                UpdateLayout();
                if (DurationPropertyChanged != null)
                {
                    DurationPropertyChanged(this, EventArgs.Empty);
                }
            }

            #endregion

            /// <summary>
            /// Reads each roller's selected row back into days, hours and minutes; a component with
            /// no roller keeps its current value, and nothing happens if all three match.
            /// </summary>
            private void ValidateSelections()
            {
                int days = m_selectedTimeSpan.Days;
                int hours = m_selectedTimeSpan.Hours;
                int minutes = m_selectedTimeSpan.Minutes;
                int indexValue = -1;
                foreach (UIDurationValueRoller roller in Rollers)
                {
                    switch (roller.RollerType)
                    {
                        case DurationValueRollerType.Day:
                            // GetIndexValue clamps the selected index into the list before
                            // converting it to a value.
                            indexValue = roller.GetIndexValue(roller.SelectedIndex);
                            if (indexValue != days)
                            {
                                days = indexValue;
                            }
                            break;
                        case DurationValueRollerType.Hour:
                            indexValue = roller.GetIndexValue(roller.SelectedIndex);
                            if (indexValue != hours)
                            {
                                hours = indexValue;
                            }
                            break;
                        case DurationValueRollerType.Minute:
                            indexValue = roller.GetIndexValue(roller.SelectedIndex);
                            if (indexValue != minutes)
                            {
                                minutes = indexValue;
                            }
                            break;
                    }
                }

                if (days != m_selectedTimeSpan.Days || hours != m_selectedTimeSpan.Hours || minutes != m_selectedTimeSpan.Minutes)
                {
                    // The span is stored before Value is assigned, so the Set triggered by the
                    // Value setter returns early and does not reposition the rollers the user just
                    // moved.
                    m_selectedTimeSpan = new TimeSpan(days, hours, minutes, 0);
                    Value = m_selectedTimeSpan;
                    // Unlike Set, this path honours m_bDisableValueChangedEvent.
                    if (ValueChanged != null && !m_bDisableValueChangedEvent)
                    {
                        ValueChanged(this, EventArgs.Empty);
                    }
                }
            }
        }

        /// <summary>
        /// One roller column bound to its own DurationRollerList; RollerType tells the panel which
        /// TimeSpan component it maps to.
        /// </summary>
        private class UIDurationValueRoller : UIRoller
        {
            private DurationValueRollerType m_rollerType;
            private DurationRollerList m_rollerList = new DurationRollerList();

            public UIDurationValueRoller(DurationValueRollerType type, string textFormat, int firstValue, int lastValue, int step)
            {
                m_rollerType = type;

                switch (m_rollerType)
                {
                    case DurationValueRollerType.Day:
                        // Only the minute roller wraps from 55 back to 00; the day and hour
                        // rollers stop at their first and last rows.
                        EnableLoopScroll = false;
                        break;
                    case DurationValueRollerType.Hour:
                        EnableLoopScroll = false;
                        break;
                    case DurationValueRollerType.Minute:
                        EnableLoopScroll = true;
                        break;
                } 

                // Converts the inclusive range into a row count with integer division: hours 0 to
                // 23 with step 1 give 24 rows, and minutes 0 to 59 with step 7 give 60 / 7 = 8
                // rows, 0 to 49.
                int count = ((lastValue + 1 - firstValue) / step);
                m_rollerList.SetRollerList(textFormat, firstValue, count, step);

                // The list produces row texts on request, so no array of strings is kept.
                DataSource = m_rollerList;
            }

            public DurationValueRollerType RollerType
            {
                get { return m_rollerType; }
            }

            /// <summary>
            /// Takes an inclusive last value like the constructor, not a count, and converts it the
            /// same way.
            /// </summary>
            public void SetRollerList(string textFormat, int firstValue, int lastValue, int step)
            {
                int count = ((lastValue + 1 - firstValue) / step);
                m_rollerList.SetRollerList(textFormat, firstValue, count, step);

                // Redraw is suspended so that resetting the cell size and relaying out draw only
                // once.
                SuspendedRedraw = true;
                ResetAutoCellSize(true);
                UpdateLayout();
                SuspendedRedraw = false;
            }

            public int GetValueIndex(int value)
            {
                return m_rollerList.GetValueIndex(value);
            }
            public int GetIndexValue(int index)
            {
                return m_rollerList.GetIndexValue(index);
            }
        }

        /// <summary>
        /// Read-only virtual list: row i is the text of firstValue + i * step, and Count is the
        /// stored row count.
        /// </summary>
        private class DurationRollerList : IList
        {
            private int m_firstValue;
            private int m_count;
            /// <summary>
            /// Defaults in effect until SetRollerList is called.
            /// </summary>
            private int m_step = 1;
            private string m_textFormat = "{0:00}";

            public DurationRollerList()
            {

            }

            /// <summary>
            /// Expects a row count, not a last value; UIDurationValueRoller does the conversion.
            /// </summary>
            public void SetRollerList(string textFormat, int firstValue, int count, int step)
            {
                m_textFormat = textFormat;
                m_firstValue = firstValue;
                m_count = count;
                m_step = step;
            }

            /// <summary>
            /// Clamps the value into the listed range and divides by the step, rounding down. With
            /// first value 0, step 5 and 12 rows the upper limit is (12 - 1 + 0) * 5 = 55, so 59
            /// maps to index 11 and 7 maps to index 1.
            /// </summary>
            public int GetValueIndex(int value)
            {
                if (value < m_firstValue)
                {
                    value = m_firstValue;
                }
                else if (value > ((m_count - 1 + m_firstValue) * m_step))
                {
                    value = ((m_count - 1 + m_firstValue) * m_step);
                }
                return (value - m_firstValue) / m_step;
            }
            /// <summary>
            /// Clamps the index to 0 through Count - 1 and converts it back: index 3 with step 5
            /// gives 15, and index 20 in a 12-row list gives 55.
            /// </summary>
            public int GetIndexValue(int index)
            {
                if (index < 0)
                {
                    index = 0;
                }
                else if (index > (m_count - 1))
                {
                    index = m_count - 1;
                }
                return index * m_step + m_firstValue;
            }
            #region IList Members

            /// <summary>
            /// Only Count and the indexer getter return data; every other member, including
            /// enumeration, throws NotSupportedException.
            /// </summary>
            public int Add(object value)
            {
                throw new NotSupportedException();
            }

            public void Clear()
            {
                throw new NotSupportedException();
            }

            public bool Contains(object value)
            {
                throw new NotSupportedException();
            }

            public int IndexOf(object value)
            {
                throw new NotSupportedException();
            }

            public void Insert(int index, object value)
            {
                throw new NotSupportedException();
            }

            public bool IsFixedSize
            {
                get { throw new NotSupportedException(); }
            }

            public bool IsReadOnly
            {
                get { throw new NotSupportedException(); }
            }

            public void Remove(object value)
            {
                throw new NotSupportedException();
            }

            public void RemoveAt(int index)
            {
                throw new NotSupportedException();
            }

            public object this[int index]
            {
                get
                {
                    // Row 1 with step 5 and format "{0:00}" gives "05".
                    return string.Format(m_textFormat, index * m_step + m_firstValue);
                }
                set
                {
                    throw new NotSupportedException();
                }
            }

            #endregion

            #region ICollection Members

            public void CopyTo(Array array, int index)
            {
                throw new NotSupportedException();
            }

            public int Count
            {
                get { return m_count; }
            }

            public bool IsSynchronized
            {
                get { throw new NotSupportedException(); }
            }

            public object SyncRoot
            {
                get { throw new NotSupportedException(); }
            }

            #endregion

            #region IEnumerable Members

            /// <summary>
            /// Returns an enumerator that can iterate through a collection.
            /// </summary>
            public IEnumerator GetEnumerator()
            {
                throw new NotSupportedException();
            }

            #endregion
        }

        #endregion

        #region UIDurationPicker

        /// <summary>
        /// Combo box whose label shows the committed m_durationPickerValue, while the drop-down
        /// form holds the pending value until the drop-down closes.
        /// </summary>
        private class UIDurationPicker : UIBaseComboBox
        {
            private TimeSpan? m_durationPickerValue;
            /// <summary>
            /// Set by a roller change or by Done; DropDownClosed then commits the form's value,
            /// otherwise it returns the form to the committed value.
            /// </summary>
            private bool m_bPerformSelection = false;
            private string m_nullValueText = "None";
            /// <summary>
            /// The arguments are minutes, hours and days in that order, so this default shows
            /// 1.02:30:00 as "30.2:1"; the item replaces it through TextFormat when it opens the
            /// control.
            /// </summary>
            private string m_textFormat = "{0}.{1}:{2}";

            public UIDurationPicker()
            {
                DropDownClosed += UIDurationPicker_DropDownClosed;
                FocusedBackground.BorderThickness = 1;
                FocusedBackground.BorderColor = SystemColors.WindowFrame;
            }

            /// <summary>
            /// The label text comes from ToString, and its disabled text is drawn in
            /// Color.Transparent.
            /// </summary>
            protected override UIControl CreateContentElement()
            {
                return new UILabel {WordWrap = false, Text = ToString(), DisabledText = { ForeColor = Color.Transparent } };
            }

            /// <summary>
            /// The form is built with HideDays as it is at that moment, and its events are wired to
            /// the commit logic below.
            /// </summary>
            protected override UIControl CreateDropDownContent()
            {
                var form = new UIDurationForm(HideDays);
                form.DurationPropertyChanged += new EventHandler(form_DurationPropertyChanged);
                form.NoneClick += new EventHandler(form_NoneClick);
                form.DoneClick += new EventHandler(form_DoneClick);
                form.ValueChanged += new EventHandler(form_ValueChanged);
                form.BackColor = BackColor;
                return form;
            }

            /// <summary>
            /// The drop-down is given the combo's width before the base opens it.
            /// </summary>
            protected override void OnDroppingDown(CancelEventArgs args)
            {
                if (DropDownContent != null)
                {
                    DropDownContent.Width = Width;
                }

                base.OnDroppingDown(args);
            }

            #region events
            public event EventHandler DurationValueChanged;

            #endregion

            #region form events

            /// <summary>
            /// Any roller change marks the value for commit, so closing the drop-down keeps it even
            /// without Done.
            /// </summary>
            private void form_ValueChanged(object sender, EventArgs e)
            {
                m_bPerformSelection = true;
            }

            /// <summary>
            /// A range change such as a smaller DayMax can alter the form's value; copying it into
            /// Value updates the label and raises DurationValueChanged only when it differs.
            /// </summary>
            private void form_DurationPropertyChanged(object sender, EventArgs e)
            {
                if (m_durationPickerValue != ((UIDurationForm) DropDownContent).Value)
                {
                    Value = ((UIDurationForm) DropDownContent).Value;
                }
            }

            /// <summary>
            /// The Value setter also pushes null into the form, whose rollers then show zero.
            /// </summary>
            private void form_NoneClick(object sender, EventArgs e)
            {
                Value = null;
                DroppedDown = false;
            }

            void form_DoneClick(object sender, EventArgs e)
            {
                m_bPerformSelection = true;
                DroppedDown = false;
            }
            #endregion

            /// <summary>
            /// Commits or reverts on every close, then clears the flag so the next opening starts
            /// clean.
            /// </summary>
            private void UIDurationPicker_DropDownClosed(object sender, EventArgs e)
            {
                if (m_bPerformSelection)
                {
                    Value = ((UIDurationForm)DropDownContent).Value;
                }
                else
                {
                    ((UIDurationForm)DropDownContent).Value = Value;
                }
                m_bPerformSelection = false;
            }

            private void OnValueTextChanged()
            {
                ContentElement.Text = ToString();
            }

            public override string ToString()
            {
                // A null value shows the null text instead of a formatted duration.
                return Value != null
                    ? string.Format(m_textFormat, Value.Value.Minutes, Value.Value.Hours, Value.Value.Days)
                    : m_nullValueText;
            }

            public bool HideDays { get; set; }

            #region properties
            /// <summary>
            /// The properties below go through this cast and assume that DropDownContent is the
            /// UIDurationForm made by CreateDropDownContent.
            /// </summary>
            protected UIDurationForm Form
            {
                get { return (UIDurationForm)DropDownContent; }
            }


            public int DayMax
            {
                get { return Form.DayMax; }
                set { Form.DayMax = value; }
            }

            public int MinuteInterval
            {
                get { return Form.MinuteInterval; }
                set { Form.MinuteInterval = value; }
            }

            /// <summary>
            /// The form always gets the value first, even an unchanged one, which puts the rollers
            /// back in step; the label and DurationValueChanged only change on an actual change.
            /// </summary>
            public TimeSpan? Value
            {
                get { return m_durationPickerValue; }
                set
                {
                    Form.Value = value;
                    if (m_durationPickerValue != value)
                    {
                        m_durationPickerValue = value;
                        OnValueTextChanged();
                        if (DurationValueChanged != null)
                        {
                            DurationValueChanged(this, EventArgs.Empty);
                        }
                    }
                }
            }

            public string NullValueText
            {
                get { return m_nullValueText; }
                set
                {
                    if (m_nullValueText != value)
                    {
                        m_nullValueText = value;
                        OnValueTextChanged();
                    }
                }
            }

            public string TextFormat
            { 
                get { return m_textFormat; }
                set
                {
                    if (m_textFormat != value)
                    {
                        // Null returns to the built-in minutes.hours:days format.
                        if (value == null) 
                        { 
                            m_textFormat = "{0}.{1}:{2}";
                        }
                        else
                        {
                            m_textFormat = value;
                        }
                        OnValueTextChanged();
                    }
                }
            }

            /// <summary>
            /// Nullability is stored as the visibility of the form's None button.
            /// </summary>
            public bool IsNullable
            {
                get { return Form.ShowNone; }
                set { Form.ShowNone = value; }
            }

            public string NoneButtonText
            {
                get { return Form.NoneButtonText; }
                set { Form.NoneButtonText = value; }
            }

            public string DoneButtonText
            {
                get { return Form.DoneButtonText; }
                set { Form.DoneButtonText = value; }
            }

            #endregion
        }

        #endregion

        #region UIDurationForm

        /// <summary>
        /// Drop-down body: the roller panel on top and the None and Done buttons below it, relaying
        /// the roller's events and the button clicks outward.
        /// </summary>
        private class UIDurationForm : UIPanel
        {
            private bool m_showNone;
            public UIDurationRoller uiDurationRoller;
            private UIButton uiButtonNone;
            private UIButton uiButtonDone;
            
            public UIDurationForm(bool hideDays)
            {
                SuspendLayout();
                
                // The roller is created with hideDays, so the day column's presence is fixed for
                // the life of this form.
                uiDurationRoller = new UIDurationRoller(hideDays);
                uiButtonNone = new UIButton();
                uiButtonDone = new UIButton();

                BackColor = Color.Azure;
                BorderThickness = 1;
                Children.Add(uiDurationRoller);
                Children.Add(uiButtonNone);
                Children.Add(uiButtonDone);
                Layout = new ElementLayout(HAlignment.Left, VAlignment.Top, 0, 0, 0, 0, 154, 189);
                Name = "UIDurationForm";
                // 
                // uiDurationRoller
                // 
                uiDurationRoller.BindingContext = new BindingContext();
                uiDurationRoller.Layout = new ElementLayout(HAlignment.Stretch, VAlignment.Top, 5, 5, 5, 0, 0, 154);
                uiDurationRoller.Name = "uiDurationRoller";
                // The roller's events are re-raised by the handlers below, which the picker
                // listens to.
                uiDurationRoller.SelectionChanged += new EventHandler(uiDurationRoller_SelectionChanged);
                uiDurationRoller.ValueChanged += new EventHandler(uiDurationRoller_ValueChanged);
                uiDurationRoller.DurationPropertyChanged += new EventHandler(uiDurationRoller_DurationPropertyChanged);
                // 
                // uiButtonNone
                // 
                uiButtonNone.Click += uiButtonNone_Click;
                uiButtonNone.Layout = new ElementLayout(HAlignment.Left, VAlignment.Top, 5, 164, 0, 0, 60, 20);
                uiButtonNone.Name = "uiButtonNone";
                uiButtonNone.Text = "None";
                // 
                // uiButtonDone
                // 
                uiButtonDone.Click += uiButtonDone_Click;
                uiButtonDone.Layout = new ElementLayout(HAlignment.Right, VAlignment.Top, 0, 164, 5, 0, 60, 20);
                uiButtonDone.Name = "uiButtonDone";
                uiButtonDone.Text = "Done";

                ResumeLayout();

                // Applied after layout resumes; it sets the None button visible, and the picker
                // may change that through IsNullable.
                ShowNone = true; 
            }

            protected override void OnResize(Size newCtrlSize)
            {
                // The roller layout is reapplied on every resize, before the base class sizes the
                // children.
                uiDurationRoller.Layout = new ElementLayout(HAlignment.Stretch, VAlignment.Top, 5, 5, 5, 0, 0, 154);
               
                base.OnResize(newCtrlSize);
            }

            #region events
            
            public event EventHandler SelectionChanged;
            public event EventHandler ValueChanged;
            public event EventHandler DurationPropertyChanged;
            public event EventHandler NoneClick;
            public event EventHandler DoneClick;

            /// <summary>
            /// Relayed with the roller as sender.
            /// </summary>
            private void uiDurationRoller_SelectionChanged(object sender, EventArgs e)
            {
                if (SelectionChanged != null)
                {
                    SelectionChanged(sender, e);
                }
            }
            private void uiDurationRoller_ValueChanged(object sender, EventArgs e)
            {
                if (ValueChanged != null)
                {
                    ValueChanged(sender, e);
                }
            }
            private void uiDurationRoller_DurationPropertyChanged(object sender, EventArgs e)
            {
                // The form relays out first, so listeners of the relayed event see updated sizes.
                UpdateLayout();
                if (DurationPropertyChanged != null)
                {
                    DurationPropertyChanged(sender, e);
                }
            }
            /// <summary>
            /// Relayed to the picker, which marks the value for commit and closes the drop-down.
            /// </summary>
            private void uiButtonDone_Click(object sender, UIMouseEventArgs e)
            {
                if (DoneClick != null)
                {
                    DoneClick(sender, e);
                }
            }

            /// <summary>
            /// Relayed to the picker, which clears the value and closes the drop-down.
            /// </summary>
            private void uiButtonNone_Click(object sender, UIMouseEventArgs e)
            {
                if (NoneClick != null)
                {
                    NoneClick(sender, e);
                }
            }

            #endregion
            #region properties

            public int DayMax
            {
                get { return uiDurationRoller.DayMax; }
                set { uiDurationRoller.DayMax = value; }
            }

            public int MinuteInterval
            {
                get { return uiDurationRoller.MinuteInterval; }
                set { uiDurationRoller.MinuteInterval = value; }
            }
            
            public TimeSpan? Value
            {
                get { return uiDurationRoller.Value; }
                set { uiDurationRoller.Value = value;}
            }

            /// <summary>
            /// The flag and the None button's visibility are updated together.
            /// </summary>
            public bool ShowNone
            {
                get { return m_showNone; }
                set 
                { 
                    m_showNone = value;
                    uiButtonNone.Visible = value;
                }
            }

            public string NoneButtonText
            {
                get { return uiButtonNone.Text; }
                set { uiButtonNone.Text = value; }
            }

            public string DoneButtonText
            {
                get { return uiButtonDone.Text; }
                set { uiButtonDone.Text = value; }
            }

            #endregion

        }
        
        #endregion

        #region UIDurationPickerControl

        /// <summary>
        /// Hosts a UIDurationPicker, exposes its settings as plain properties, and re-raises its
        /// DurationValueChanged as ValueChanged for the item.
        /// </summary>
        private class UIDurationPickerControl : UIBaseComboBoxControl
        {
            public UIDurationPickerControl()
                : base(new UIDurationPicker())
            {
                // Subscribed once here and removed in Dispose, so a disposed control stops
                // forwarding.
                UIDurationPicker.DurationValueChanged += UIDurationPicker_DurationValueChanged;
            }


            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    UIDurationPicker.DurationValueChanged -= UIDurationPicker_DurationValueChanged;
                }
                base.Dispose(disposing);
            }

            #region events
            public event EventHandler ValueChanged;
            #endregion

            #region callback

            /// <summary>
            /// The picker is passed on as sender.
            /// </summary>
            private void UIDurationPicker_DurationValueChanged(object sender, EventArgs e)
            {
                if (ValueChanged != null)
                {
                    ValueChanged(sender, e);
                }
            }
            #endregion

            #region properties

            protected UIDurationPicker UIDurationPicker
            {
                // The base control's UIControl is the UIDurationPicker passed to the base
                // constructor.
                get { return (UIDurationPicker)UIControl; }
            }


            public int DayMax
            {
                get { return UIDurationPicker.DayMax; }
                set { UIDurationPicker.DayMax = value; }
            }

            public int MinuteInterval
            {
                get { return UIDurationPicker.MinuteInterval; }
                set { UIDurationPicker.MinuteInterval = value; }
            }

            public TimeSpan? Value
            {
                get { return UIDurationPicker.Value; }
                set { UIDurationPicker.Value = value; }
            }
            
            public string NullValueText
            {
                get { return UIDurationPicker.NullValueText; }
                set { UIDurationPicker.NullValueText = value; }
            }

            public string TextFormat
            {
                get { return UIDurationPicker.TextFormat; }
                set { UIDurationPicker.TextFormat = value; }
            }

            public bool IsNullable
            {
                get { return UIDurationPicker.IsNullable; }
                set { UIDurationPicker.IsNullable = value; }
            }

            public string NoneButtonText
            {
                get { return UIDurationPicker.NoneButtonText; }
                set { UIDurationPicker.NoneButtonText = value; }
            }

            public string DoneButtonText
            {
                get { return UIDurationPicker.DoneButtonText; }
                set { UIDurationPicker.DoneButtonText = value; }
            }

            public bool HideDays
            {
                get { return UIDurationPicker.HideDays; }
                set { UIDurationPicker.HideDays = value; }
            }

            #endregion
        }

        #endregion

        #region fields

        /// <summary>
        /// Built with a white colour key, so white pixels become transparent when an image is drawn
        /// with these attributes.
        /// </summary>
        private ImageAttributes m_ImageAttributes;
        private static int ComboSize = 4; //px
        /// <summary>
        /// ComboSize is declared first, so static initialization has set it when this runs: the
        /// rectangle is (1, 8, 7, 4).
        /// </summary>
        private static Rectangle ComboRectangle =
	        new Rectangle(ComboSize / 4, ComboSize * 2, 2 * ComboSize - 1, ComboSize);

        private bool _isNullable;
        /// <summary>
        /// Non-null only between Click and Hide; it is the parent's shared control, borrowed by
        /// this item.
        /// </summary>
        private DetailItemDuration.UIDurationPickerControl _editControl;
        private DetailViewItemStyle<Color> m_style;
        /// <summary>
        /// Localized once per instance; the setters below also push new texts into an open control.
        /// </summary>
        private string _noneText = Platform.GetLocalizedString.Invoke("Cmd.None");
        private string _doneText = Platform.GetLocalizedString.Invoke("Cmd.Done");
        /// <summary>
        /// _format is the user pattern such as "hh:mm", and _formatNative is its composite-format
        /// form; empty means the built-in formats apply.
        /// </summary>
        private string _format = string.Empty;
        private string _formatNative = string.Empty;
        private int _minuteInterval = 5;
        private bool m_isEnabled = true;

        /// <summary>
        /// Argument order matches TimeSpanToString (minutes, hours, days): 2 h 5 min shows as
        /// "02:05" in short form and 1.02:05 as "1:02:05" in long form.
        /// </summary>
        private static string _defaultShortFormat = "{1:00}:{0:00}";
        private static string _defaultLongFormat = "{2}:{1:00}:{0:00}";

        #endregion

        #region constructor

        /// <summary>
        /// Starting non-nullable makes the IsNullable setter replace a null Value with
        /// TimeSpan.Zero.
        /// </summary>
        public DetailItemDuration()
        {
            IsNullable = false;
            m_ImageAttributes = new ImageAttributes();
            m_ImageAttributes.SetColorKey(Color.White, Color.White);
        }

        /// <summary>
        /// EditValue is cleared first, and settings are copied only from another
        /// DetailItemDuration; Value is not copied here, which is why Clone sets it afterwards.
        /// </summary>
        public DetailItemDuration(Item toCopy)
            : base(toCopy)
        {
            EditValue = null;
            if (toCopy is DetailItemDuration)
            {
                IsNullable = ((DetailItemDuration)toCopy).IsNullable;
                Format = ((DetailItemDuration)toCopy).Format;
                NoneText = ((DetailItemDuration)toCopy).NoneText;
                DoneText = ((DetailItemDuration)toCopy).DoneText;
                Converter = ((DetailItemDuration)toCopy).Converter;
                Validate = ((DetailItemDuration)toCopy).Validate;
                MinuteInterval = ((DetailItemDuration)toCopy).MinuteInterval;
            }
            m_ImageAttributes = new ImageAttributes();
            m_ImageAttributes.SetColorKey(Color.White, Color.White);
        }

        #endregion

        #region Item methods

        /// <summary>
        /// The first Click after Hide borrows and configures the shared control; later clicks only
        /// refocus it. base.Click runs in both cases when the item is enabled.
        /// </summary>
        protected override void Click(int yOffset, int parentWidth)
        {
            if (Enabled)
            {
                if (_editControl != null)
                {
                    _editControl.Focus();
                    OnGotFocus(this, new ItemEventArgs(this, 0, Name));
                }
                else
                {
                    // Item events are held back while the control is configured, so setting its
                    // value does not look like a user edit.
                    DisabledEvents = true;

                    // If the parent has no such control, nothing opens and only base.Click runs.
                    _editControl = Parent.GetControl(typeof(UIDurationPickerControl)) as UIDurationPickerControl;
                    if (_editControl != null)
                    {
                        _editControl.HideDays = HideDays;
                        _editControl.ForeColor = GetTextForeColor();
                        _editControl.BackColor = GetTextBackColor();
                        _editControl.Font = TextFont;
                        _editControl.Enabled = true;
                        _editControl.Bounds  = GetActivePartBounds(yOffset);
                        _editControl.IsNullable = IsNullable;
                        _editControl.NullValueText = NoneText;
                        _editControl.NoneButtonText = NoneText;
                        _editControl.DoneButtonText = DoneText;
                        // GetFormat(null) gives the custom format or the long default, so the open
                        // control shows 2 h 30 min as "0:02:30" while the row's Text shows
                        // "02:30".
                        _editControl.TextFormat = GetFormat(null);
                        // The setter forwards the style's increment to the control only when it
                        // differs from the stored interval.
                        MinuteInterval = DetailViewItemStyle.GetMinuteIncrement(ItemStyle);

                        // The TimeSpan getter casts Value; any failure falls back to showing zero.
                        try
                        {
                            if (IsNullable && Value == null)
                            {
                                _editControl.Value = null;
                            }
                            else
                            {
                                _editControl.Value = TimeSpan;
                            }
                        }
                        catch
                        {
                            _editControl.Value = TimeSpan.Zero;
                        }
                        // The item hears the control's changes only from here on, so the values
                        // set during configuration above do not reach EditValue.
                        _editControl.ValueChanged += OnValueChanged;

                        // Events are enabled only around this call and disabled again for the
                        // remaining setup.
                        DisabledEvents = false;   //fire Goot focus event to the control that will loose focus
                        OnGotFocus(this, new ItemEventArgs(this, 0, Name));
                        DisabledEvents = true;

                        _editControl.Show();
                        _editControl.Focus();
                        // The roller opens right away, so one click on the row starts editing.
                        _editControl.DroppedDown = true;
                    }
                    DisabledEvents = false;
                  
                }

                base.Click(yOffset, parentWidth);
            }
        }
 
        protected override void Hide()
        {
            if (_editControl != null)
            {
                _editControl.DroppedDown = false;
                _editControl.Hide();
            }
            base.Hide();
            // Cleared last, so the next Click takes the configuring branch again.
            _editControl = null;
        }

        protected override void DrawItemTextArea(Graphics gr, ref Rectangle textBounds)
        {
            Rectangle tb = textBounds;
            bool isEnabled = this.IsItemAndParentEnabled();
            // At scale 1 and a 200 px text area, the text gets 168 px and the indicator the last
            // 32 px.
            int comboWidth = BaseForm.ScaleCoord(32);

            if (isEnabled)
            {
                tb.Width -= comboWidth;
            }

            DrawAlignmentString(gr, Text, TextFont, GetTextForeBrush(), tb, TextAlign, LineAlign, false);

            if (isEnabled)
            {
                tb.X += tb.Width;
                tb.Width = comboWidth;
                // Reads m_style, so ItemStyle must be assigned before an enabled item is drawn.
                ItemHyperlink.DrawDropDownIndicator(gr, tb, m_style.EditorForegroundColor);
            }
        }

        protected override void DrawItemLabelArea(Graphics gr, Rectangle labelBounds)
        {
            // The asterisk is drawn first and may shrink labelBounds before the base draws the
            // label.
            this.DrawAsteriskLabel(gr, ref labelBounds);
            base.DrawItemLabelArea(gr, labelBounds);
        }

        /// <summary>
        /// Pushes an outside value into the open control: null is ignored unless the item is
        /// nullable, and anything that is neither null nor a TimeSpan is parsed from its string
        /// form.
        /// </summary>
        protected override void UpdateControl(object value)
        {
            if (_editControl != null)
            {
                if (value == null)
                {
                    if (IsNullable)
                    {
                        _editControl.Focus();
                        _editControl.Value = null;
                    }
                }
                else
                {
                    if (value is TimeSpan)
                    {
                        _editControl.Value = (TimeSpan)value;
                    }
                    else
                    {
                        _editControl.Value = StringToTimeSpan(Convert.ToString(value));
                    }
                }
            }
        }

        protected override void MoveTop(int offset)
        {
            if (_editControl != null)
            {
                // The overlaid control moves with the row when the view scrolls by offset.
                _editControl.Top += offset;
            }
            base.MoveTop(offset);
        }

        protected override int GetMinimumHeight()
        {
            return DetailItem.MinHeight;
        }

        public override string ToString()
        {
            // Falls back from Name to the site name and then to the type name.
            return string.IsNullOrEmpty(Name) ? (Site != null ? Site.Name : "DetailItemDuration") : Name;
        }

        public override Item Clone()
        {
            // The copy constructor brings the settings, and Value is assigned afterwards through
            // the converting setter.
            return new DetailItemDuration(this)
            {
                Value = Value
            };
        }
        #endregion

        #region private methods

        /// <summary>
        /// A custom format always wins; otherwise a value under one day gets the short format,
        /// while null or longer values get the long format.
        /// </summary>
        private string GetFormat(TimeSpan? val)
        {
            return string.IsNullOrEmpty(_formatNative) ? 
                (val.HasValue && val.HasValue && val.Value.Days <= 0 ? _defaultShortFormat : _defaultLongFormat) :
                _formatNative;
        }

        /// <summary>
        /// Turns a pattern such as "d.hh:mm" into "{2}.{1:00}:{0:00}" for string.Format, keeping
        /// the minutes, hours, days argument order.
        /// </summary>
        private string GetNativeFormat(string format)
        {
            if (string.IsNullOrEmpty(format))
            {
                return format;
            }

            // Backslash escapes go first, and double letters are replaced before single ones so
            // that "mm" becomes one padded argument rather than two; the inserted text holds no
            // letters, so later replacements leave it alone.
            format = format.Replace(@"\", "").Replace(@"mm", "{0:00}").Replace(@"m", "{0}");
            format = format.Replace(@"hh", "{1:00}").Replace(@"h", "{1}");
            format = format.Replace(@"dd", "{2:00}").Replace(@"d", "{2}");
            return format;
        }

        /// <summary>
        /// Tries TimeSpan.Parse first, then an exact DateTime parse with the item's format, first
        /// in the current culture and then in the invariant one; an exception from the last attempt
        /// reaches the caller.
        /// </summary>
        private TimeSpan StringToTimeSpan(string value)
        {
            try
            {
                return TimeSpan.Parse(value);
            }
            catch (Exception)
            {
                string format = GetFormat(null);
                try
                {
                    // TimeOfDay keeps only the time within one day, so any day part is lost on
                    // this path.
                    return DateTime.ParseExact(value, format, DateTimeFormatInfo.CurrentInfo).TimeOfDay;
                }
                catch (Exception)
                {
                    return DateTime.ParseExact(value, format, DateTimeFormatInfo.InvariantInfo).TimeOfDay;
                }
            }
        }
        private string TimeSpanToString(TimeSpan value, string format)
        {
            if (string.IsNullOrEmpty(format))
            {
                // An empty format falls back to the long days:hours:minutes form.
                format = _defaultLongFormat;
            }

            return string.Format(format, value.Minutes, value.Hours, value.Days);
        }

        #endregion

        #region events

        /// <summary>
        /// Copies the control's value into EditValue, turning null into zero when the item is not
        /// nullable.
        /// </summary>
        private void OnValueChanged(object sender, EventArgs e)
        {
            if (_editControl != null)
            {
                if (!IsNullable && _editControl.Value == null)
                {
                    EditValue = TimeSpan.Zero;
                }
                else
                {
                    EditValue = _editControl.Value;
                }
            }
        }

        #endregion

        #region public properties

        /// <summary>
        /// The same text serves as the None button caption and as the control's null display.
        /// </summary>
        public string NoneText
        {
            get { return _noneText; }
            set
            {
                _noneText = value;
                if (_editControl != null)
                {
                    _editControl.NoneButtonText = value;
                    _editControl.NullValueText = value;
                }
            }
        }

        public string DoneText
        {
            get { return _doneText; }
            set
            {
                _doneText = value;
                if (_editControl != null)
                {
                    _editControl.DoneButtonText = value;
                }
            }
        }

        /// <summary>
        /// Forwarded to an open control only when it changes.
        /// </summary>
        public int MinuteInterval
        {
            get { return _minuteInterval; }
            set
            {
                if (_minuteInterval != value)
                {
                    _minuteInterval = value;
                    if (_editControl != null)
                    {
                        _editControl.MinuteInterval = _minuteInterval;
                    }
                }
            }
        }

        /// <summary>
        /// Each assignment recomputes the composite form and raises OnPropertyChanged, even when
        /// the value is the same.
        /// </summary>
        public virtual string Format
        {
            get { return _format; }
            set
            {
                _format = value;
                _formatNative = GetNativeFormat(_format);
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Null shows NoneText; otherwise the value is formatted with the short or long format,
        /// falling back to TimeSpan.ToString if formatting throws.
        /// </summary>
        public override string Text
        {
            get
            {
                if (EditValue == null)
                {
                    return NoneText;
                }
                else
                {
                    var value = TimeSpan;
                    try
                    {
                        string format = GetFormat(value); ;
                        return TimeSpanToString(value, format);
                    }
                    catch
                    {
                        return value.ToString();
                    }
                }
            }
            set { base.Text = value; }
        }

        /// <summary>
        /// TimeSpan is stored as is, DateTime keeps only its time of day (14:30 on any date becomes
        /// 14:30:00), and other values are parsed from their string form, which may throw.
        /// </summary>
        public override object Value
        {
            get
            {
                return base.Value;
            }
            set
            {
                if (value != null)
                {
                    if (value is TimeSpan)
                    {
                        base.Value = value;
                    }
                    else if (value is DateTime)
                    {
                        base.Value = ((DateTime)value).TimeOfDay;
                    }
                    else
                    {
                        base.Value = StringToTimeSpan(Convert.ToString(value));
                    }
                }
                else
                {
                    base.Value = value;
                }
            }
        }

        /// <summary>
        /// Reads null as TimeSpan.Zero; writing goes through the converting Value setter.
        /// </summary>
        public TimeSpan TimeSpan
        {
            get 
            {
                object value = Value;
                return value != null ? (TimeSpan)value : TimeSpan.Zero;
            }
            set
            {
                Value = value;
            }
        }

        /// <summary>
        /// Null unless the item is currently editing.
        /// </summary>
        public override Control Control
        {
            get { return _editControl; }
        }

        /// <summary>
        /// Called with true when IDetailItem.Value is read and false when it is written, in both
        /// cases with the value to convert.
        /// </summary>
        public Func<bool, object, object> Converter { get; set; }

        public bool HideDays { get; set; }

        string IDetailItem.Label
        {
            get { return Label; }
            // A label change lays the item out again, since the label may need a different size.
            set { Label = value; this.Layout(); }
        }

        string IDetailItem.Name
        {
            get { return Name; }
            set { Name = value; }
        }

        string IDetailItem.DataMember
        {
            get { return DataMember; }
            set { DataMember = value; }
        }

        string IDetailItem.ErrorMessage
        {
            get { return ErrorMessage; }
            set { ErrorMessage = value; }
        }

        string IDetailItem.SupportingText
        {
            get { return SupportingText; }
            set { SupportingText = value; }
        }

        public bool IsEnabled
        {
            get { return m_isEnabled; }
            set
            {
                m_isEnabled = value;
                // The stored flag is applied at once through UpdateEnabled.
                this.UpdateEnabled();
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

        /// <summary>
        /// Switching nullability off replaces a null Value with zero; switching it on leaves the
        /// value as it is.
        /// </summary>
        public bool IsNullable
        {
            get
            {
                return _isNullable;
            }
            set
            {
                _isNullable = value;
                if (!value && Value == null)
                {
                    Value = TimeSpan.Zero;
                }
            }
        }

        object IDetailItem.Value
        {
            // Without a Converter, values pass through unchanged.
            get { return Converter == null ? Value :  Converter(true, Value); }
            set { Value = Converter != null ? Converter(false, value) : value; }
        }

        public IDetailViewItemStyle ItemStyle
        {
            get
            {
                return m_style;
            }
            set
            {
                // The incoming style is converted to the platform style, stored, and applied to
                // the item.
                InternalSetStyle(value.ToPlatformStyle());
            }
        }
        #endregion

        #region private methods
        
        private void InternalSetStyle(DetailViewItemStyle<Color> style)
        {
            m_style = style;
            this.ApplyStyle(m_style);
        }
        #endregion
    }
}
