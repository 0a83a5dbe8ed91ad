/*
 * Shows a duration as three scrolling lists for days, hours and minutes, with None and Done image
 * buttons below them. The Value setter turns the duration in seconds into list selections in
 * LoadCombos. A row click turns the selections back into seconds and raises ValueChanged. The
 * minutes list steps by m_minuteIncrement, so durations are stored to whole seconds but chosen in
 * those steps. m_value holds the seconds and m_isNull holds the null flag.
 */
namespace Renvaren.UI.WindowsRT.DateTimePicker
{
    using System;
    using Microsoft.UI.Xaml;
    using Microsoft.UI.Xaml.Controls;
	using Microsoft.UI.Xaml.Media;
	using Microsoft.UI.Xaml.Media.Imaging;

    public class DurationPicker : Grid
    {
        const int ItemHeight = 40;
		bool m_isNull;
        bool m_ignoreChangeEvent;
        /// <summary>
        /// Step between minute rows; the minutes list has 60 divided by this many rows.
        /// </summary>
        readonly int m_minuteIncrement;
        AdvancedListEx[] m_combo;
        int m_value;

        /// <summary>
        /// Constructor
        /// </summary>
        public DurationPicker(bool hideDays, int minuteIncrement = 5)
        {
            m_minuteIncrement = minuteIncrement;
            Background = (SolidColorBrush)Platform.AppStyle.FormBackground;

            m_combo = new AdvancedListEx[3];
            string[] s = { "{0} Days", "{0} Hours", "{0} Minutes" };
            for (int i = 0; i < m_combo.Length; i++)
            {
                AdvancedListEx combo = new AdvancedListEx();
                AddTemplates(combo, s[i]);
                combo.TemplateIndex = 0;
                combo.SelectedTemplateIndex = 1;
                combo.RowClick += DatePicker_RowClick;
                // With hideDays, the days column gets zero width, so only the hours and minutes
                // lists take space.
                int w = (hideDays && i == 0) ? 0 : 1;
				ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(w, GridUnitType.Star) });
                Microsoft.UI.Xaml.Controls.Grid.SetColumn(combo, i);
                m_combo[i] = combo;
                Children.Add(combo);
            }

