/*
 * Shows a date as three side-by-side scrolling lists for year, month and day, ordered to follow
 * the current culture's short date pattern, with Today, None and Done image buttons below them.
 * Setting Value fills the lists through LoadCombos and UpdateDaysCombo. A row click reads all
 * three lists back through GetComboValue and builds the new date in SetValue, which raises
 * ValueChanged. m_value and m_isNull hold the date and its null flag, and the time of day in
 * m_value is carried over to each new date.
 */
namespace Renvaren.UI.WindowsRT.DateTimePicker
{
    using System;
    using Microsoft.UI.Xaml;
    using Microsoft.UI.Xaml.Controls;
    using Microsoft.UI.Xaml.Media;
    using Microsoft.UI.Xaml.Media.Imaging;
using System.Globalization;
using System.Collections.Generic;

    public class DatePicker : Grid
    {
        /// <summary>
        /// Row height in pixels, used for the list rows and for the height of the button row.
        /// </summary>
        const int ItemHeight = 40;
        bool m_isNull;
        /// <summary>
        /// Set while LoadCombos assigns selections, so DatePicker_RowClick skips its work until the
        /// lists are consistent.
        /// </summary>
        bool m_ignoreChangeEvent;
        /// <summary>
        /// These starting positions are replaced in the constructor: all three are reset to -1 and
        /// then set from the culture's date pattern.
        /// </summary>
        int m_monthIndex = 1;
        int m_dayIndex = 2;
        int m_yearIndex;
        DateTime m_value;
        /// <summary>
        /// The three lists in column order; m_yearIndex, m_monthIndex and m_dayIndex say which list
        /// holds which date part.
        /// </summary>
        AdvancedListEx[] m_combo;

        /// <summary>
        /// Constructor
        /// </summary>
        public DatePicker(Grid parent = null)
        {
            Background = (SolidColorBrush)Platform.AppStyle.FormBackground;

            m_combo = new AdvancedListEx[3];
            List<RowTemplate> templates = new List<RowTemplate>();
            // Builds four row templates, with bit 0 of i meaning selected colours and bit 1
            // meaning bold text. Index 0 is plain, 1 is selected, 2 is bold and 3 is bold and
            // selected, which is the numbering GetItemTemplate returns.
            for (int i = 0; i < 4; i++)
            {
                bool isSelected = (i & 0x1) != 0;
                bool isBold = (i & 0x2) != 0;

                RowTemplate rt = new RowTemplate() { Width=100, Height=ItemHeight,
                    Background = (int)(isSelected ? Platform.AppStyle.ListSelBackground : Platform.AppStyle.ListBackground) };
                TextCell c = new TextCell() {
                    TextTrimming = false, TextWrapping = false,
                    VerticalAlignment = ContentAlignment.Center,
                    Anchor = ListCellAnchor.Top | ListCellAnchor.Bottom | ListCellAnchor.Left | ListCellAnchor.Right,
                    Bounds= new Windows.Foundation.Rect(5, 0, 90, ItemHeight),
                    Foreground = (int)(isSelected ? Platform.AppStyle.ListSelForeground : Platform.AppStyle.ListForeground),
                    FontSize = 16,
                    FontWeight = isBold ? FontWeight.Bold : FontWeight.Normal,
                    CellSource = new ListCellSource() { Data = "", IsConstant = false }
                };
                rt.CellTemplates.Add(c);

                templates.Add(rt);
            }

            for (int i = 0; i < m_combo.Length; i++)
            {
                AdvancedListEx combo = new AdvancedListEx();
                foreach (RowTemplate rt in templates)
                    combo.Templates.Add(rt);
                combo.TemplateIndex = 0;
                combo.SelectedTemplateIndex = 1;
                // The selector's third argument is ignored. The selected flag and the row value go
                // to GetItemTemplate together with this list, so it can tell which date part the
                // list shows.
                combo.TemplateSelector = (a, b, c) => GetItemTemplate(combo, a, b);
                combo.RowClick += DatePicker_RowClick;
                ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
                Microsoft.UI.Xaml.Controls.Grid.SetColumn(combo, i);
                m_combo[i] = combo;
                Children.Add(combo);
            }
            // Appending "yMd" makes sure every part gets a column even if the pattern lacks a
            // letter. For "M/d/yyyy", the first M gives month column 0, then d gives day column 1,
            // then y gives year column 2; later repeats are ignored because each index is taken
            // only while it is still -1.
            string format = CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern + "yMd";
            m_yearIndex = m_monthIndex = m_dayIndex = -1;
            int j = 0;
            for (int i = 0; i < format.Length; i++)
            {
                char c = format[i];
                if (c == 'y' && m_yearIndex == -1)
                    m_yearIndex = j++;
                else if (c == 'M' && m_monthIndex == -1)
                    m_monthIndex = j++;
                else if (c == 'd' && m_dayIndex == -1)
                    m_dayIndex = j++;
            }

            RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });
            // When no parent grid is passed, the buttons go into this grid. It then has a star row
            // 0 for the lists and the fixed-height row 1 added next.
            if (parent == null)
                parent = this;
            parent.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(ItemHeight, GridUnitType.Pixel) });

            string[] strings = { "Picker-Today.png", "Picker-None.png", "Picker-Done.png" };
            for (int i = 0; i < strings.Length; i++)
            {
                string str = strings[i];
                AccessibleButton b = AddPickerButton(str);
                // Removes the 7-character "Picker-" prefix and the extension, so
                // "Picker-Today.png" gives the label "Today".
                b.AccesibilityLabel = str.Substring(7, str.IndexOf('.') - 7);
                // The tag is the button's position, 0 to 2, which button_Click casts to
                // DatePickerButton.
                b.Tag = i;
                Microsoft.UI.Xaml.Controls.Grid.SetRow(b, 1);
                Microsoft.UI.Xaml.Controls.Grid.SetColumn(b, i);
                b.Click += button_Click;
                parent.Children.Add(b);
            }

            // The initial value carries a 9:00 time of day, which SetValue keeps when the date
            // changes later.
            Value = DateTime.Today.AddHours(9);
        }

        internal AccessibleButton AddPickerButton(string image)
        {
            ImageSource imageSource = BaseForm.ImageProvider.GetImage("Buttons", image, 0, 0);
            AccessibleButton button = new AccessibleButton()
            {
                Content = new Image() { Source = imageSource, Stretch = Microsoft.UI.Xaml.Media.Stretch.None },
                VerticalAlignment = VerticalAlignment.Bottom, HorizontalAlignment = HorizontalAlignment.Left,
                BorderThickness = new Microsoft.UI.Xaml.Thickness(0),
                Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent)
            };

            return button;
        }

        public void FocusPopup(FocusState state)
        {
            // Focuses the first list on the screen, whichever date part it shows.
            m_combo[0].Focus(state);
        }

        public bool IsNullable
        {
            // When this grid is the parent, its children are the three lists and then the three
            // buttons, so index 4 is the None button.
            get { return this.Children[4].Visibility == Visibility.Visible; }
            set { this.Children[4].Visibility = value ? Visibility.Visible : Visibility.Collapsed; }
        }

        void button_Click(object sender, RoutedEventArgs e)
        {
            DatePickerButton btn = (DatePickerButton)(int)((Button)sender).Tag;
            // If anyone handles TodayClicked, the event is raised and the method returns at once,
            // so neither the value nor Closed is changed or raised.
            if (btn == DatePickerButton.Today)
            {
                if (TodayClicked != null)
                {
                    TodayClicked(this, EventArgs.Empty);
                    return;
                }
                else
                    SetValue(DateTime.Today);
            }
            else if (btn == DatePickerButton.None)
                SetValue(null);
            else
                SetValue(m_value);

            if (Closed != null)
                Closed(this, EventArgs.Empty);
        }

        public DateTime? Value
        {
            get
            {
                if (m_isNull)
                    return null;
                return m_value;
            }
            set
            {
                m_isNull = !value.HasValue;
                // A null value still keeps today's date in m_value, so the lists show something
                // while Value returns null.
                m_value = value ?? DateTime.Today;
                LoadCombos();
            }
        }

        public event EventHandler TodayClicked;

        public event EventHandler ValueChanged;

        public event EventHandler Closed;

        /// <summary>
        /// Returns a template index from the scheme built in the constructor: 0 or 1 for a plain
        /// row, plus 2 when the row's value equals the current year, month or day. For example, if
        /// the month list starts at 1 and the current month is 3, list index 2 is compared with the
        /// row value and gets bold when it matches.
        /// </summary>
        int GetItemTemplate(AdvancedListEx source, object value, bool isSelected)
        {
            DateTime now = DateTime.Now;
            int itemValue;
            if (source == m_combo[m_yearIndex])
                itemValue = now.Year;
            else if (source == m_combo[m_monthIndex])
                itemValue = now.Month;
            else
                itemValue = now.Day;

            int template = isSelected ? 1 : 0;
            FakeIntList list = (FakeIntList)source.DataSource;
            itemValue -= list.Start;
            if (itemValue < 0 || itemValue >= list.Count || !list[itemValue].Equals(value))
                return template;
            return template + 2;
        }

        void DatePicker_RowClick(object sender, EventArgs e)
        {
            if (!m_ignoreChangeEvent)
            {
                // A year or month change can change the number of days, so the day list is rebuilt
                // and keeps the current day, capped to the new month length.
                if (sender != m_combo[m_dayIndex])
                    UpdateDaysCombo(-1);

                int y = GetComboValue(m_yearIndex);
                int m = GetComboValue(m_monthIndex);
                int d = GetComboValue(m_dayIndex);
                // Builds a date with no time part; SetValue then takes the hour, minute and second
                // from the previous value.
                SetValue(new DateTime(y, m, d));
            }
        }

        /// <summary>
        /// Updates m_value and m_isNull and raises ValueChanged, but does not reload the lists;
        /// only the Value setter does that.
        /// </summary>
        void SetValue(DateTime? val)
        {
            m_isNull = true;
            if (val!= null)
            {
                DateTime dt = val.Value;
                // The new date keeps the previous time of day and is marked as local time.
                m_value = new DateTime(dt.Year, dt.Month, dt.Day, m_value.Hour, m_value.Minute, m_value.Second, DateTimeKind.Local);
                m_isNull = false;
            }
            if (ValueChanged != null)
                ValueChanged(this, EventArgs.Empty);
        }        

        void LoadCombos()
        {
            m_ignoreChangeEvent = true;
            DateTime value = this.m_value;
            // Each list gets a new data source before its selection is set, because SetComboValue
            // turns a value into an index by subtracting the list's Start.
            m_combo[m_yearIndex].DataSource = new FakeIntList(1900, 200);
            SetComboValue(m_yearIndex, value.Year);
            m_combo[m_monthIndex].DataSource = new FakeIntList(1, 12, z => {
                DateTimeFormatInfo info = CultureInfo.CurrentCulture.DateTimeFormat;
                return info.GetMonthName(z);
            });
            SetComboValue(m_monthIndex, value.Month);
            // The day list is built last because its length depends on the year and month just
            // selected.
            UpdateDaysCombo(value.Day);
            m_ignoreChangeEvent = false;
        }

        void UpdateDaysCombo(int select)
        {
            // A non-positive select means "keep the current day". For example, day 31 with the
            // month changed to February 2023 gives max 28, so 28 is selected.
            if (select <= 0)
                select = GetComboValue(m_dayIndex);
            int y = GetComboValue(m_yearIndex);
            int m = GetComboValue(m_monthIndex);
            int max = DateTime.DaysInMonth(y, m);
            m_combo[m_dayIndex].DataSource = new FakeIntList(1, max, z => {
                // Each day row shows its number followed by the weekday name in the current
                // culture for that year and month.
                return z + " " + new DateTime(y, m, z).ToString("dddd");
            });
            if (select > max)
                select = max;
            SetComboValue(m_dayIndex, select);
        }

		void SetComboValue(int index, int value)
		{
			AdvancedListEx combo = m_combo[index];
			FakeIntList ds = (FakeIntList)combo.DataSource;
			// Turns a value into a row index, for example year 2024 in a list starting at 1900
			// gives index 124.
			int sel = value - ds.Start;
			combo.SelectedIndex = sel;
		}

		int GetComboValue(int index)
		{
			AdvancedListEx combo = m_combo[index];
			FakeIntList ds = (FakeIntList)combo.DataSource;
			int sel = combo.SelectedIndex;
			// When nothing is selected, the list's first value is used instead.
			if (sel < 0)
				return ds.Start;
			return ds.Start + sel;
		}

	}
}