            // The starting value is two hours. The lists are filled only when Value is set,
            // because LoadCombos runs only from the setter.
            m_value = 2 * 3600;
            RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });
            RowDefinitions.Add(new RowDefinition() { Height = new GridLength(ItemHeight, GridUnitType.Pixel) });

            string[] strings = { "Picker-None.png", "Picker-Done.png" };
            for (int i = 0; i < strings.Length; i++)
            {
                string str = strings[i];
                ImageSource imageSource = BaseForm.ImageProvider.GetImage("Buttons", str, 0, 0);
                Button b = new Button()
                {
                    Content = new Image() { Source = imageSource, Stretch = Microsoft.UI.Xaml.Media.Stretch.None },
                    Tag = i,
                    VerticalAlignment = VerticalAlignment.Bottom,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    BorderThickness = new Microsoft.UI.Xaml.Thickness(0),
                };

                Microsoft.UI.Xaml.Controls.Grid.SetRow(b, 1);
                // Puts the two buttons under the hours and minutes columns when days are hidden,
                // otherwise under the first and last columns.
                if (hideDays)
                    Microsoft.UI.Xaml.Controls.Grid.SetColumn(b, i + 1);
                else
                    Microsoft.UI.Xaml.Controls.Grid.SetColumn(b, i * 2);
                b.Click += button_Click;
                Children.Add(b);
            }
        }

        public bool IsNullable
        {
            // Children hold the three lists and then the buttons, so index 3 is the first button,
            // the None image.
            get { return this.Children[3].Visibility == Visibility.Visible; }
            set { this.Children[3].Visibility = value ? Visibility.Visible : Visibility.Collapsed; }
        }

        void button_Click(object sender, RoutedEventArgs e)
        {
            DatePickerButton btn = (DatePickerButton)(int)((Button)sender).Tag;
            // Only a tag matching DatePickerButton.Today makes the value null. Any other tag
            // clears the null flag, and ValueChanged and Closed are raised in both cases.
            if (btn == DatePickerButton.Today)
                m_isNull = true;
            else
                m_isNull = false;
            OnValueChanged();
            if (Closed != null)
                Closed(this, EventArgs.Empty);
        }

        /// <summary>
        /// Adds an unselected template and a selected one. Only the selected one gets the unit
        /// format string, such as "{0} Hours".
        /// </summary>
        void AddTemplates(AdvancedListEx combo, string formatString)
        {
            for (int i = 0; i < 2; i++)
            {
                bool isSelected = (i & 0x1) != 0;
                RowTemplate rt = new RowTemplate() { Width = 100, Height=ItemHeight, 
                    Background = (int)(isSelected ? Platform.AppStyle.ListSelBackground : Platform.AppStyle.ListBackground) };
                TextCell c = new TextCell() {
                    VerticalAlignment = ContentAlignment.Center,
                    Anchor = ListCellAnchor.Top | ListCellAnchor.Bottom | ListCellAnchor.Left,
					Bounds = new Windows.Foundation.Rect(5,0,90,40),
                    Foreground = (int)(isSelected ? Platform.AppStyle.ListSelForeground : Platform.AppStyle.ListForeground),
                    FontSize = 16,
                    FormatString = isSelected ? formatString : null,
                    CellSource = new ListCellSource() { Data = "", IsConstant = false }
                };
                rt.CellTemplates.Add(c);
                combo.Templates.Add(rt);
            }
        }

        public TimeSpan? Value
        {
            get
            {
                if (m_isNull)
                    return null;
                return TimeSpan.FromSeconds(m_value);
            }
            set
            {
                m_isNull = !value.HasValue;
                // A null value becomes zero seconds; the fractional part of the seconds is cut off
                // by the cast.
                m_value = (int)value.GetValueOrDefault().TotalSeconds;
                LoadCombos();
            }
        }

        public event EventHandler ValueChanged;

        void OnValueChanged()
        {
            if (ValueChanged != null)
                ValueChanged(this, EventArgs.Empty);
        }

        public event EventHandler Closed;

        /// <summary>
        /// Despite their names, h holds days, m holds hours and s holds minutes. For example, days
        /// 1, hours 2 and minute row 3 with a step of 5 give 86400 + 7200 + 900 = 94500 seconds.
        /// </summary>
        void DatePicker_RowClick(object sender, EventArgs e)
        {
            if (!m_ignoreChangeEvent)
            {
                int h = GetComboValue(0);
                int m = GetComboValue(1);
                int s = GetComboValue(2) * m_minuteIncrement;
                m_isNull = false;
                m_value = h * 24 * 3600 + m * 3600 + s * 60;
                OnValueChanged();
            }
        }

        void LoadCombos()
        {
            m_ignoreChangeEvent = true;

            // Splits m_value into whole days, the leftover hours and the leftover minutes in
            // steps. For example, 94500 seconds gives 1 day, 2 hours and minute row 3, which is
            // shown as "15".
            int val = m_value / (24 * 60 * 60);
            m_combo[0].DataSource = new FakeIntList(0, 10);
            SetComboValue(0, val);

            val = (m_value % (24 * 60 * 60)) / 3600;
            m_combo[1].DataSource = new FakeIntList(0, 24);
            SetComboValue(1, val);

            val = (m_value % 3600) / (60 * m_minuteIncrement);
            // Each minute row shows its minute value with two digits, such as "05" for row 1 when
            // the step is 5.
            m_combo[2].DataSource = new FakeIntList(0, 60 / m_minuteIncrement, z => {
                return string.Format("{0:00}", z * m_minuteIncrement);
            });
            SetComboValue(2, val);

            m_ignoreChangeEvent = false;
        }

        void SetComboValue(int index, int value)
        {
            AdvancedListEx combo = m_combo[index];
            FakeIntList ds = (FakeIntList)combo.DataSource;
            // Turns a value into a row index by subtracting the list's Start.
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
