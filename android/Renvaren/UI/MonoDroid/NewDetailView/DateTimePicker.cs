/*
 * A date and time entry control built from up to six scrolling wheels (year, month, day, hour,
 * minute, AM/PM), with optional "none" and "today" image buttons. The control is the data source
 * for every wheel: it supplies each wheel's entry count and labels, and converts between a
 * DateTime and wheel indices through SetDate and GetDate. Every wheel index change goes through
 * OnSelectedIndexChanged, which fixes days past the month's end, clamps the value to
 * Minimum/Maximum and marks it dirty. A separate _isNull flag lets Date report null while the
 * wheels still show a date. OnMeasure and OnLayout size the wheels from text widths computed in
 * UpdateWidths, while D-pad keys move a selection across wheels and buttons and the Done event
 * ends editing.
 */
using System;
using System.Globalization;
using System.Linq;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Views.Accessibility;
using Android.Widget;

namespace Renvaren.UI.MonoDroid.NewDetailView
{
	public class DateTimePicker : ViewGroup, IPickerDataSource
	{
		/// <summary>
		/// Decides which wheel groups are visible; the Parts setter applies it to the wheels'
		/// visibility, and GetDate uses it to substitute today's date or midnight.
		/// </summary>
		private ItemDateTimeParts _parts;
		private Picker _yearsPicker;
		private Picker _monthsPicker;
		private Picker _daysPicker;
		private Picker _hoursPicker;
		private Picker _minutesPicker;
		private Picker _ampmPicker;
		private ImageView _noneButton;
		private ImageView _todayButton;
		private Paint _selectorPaint;
		/// <summary>
		/// Pixel widths filled by UpdateWidths from the wheels' bold text paint; OnMeasure uses
		/// them as each wheel's preferred width and OnLayout uses _pickerWidth as the gap between
		/// date and time groups.
		/// </summary>
		private int _yearsPickerWidth;
		private int _shortMontsPickerWidth;
		private int _daysPickerWidth;
		private int _pickerWidth;
		private int _spaceWidth;
		/// <summary>
		/// True when the culture's short time text contains an AM or PM designator; then the hours
		/// wheel has 12 entries and the AM/PM wheel is shown.
		/// </summary>
		private bool _ampmVisible;
		/// <summary>
		/// While true, Date returns null whatever the wheels show; any wheel index change clears
		/// it.
		/// </summary>
		private bool _isNull;
		private bool _showDayNames;

		/// <summary>
		/// Year wheel index 0 stands for Minimum.Year, so every year index is relative to this
		/// value; its setter truncates it to midnight and the Maximum setter moves Maximum to the
		/// last tick of a day.
		/// </summary>
		private DateTime _minimum;
		private DateTime _maximum;
		/// <summary>
		/// Minute step: the minute wheel has 60 / _timeIncrement entries and entry i means minute i
		/// * _timeIncrement, e.g. 15 gives 0, 15, 30, 45.
		/// </summary>
		private int _timeIncrement;

		private bool _allowNone;
		private Bitmap _noneImage;
		private Bitmap _todayImage;

		private Color _backgroundColor;

		/// <summary>
		/// The wheel or button that key events and D-pad navigation act on; its Selected flag is
		/// the visible keyboard highlight.
		/// </summary>
		private View _selectedControl;

		public event EventHandler Done;

		public DateTimePicker(Context context) : base(context)
		{
			_minimum = DateTime.MinValue;
			_maximum = DateTime.MaxValue;
			_parts = ItemDateTimeParts.DateAndTime;
			_timeIncrement = 1;
			_showDayNames = true;

			// Runs before any wheel exists, so the override's null checks only let it store the
			// color for buttons created later.
			SetBackgroundColor(Design.AppColors.FormItemBackground);
			// ViewGroup skips OnDraw by default; drawing is needed here for the selector lines.
			this.SetWillNotDraw(false);

			_selectorPaint = new Paint();
			_selectorPaint.StrokeWidth = 1;
			_selectorPaint.Color = Design.AppColors.FormItemLink;

			var info = CultureInfo.CurrentCulture.DateTimeFormat;
			// Formats the current time with the culture's short pattern to detect a 12-hour clock.
			var tmp = DateTime.Now.ToShortTimeString();
			_ampmVisible = tmp.Contains(info.AMDesignator) || tmp.Contains(info.PMDesignator);

			_yearsPicker = new Picker(context);
			// Each wheel asks this control for counts and texts; the IPickerDataSource methods
			// tell the wheels apart by reference.
			_yearsPicker.DataSource = this;
			_yearsPicker.CanHandleKeyboardInput = true;
			_yearsPicker.HandleAllKeyEvents = false;
			HookPickerEventHandlers(_yearsPicker, true);
			this.AddView(_yearsPicker);
			// Unlike the years wheel, the months wheel wraps, so scrolling past December returns
			// to January.
			_monthsPicker = new Picker(context);
			_monthsPicker.DataSource = this;
			_monthsPicker.Wrap = true;
			_monthsPicker.CanHandleKeyboardInput = true;
			_monthsPicker.HandleAllKeyEvents = false;
			HookPickerEventHandlers(_monthsPicker, true);
			this.AddView(_monthsPicker);
			_daysPicker = new Picker(context);
			_daysPicker.DataSource = this;
			_daysPicker.Wrap = true;
			_daysPicker.CanHandleKeyboardInput = true;
			_daysPicker.HandleAllKeyEvents = false;
			HookPickerEventHandlers(_daysPicker, true);
			this.AddView(_daysPicker);
			_hoursPicker = new Picker(context);
			_hoursPicker.DataSource = this;
			_hoursPicker.Wrap = true;
			_hoursPicker.CanHandleKeyboardInput = true;
			_hoursPicker.HandleAllKeyEvents = false;
			HookPickerEventHandlers(_hoursPicker, true);
			this.AddView(_hoursPicker);
			_minutesPicker = new Picker(context);
			_minutesPicker.DataSource = this;
			_minutesPicker.Wrap = true;
			_minutesPicker.CanHandleKeyboardInput = true;
			_minutesPicker.HandleAllKeyEvents = false;
			HookPickerEventHandlers(_minutesPicker, true);
			this.AddView(_minutesPicker);
			_ampmPicker = new Picker(context);
			_ampmPicker.DataSource = this;
			_ampmPicker.Visibility = _ampmVisible ? ViewStates.Visible : ViewStates.Gone;
			_ampmPicker.CanHandleKeyboardInput = true;
			_ampmPicker.HandleAllKeyEvents = false;
			HookPickerEventHandlers(_ampmPicker, true);
			this.AddView(_ampmPicker);

			// Must run after the wheels exist, since widths are measured with their bold paint.
			UpdateWidths();

			// Positions all wheels on the current time; with the default Minimum of year 1, the
			// year index is the current year minus 1.
			this.Date = DateTime.Now;
			_selectedControl = _yearsPicker;
		}

		protected DateTimePicker(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
		{
		}

		/// <summary>
		/// Each wheel's handlers are unhooked before it is removed and disposed, so no later event
		/// reaches this control; the null checks let Dispose run more than once.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				_noneImage = null;
				_todayImage = null;

				if (_yearsPicker != null)
				{
					HookPickerEventHandlers(_yearsPicker, false);
					RemoveView(_yearsPicker);
					_yearsPicker.Dispose();
					_yearsPicker = null;
				}
				if (_monthsPicker != null)
				{
					HookPickerEventHandlers(_monthsPicker, false);
					RemoveView(_monthsPicker);
					_monthsPicker.Dispose();
					_monthsPicker = null;
				}
				if (_daysPicker != null)
				{
					HookPickerEventHandlers(_daysPicker, false);
					RemoveView(_daysPicker);
					_daysPicker.Dispose();
					_daysPicker = null;
				}
				if (_hoursPicker != null)
				{
					HookPickerEventHandlers(_hoursPicker, false);
					RemoveView(_hoursPicker);
					_hoursPicker.Dispose();
					_hoursPicker = null;
				}
				if (_minutesPicker != null)
				{
					HookPickerEventHandlers(_minutesPicker, false);
					RemoveView(_minutesPicker);
					_minutesPicker.Dispose();
					_minutesPicker = null;
				}
				if (_ampmPicker != null)
				{
					HookPickerEventHandlers(_ampmPicker, false);
					RemoveView(_ampmPicker);
					_ampmPicker.Dispose();
					_ampmPicker = null;
				}
				if (_noneButton != null)
				{
					_noneButton.Click -= OnButtonClick;
					RemoveView(_noneButton);
					_noneButton.Dispose();
					_noneButton = null;
				}
				if (_todayButton != null)
				{
					_todayButton.Click -= OnButtonClick;
					RemoveView(_todayButton);
					_todayButton.Dispose();
					_todayButton = null;
				}
				if (_selectorPaint != null)
				{
					_selectorPaint.Dispose();
					_selectorPaint = null;
				}
			}
			base.Dispose(disposing);
		}

		public DateTime? Date
		{
			get
			{ return _isNull ? (DateTime?)null : GetDate(); }
			set
			{
				// A null value still positions the wheels: adding TimeIncrement - 1 minutes makes
				// SetDate's integer division round up, e.g. with 15, 10:02 becomes 10:16, shown as
				// 10:15, while 10:00 stays 10:00.
				var dateTime = value.HasValue ? value.Value : DateTime.Now.AddMinutes(TimeIncrement - 1);
				SetDate(dateTime);
				// Set after SetDate, whose wheel index changes clear the null flag and mark the
				// value dirty.
				ValueIsDirty = false;
				_isNull = !value.HasValue;
			}
		}

		public int TimeIncrement
		{
			get
			{ return _timeIncrement; }
			set
			{
				if (_timeIncrement != value)
				{
					// The current value is read before the step changes, because minute indices
					// mean different minutes under each step; e.g. index 3 at step 5 is 10:15,
					// rewritten as index 1 at step 15.
					var date = GetDate();
					_timeIncrement = value;
					SetDate(date);
				}
			}
		}

		public ItemDateTimeParts Parts
		{
			get
			{ return _parts; }
			set
			{
				if (_parts != value)
				{
					_parts = value;
					// TimeOnly hides the date wheels and DateOnly hides the time wheels; the AM/PM
					// wheel also stays hidden on 24-hour clocks.
					var datePartVisibility = _parts != ItemDateTimeParts.TimeOnly;
					_yearsPicker.Visibility = datePartVisibility ? ViewStates.Visible : ViewStates.Gone;
					_monthsPicker.Visibility = datePartVisibility ? ViewStates.Visible : ViewStates.Gone;
					_daysPicker.Visibility = datePartVisibility ? ViewStates.Visible : ViewStates.Gone;
					var timePartVisiibility = _parts != ItemDateTimeParts.DateOnly;
					_hoursPicker.Visibility = timePartVisiibility ? ViewStates.Visible : ViewStates.Gone;
					_minutesPicker.Visibility = timePartVisiibility ? ViewStates.Visible : ViewStates.Gone;
					_ampmPicker.Visibility = timePartVisiibility && _ampmVisible ? ViewStates.Visible : ViewStates.Gone;
					// If the selected wheel becomes hidden, selection moves to the first wheel of
					// the other group and keeps the old highlight state.
					var selected = _selectedControl.Selected;
					if (!datePartVisibility)
					{
						if (_selectedControl == _yearsPicker || _selectedControl == _monthsPicker || _selectedControl == _daysPicker)
						{
							_selectedControl.Selected = false;
							_selectedControl = _hoursPicker;
							_selectedControl.Selected = selected;
						}
					}
					if (!timePartVisiibility)
					{
						if (_selectedControl == _hoursPicker || _selectedControl == _minutesPicker || _selectedControl == _ampmPicker)
						{
							_selectedControl.Selected = false;
							_selectedControl = _yearsPicker;
							_selectedControl.Selected = selected;
						}
					}
				}
			}
		}

		public DateTime Minimum
		{
			get
			{ return _minimum; }
			set
			{
				value = value.Date;
				if (_minimum != value)
				{
					// Read before _minimum changes, since year indices are relative to
					// Minimum.Year; SetDate then recomputes them against the new minimum.
					var date = GetDate();
					_minimum = value;
					// Keeps the range non-empty: Maximum becomes the last tick of the Minimum day.
					if (_maximum <= _minimum) _maximum = _minimum.AddDays(1).AddTicks(-1);
					if (date < _minimum)
						date = _minimum;
					SetDate(date);
				}
			}
		}

		public DateTime Maximum
		{
			get { return _maximum; }
			set
			{
				// Stores the last tick of the given day, e.g. 5 March 14:00 becomes 5 March
				// 23:59:59.9999999, so a value anywhere on that day is allowed.
				value = value.Date.AddTicks(-1).AddDays(1);
				if (_maximum != value)
				{
					_maximum = value;
					// Keeps the range non-empty by pulling Minimum back to midnight of the Maximum
					// day; the year offset is unchanged in the common case, so only a too-late
					// value is reset.
					if (_minimum >= _maximum) _minimum = _maximum.Date;
					if (GetDate() > _maximum)
						SetDate(_maximum);
				}
			}
		}

		public bool AllowNone
		{
			get
			{ return _allowNone; }
			set
			{
				if (_allowNone != value)
				{
					_allowNone = value;
					// The button is created on the first enable, taking the current
					// NoneButtonImage and background; after that it is only shown or hidden, never
					// removed.
					if (_allowNone && _noneButton == null)
					{
						_noneButton = new ImageView(Context);
						_noneButton.Clickable = true;
						_noneButton.SetScaleType(ImageView.ScaleType.Center);
						_noneButton.SetImageBitmap(NoneButtonImage);
						_noneButton.Click += OnButtonClick;
						_noneButton.ContentDescription = Renvaren.UI.Platform.GetLocalizedString("Cmd.None");
						SetSelectedBackground(_noneButton, _backgroundColor);
						this.AddView(_noneButton);
					}
					if (_noneButton != null)
						_noneButton.Visibility = _allowNone ? ViewStates.Visible : ViewStates.Gone;
				}
			}
		}

		public Bitmap NoneButtonImage
		{
			get
			{ return _noneImage; }
			set
			{
				// Applies to an existing button at once; otherwise AllowNone picks it up when it
				// creates the button.
				_noneImage = value;
				if (_noneButton != null)
					_noneButton.SetImageBitmap(_noneImage);
			}
		}

		public Bitmap TodayButtonImage
		{
			get
			{ return _todayImage; }
			set
			{
				if (_todayImage != value)
				{
					_todayImage = value;
					// The today button exists only while an image is set: a non-null image creates
					// it, and null removes and disposes it.
					if (_todayImage != null && _todayButton == null)
					{

						_todayButton = new ImageView(Context);
						_todayButton.Clickable = true;
						_todayButton.SetScaleType(ImageView.ScaleType.Center);
						_todayButton.SetImageBitmap(_todayImage);
						_todayButton.Click += OnButtonClick;
						_todayButton.ContentDescription = Renvaren.UI.Platform.GetLocalizedString("Msg.TODAY");
						SetSelectedBackground(_todayButton, _backgroundColor);
						this.AddView(_todayButton);
					}
					else if (_todayImage == null && _todayButton != null)
					{
						_todayButton.Click -= OnButtonClick;
						RemoveView(_todayButton);
						_todayButton.Dispose();
						_todayButton = null;
					}
				}
			}
		}

		public bool ShowDayNames
		{
			get
			{ return _showDayNames; }
			set
			{
				if (_showDayNames != value)
				{
					_showDayNames = value;
					// The days wheel needs a wider column for day names, so the layout is
					// remeasured.
					this.RequestLayout();
				}
			}
		}

		/// <summary>
		/// Set by every wheel index change, by the none button when the value was not null, and by
		/// the today button; cleared by the Date setter.
		/// </summary>
		public bool ValueIsDirty
		{
			get; set;
		}

		private void OnSelectedIndexChanged(object sender, SelectedIndexChangedEventArgs e)
		{
			_isNull = false;
			// The days wheel always has 31 entries, so an index past the month's end is corrected
			// by wrapping: from index 0 backwards it goes to the last day, otherwise to day 1;
			// e.g. in February 2023, moving from day 28 to index 28 gives day 1.
			if (sender == _daysPicker)
			{
				var year = _yearsPicker.SelectedIndex + Minimum.Year;
				var month = _monthsPicker.SelectedIndex + 1;
				int count = System.DateTime.DaysInMonth(year, month);
				if (e.NewIndex >= count)
				{
					_daysPicker.SelectedIndex = e.OldIndex == 0 ? count - 1 : 0;
				}
			}
			else if (sender == _monthsPicker || sender == _yearsPicker)
			{
				// After a month or year change, a day that no longer exists is cut to the month's
				// last day, e.g. 31 March to February 2024 gives 29 February; otherwise weekday
				// labels are reloaded to match the new month.
				var year = _yearsPicker.SelectedIndex + Minimum.Year;
				var day = _daysPicker.SelectedIndex;
				var month = _monthsPicker.SelectedIndex + 1;
				int count = System.DateTime.DaysInMonth(year, month);
				if (day >= count)
				{
					_daysPicker.SelectedIndex = count - 1;
				}
				else if (ShowDayNames)
				{
					_daysPicker.Reload();
				}
			}
			// The combined value is clamped to the range afterward, so each wheel can move freely
			// on its own.
			var date = GetDate();
			if (date < Minimum)
				SetDate(Minimum);
			else if (date > Maximum)
				SetDate(Maximum);
			ValueIsDirty = true;
		}

		private void OnPickerConfirmKeyPressed(object sender, EventArgs e)
		{
			RaiseDone();
		}

		private void OnPickerValueClicked(object sender, EventArgs e)
		{
			// Tapping the current value finishes editing only when accessibility services are
			// enabled.
			if (this.IsAccessibilityEnabled())
				RaiseDone();
		}

		private void OnButtonClick(object sender, EventArgs e)
		{
			if (sender == _noneButton)
			{
				// Choosing none marks the value dirty only if it was not already null.
				ValueIsDirty = !_isNull;
				_isNull = true;
			}
			if (sender == _todayButton)
			{
				// The Date setter clears ValueIsDirty, so it is set again afterward.
				Date = DateTime.Now.AddMinutes(TimeIncrement - 1);
				ValueIsDirty = true;
			}
			RaiseDone();
		}

		private void HookPickerEventHandlers(Picker picker, bool hook)
		{
			if (hook)
			{
				picker.SelectedIndexChanged += OnSelectedIndexChanged;
				picker.ConfirmKeyPressed += OnPickerConfirmKeyPressed;
				picker.SelectedValueClicked += OnPickerValueClicked;
			}
			else
			{
				picker.SelectedIndexChanged -= OnSelectedIndexChanged;
				picker.ConfirmKeyPressed -= OnPickerConfirmKeyPressed;
				picker.SelectedValueClicked -= OnPickerValueClicked;
			}
		}

		private void SetDate(DateTime date)
		{
			// Year index is relative to Minimum.Year; on a 12-hour clock hour 15 gives hour index
			// 3 with AM/PM index 1, and hour 0 gives index 0, shown as 12.
			_yearsPicker.SelectedIndex = date.Year - Minimum.Year;
			_monthsPicker.SelectedIndex = date.Month - 1;
			_daysPicker.SelectedIndex = date.Day - 1;
			_hoursPicker.SelectedIndex = date.Hour % (_ampmVisible ? 12 : 24);
			// Integer division drops minutes between steps, e.g. 40 at step 15 gives index 2,
			// which is 30.
			_minutesPicker.SelectedIndex = date.Minute / TimeIncrement;
			_ampmPicker.SelectedIndex = date.Hour < 12 ? 0 : 1;
		}

		private DateTime GetDate()
		{
			var now = DateTime.Now;
			// TimeOnly takes today's date; DateOnly gives midnight. Hour is the index plus 12 for
			// PM, so index 0 with PM is noon. Seconds are always 0.
			var year = Parts == ItemDateTimeParts.TimeOnly ? now.Year : _yearsPicker.SelectedIndex + Minimum.Year;
			var month = Parts == ItemDateTimeParts.TimeOnly ? now.Month : _monthsPicker.SelectedIndex + 1;
			var day = Parts == ItemDateTimeParts.TimeOnly ? now.Day : _daysPicker.SelectedIndex + 1;
			var hour = Parts == ItemDateTimeParts.DateOnly ? 0 : _hoursPicker.SelectedIndex + (_ampmVisible ? _ampmPicker.SelectedIndex * 12 : 0);
			var minute = Parts == ItemDateTimeParts.DateOnly ? 0 : _minutesPicker.SelectedIndex * TimeIncrement;
			return new DateTime(year, month, day, hour, minute, 0, DateTimeKind.Local);
		}

		int IPickerDataSource.GetCount(View picker)
		{
			if (picker == _yearsPicker)
				return Maximum.Year - Minimum.Year + 1;
			if (picker == _monthsPicker)
				return 12;
			// Always 31; days that do not exist in the shown month are corrected in
			// OnSelectedIndexChanged.
			if (picker == _daysPicker)
				return 31;
			if (picker == _hoursPicker)
				return _ampmVisible ? 12 : 24;
			// Minutes left over when 60 is not a multiple of the step get no entry.
			if (picker == _minutesPicker)
				return 60 / TimeIncrement;
			if (picker == _ampmPicker)
				return 2;
			return 0;
		}

		string IPickerDataSource.GetText(View picker, int index)
		{
			var culture = CultureInfo.CurrentCulture.DateTimeFormat;
			if (picker == _yearsPicker)
			{
				// Index becomes a year; out-of-range indices give null, i.e. no label.
				index += Minimum.Year;
				if (index < Minimum.Year || index > Maximum.Year)
					return null;
			}
			else if (picker == _monthsPicker)
			{
				return culture.GetAbbreviatedMonthName(index + 1);
			}
			else if (picker == _daysPicker)
			{
				index++;
				if (ShowDayNames)
				{
					try
					{
						// Builds a label such as "5 Mon" for the shown year and month; for a day
						// past the month's end the constructor throws, and the plain number is
						// used instead.
						var d = new DateTime(_yearsPicker.SelectedIndex + Minimum.Year, _monthsPicker.SelectedIndex + 1, index);
						return index.ToString() + " " + culture.GetAbbreviatedDayName(d.DayOfWeek);
					}
					catch (ArgumentOutOfRangeException) { }
				}
			}
			else if (_ampmVisible && picker == _hoursPicker && index == 0)
				index = 12;
			else if (picker == _minutesPicker)
			{
				// Index becomes the minute value, e.g. 2 at step 15 shows 30; values outside 0–59
				// give null.
				index *= TimeIncrement;
				if (index < 0 || index > 59)
					return null;
			}
			else if (picker == _ampmPicker)
			{
				if (index == 0)
					return culture.AMDesignator;
				if (index == 1)
					return culture.PMDesignator;
				return null;
			}
			return index.ToString();
		}

		Bitmap IPickerDataSource.GetImage(View picker, int index, int color)
		{
			// The wheels show text only; no entry has an image.
			return null;
		}

		/// <summary>
		/// Spoken text uses full month and day names instead of the abbreviations in GetText; when
		/// labeled, a null text becomes empty and the year, day, hours or minutes caption is added.
		/// </summary>
		string IPickerDataSource.GetAccessibilityText(View picker, int index, bool labeled)
		{
			string text = null;
			if (picker == _monthsPicker)
			{
				text = CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName(index + 1);
			}
			else if (picker == _daysPicker && ShowDayNames)
			{
				// Same day-past-month fallback as GetText: an invalid date gives just the number.
				index++;
				try
				{
					var d = new DateTime(_yearsPicker.SelectedIndex + Minimum.Year, _monthsPicker.SelectedIndex + 1, index);
					text = index.ToString() + " " + CultureInfo.CurrentCulture.DateTimeFormat.GetDayName(d.DayOfWeek);
				}
				catch (ArgumentOutOfRangeException)
				{
					text = index.ToString();
				}
			}
			else
			{
				text = ((IPickerDataSource)this).GetText(picker, index);
			}
			if (labeled)
			{
				if (text == null)
					text = string.Empty;
				if (picker == _yearsPicker)
					text = text.Insert(0, Renvaren.UI.Platform.GetLocalizedString("Cmd.Year") + " ");
				else if (picker == _daysPicker && !ShowDayNames)
					text = text.Insert(0, Renvaren.UI.Platform.GetLocalizedString("Cmd.Day") + " ");
				else if (picker == _hoursPicker)
					text += " " + Renvaren.UI.Platform.GetLocalizedString("Pickers.Hours");
				else if (picker == _minutesPicker)
					text += " " + Renvaren.UI.Platform.GetLocalizedString("Pickers.Minutes");
			}
			return text;
		}

		/// <summary>
		/// The null checks let styling calls reach a control whose wheels were already disposed.
		/// </summary>
		public void SetForegroundColor(int color)
		{
			if (_yearsPicker != null)
				_yearsPicker.SetForegroundColor(color);
			if (_monthsPicker != null)
				_monthsPicker.SetForegroundColor(color);
			if (_daysPicker != null)
				_daysPicker.SetForegroundColor(color);
			if (_hoursPicker != null)
				_hoursPicker.SetForegroundColor(color);
			if (_minutesPicker != null)
				_minutesPicker.SetForegroundColor(color);
			if (_ampmPicker != null)
				_ampmPicker.SetForegroundColor(color);
		}

		public void SetSelectorColor(int color)
		{
			// Also recolors the two lines OnDraw draws across all wheels.
			if (_selectorPaint != null)
				_selectorPaint.Color = new Color(color);
			if (_yearsPicker != null)
				_yearsPicker.SetSelectorColor(color);
			if (_monthsPicker != null)
				_monthsPicker.SetSelectorColor(color);
			if (_daysPicker != null)
				_daysPicker.SetSelectorColor(color);
			if (_hoursPicker != null)
				_hoursPicker.SetSelectorColor(color);
			if (_minutesPicker != null)
				_minutesPicker.SetSelectorColor(color);
			if (_ampmPicker != null)
				_ampmPicker.SetSelectorColor(color);
		}

		public void SetFont(string name, int size)
		{
			if (_yearsPicker != null)
				_yearsPicker.SetFont(name, size);
			if (_monthsPicker != null)
				_monthsPicker.SetFont(name, size);
			if (_daysPicker != null)
				_daysPicker.SetFont(name, size);
			if (_hoursPicker != null)
				_hoursPicker.SetFont(name, size);
			if (_minutesPicker != null)
				_minutesPicker.SetFont(name, size);
			if (_ampmPicker != null)
				_ampmPicker.SetFont(name, size);

			// Preferred widths come from the fonts' text widths, so they are recomputed and the
			// layout is requested again.
			UpdateWidths();
			this.RequestLayout();
		}

		public override void SetBackgroundColor(Color color)
		{
			// Stored so buttons created later by AllowNone or TodayButtonImage get the same
			// background.
			_backgroundColor = color;
			base.SetBackgroundColor(color);
			if (_yearsPicker != null)
				SetSelectedBackground(_yearsPicker, color);
			if (_monthsPicker != null)
				SetSelectedBackground(_monthsPicker, color);
			if (_daysPicker != null)
				SetSelectedBackground(_daysPicker, color);
			if (_hoursPicker != null)
				SetSelectedBackground(_hoursPicker, color);
			if (_minutesPicker != null)
				SetSelectedBackground(_minutesPicker, color);
			if (_ampmPicker != null)
				SetSelectedBackground(_ampmPicker, color);
			if (_noneButton != null)
				SetSelectedBackground(_noneButton, color);
			if (_todayButton != null)
				SetSelectedBackground(_todayButton, color);
		}

		private void SetSelectedBackground(View view, Color color)
		{
			// The first matching state wins: enabled and selected views show the color shifted by
			// 0.05, and the empty state set covers all other states.
			using (var stateDrawable = new StateListDrawable())
			{
				using (var sel = new ColorDrawable(ColorConversion.LightenOrDarken(color, 0.05f)))
				{
					stateDrawable.AddState(new int[] { Android.Resource.Attribute.StateEnabled, Android.Resource.Attribute.StateSelected }, sel);
				}
				using (var def = new ColorDrawable(color))
				{
					stateDrawable.AddState(new int[] { }, def);
				}
				view.Background = stateDrawable;
			}
		}

		protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
		{
			var paddingWidth = PaddingLeft + PaddingRight;
			var width = MeasureSpec.GetSize(widthMeasureSpec) - paddingWidth;
			var height = MeasureSpec.GetSize(heightMeasureSpec);
			var atMostWidthSpec = MeasureSpec.MakeMeasureSpec(width, MeasureSpecMode.AtMost);
			var atMostHeightSpec = MeasureSpec.MakeMeasureSpec(height, MeasureSpecMode.AtMost);
			var buttonWidth = 0;
			var pickersHeight = 0;
			// Buttons are measured first: their width is the wider of the two, and their heights
			// add up since they are stacked. From here buttonWidth also adds up the total content
			// width.
			if (_noneButton != null && _noneButton.Visibility != ViewStates.Gone)
			{
				_noneButton.Measure(atMostWidthSpec, atMostHeightSpec);
				buttonWidth = _noneButton.MeasuredWidth;
				pickersHeight = _noneButton.MeasuredHeight;
			}
			if (_todayButton != null)
			{
				_todayButton.Measure(atMostWidthSpec, atMostHeightSpec);
				buttonWidth = Math.Max(_todayButton.MeasuredWidth, buttonWidth);
				pickersHeight += _todayButton.MeasuredHeight;
			}
			// Counts visible wheels so any width shortfall is shared evenly between them.
			int partCount = (_yearsPicker.Visibility == ViewStates.Gone ? 0 : 1)
				+ (_monthsPicker.Visibility == ViewStates.Gone ? 0 : 1)
				+ (_daysPicker.Visibility == ViewStates.Gone ? 0 : 1)
				+ (_hoursPicker.Visibility == ViewStates.Gone ? 0 : 1)
				+ (_minutesPicker.Visibility == ViewStates.Gone ? 0 : 1)
				+ (_ampmPicker.Visibility == ViewStates.Gone ? 0 : 1);
			if (partCount > 0)
			{
				var preferredWidth = (_yearsPicker.Visibility == ViewStates.Gone ? 0 : _yearsPickerWidth)
					+ (_monthsPicker.Visibility == ViewStates.Gone ? 0 : _shortMontsPickerWidth)
					+ (_daysPicker.Visibility == ViewStates.Gone ? 0 : (ShowDayNames ? _daysPickerWidth : _pickerWidth))
					+ ((_hoursPicker.Visibility == ViewStates.Gone ? 0 : 1) + (_minutesPicker.Visibility == ViewStates.Gone ? 0 : 1) + (_ampmPicker.Visibility == ViewStates.Gone ? 0 : 1)) * _pickerWidth;
				// Never positive: wheels only shrink, never grow; e.g. width 600, buttons 60 and
				// preferred 600 over 5 wheels gives -12 each.
				var diff = Math.Min(0, (width - buttonWidth - preferredWidth) / partCount);
				if (_yearsPicker.Visibility != ViewStates.Gone)
				{
					atMostWidthSpec = MeasureSpec.MakeMeasureSpec(_yearsPickerWidth + diff, MeasureSpecMode.Exactly);
					_yearsPicker.Measure(atMostWidthSpec, atMostHeightSpec);
					buttonWidth += _yearsPickerWidth + diff;
					pickersHeight = Math.Max(_yearsPicker.MeasuredHeight, pickersHeight);
				}
				if (_monthsPicker.Visibility != ViewStates.Gone)
				{
					atMostWidthSpec = MeasureSpec.MakeMeasureSpec(_shortMontsPickerWidth + diff, MeasureSpecMode.Exactly);
					_monthsPicker.Measure(atMostWidthSpec, heightMeasureSpec);
					buttonWidth += _shortMontsPickerWidth + diff;
					pickersHeight = Math.Max(_monthsPicker.MeasuredHeight, pickersHeight);
				}
				if (_daysPicker.Visibility != ViewStates.Gone)
				{
					var dpw = (ShowDayNames ? _daysPickerWidth : _pickerWidth) + diff;
					atMostWidthSpec = MeasureSpec.MakeMeasureSpec(dpw, MeasureSpecMode.Exactly);
					_daysPicker.Measure(atMostWidthSpec, heightMeasureSpec);
					buttonWidth += dpw;
					pickersHeight = Math.Max(_daysPicker.MeasuredHeight, pickersHeight);
				}
				// Hours, minutes and AM/PM share one spec with the common wheel width.
				atMostWidthSpec = MeasureSpec.MakeMeasureSpec(_pickerWidth + diff, MeasureSpecMode.Exactly);
				if (_hoursPicker.Visibility != ViewStates.Gone)
				{
					_hoursPicker.Measure(atMostWidthSpec, heightMeasureSpec);
					buttonWidth += _pickerWidth + diff;
					pickersHeight = Math.Max(_hoursPicker.MeasuredHeight, pickersHeight);
				}
				if (_minutesPicker.Visibility != ViewStates.Gone)
				{
					_minutesPicker.Measure(atMostWidthSpec, heightMeasureSpec);
					buttonWidth += _pickerWidth + diff;
					pickersHeight = Math.Max(_minutesPicker.MeasuredHeight, pickersHeight);
				}
				if (_ampmPicker.Visibility != ViewStates.Gone)
				{
					_ampmPicker.Measure(atMostWidthSpec, heightMeasureSpec);
					buttonWidth += _pickerWidth + diff;
					pickersHeight = Math.Max(_ampmPicker.MeasuredHeight, pickersHeight);
				}
			}
			// In AtMost mode the control wraps its content plus padding; otherwise it takes the
			// offered size. Height follows the same rule using the tallest wheel or the button
			// stack.
			width = MeasureSpec.GetSize(widthMeasureSpec);
			if (MeasureSpec.GetMode(widthMeasureSpec) == MeasureSpecMode.AtMost)
				width = Math.Min(buttonWidth + paddingWidth, width);
			if (MeasureSpec.GetMode(heightMeasureSpec) == MeasureSpecMode.AtMost)
				height = Math.Min(pickersHeight, height);
			this.SetMeasuredDimension(width, height);
		}

		protected override void OnLayout(bool changed, int l, int t, int r, int b)
		{
			var yw = _yearsPicker.Visibility == ViewStates.Gone ? 0 : _yearsPicker.MeasuredWidth;
			var mw = _monthsPicker.Visibility == ViewStates.Gone ? 0 : _monthsPicker.MeasuredWidth;
			var dw = _daysPicker.Visibility == ViewStates.Gone ? 0 : _daysPicker.MeasuredWidth;
			var hw = _hoursPicker.Visibility == ViewStates.Gone ? 0 : _hoursPicker.MeasuredWidth;
			var minw = _minutesPicker.Visibility == ViewStates.Gone ? 0 : _minutesPicker.MeasuredWidth;
			var aw = _ampmPicker.Visibility == ViewStates.Gone ? 0 : _ampmPicker.MeasuredWidth;
			var noneButtonWidth = _noneButton != null && _noneButton.Visibility != ViewStates.Gone ? _noneButton.MeasuredWidth : 0;
			var todayButtonWidth = _todayButton == null ? 0 : _todayButton.MeasuredWidth;
			var height = b - t;
			var paddingLeft = this.PaddingLeft;
			var paddingRight = this.PaddingRight;

			var datePartsWidth = yw + mw + dw;
			var timePartsWidth = hw + minw + aw;
			var buttonsWidth = Math.Max(noneButtonWidth, todayButtonWidth);
			// rest is the width left after wheels, buttons and padding; a gap of up to one wheel
			// width separates date and time groups only when both are shown.
			var rest = r - l - datePartsWidth - timePartsWidth - buttonsWidth - paddingLeft - paddingRight;
			var centerPadding = datePartsWidth > 0 && timePartsWidth > 0 ? Math.Min(rest, _pickerWidth) : 0;
			// The wheels are centered in the space left of the buttons, e.g. width 700, date 300,
			// time 200, buttons 60, gap 50: rest 140 and the first wheel starts at 45.
			var end = paddingLeft + (rest - centerPadding) / 2;
			// Each wheel is placed right after the previous one and gets the full height; hidden
			// wheels have width 0 and are skipped.
			var start = end + yw;
			if (yw > 0)
				_yearsPicker.Layout(end, 0, start, height);
			end = start;
			start = end + mw;
			if (mw > 0)
				_monthsPicker.Layout(end, 0, start, height);
			end = start;
			start = end + dw;
			if (dw > 0)
				_daysPicker.Layout(end, 0, start, height);
			end = start + centerPadding;
			start = end + hw;
			if (hw > 0)
				_hoursPicker.Layout(end, 0, start, height);
			end = start;
			start = end + minw;
			if (minw > 0)
				_minutesPicker.Layout(end, 0, start, height);
			end = start;
			start = end + aw;
			if (aw > 0)
				_ampmPicker.Layout(end, 0, start, height);
			// Buttons sit right-aligned in a column as wide as the wider button: none near the
			// top, today against the bottom, each with two space widths of extra height.
			if (noneButtonWidth > 0)
			{
				var t1 = Platform.Scale(5);
				_noneButton.Layout(r - l - buttonsWidth - paddingRight, t1, r - l - paddingRight, t1 + _noneButton.MeasuredHeight + (2 * _spaceWidth));
			}
			if (_todayButton != null)
				_todayButton.Layout(r - l - buttonsWidth - paddingRight, b - t - (2 * _spaceWidth) - _todayButton.MeasuredHeight, r - l - paddingRight, b - t);
		}

		protected override void OnDraw(Canvas canvas)
		{
			base.OnDraw(canvas);
			// The lines follow the selector band of the days wheel, or the hours wheel when dates
			// are hidden; the half pixel centers the 1-pixel stroke on a pixel row.
			var picker = Parts == ItemDateTimeParts.TimeOnly ? _hoursPicker : _daysPicker;
			if (picker != null)
			{
				int paddingLeft = this.PaddingLeft, right = this.Width - paddingLeft - this.PaddingRight;
				var top = picker.SelectorTop + 0.5f;
				canvas.DrawLine(paddingLeft, top, right, top, _selectorPaint);
				top = picker.SelectorBottom + 0.5f;
				canvas.DrawLine(paddingLeft, top, right, top, _selectorPaint);
			}
		}

		public override bool OnInterceptTouchEvent(MotionEvent ev)
		{
			// Any touch removes the keyboard highlight before normal touch handling.
			_selectedControl.Selected = false;
			return base.OnInterceptTouchEvent(ev);
		}

		public override bool OnTouchEvent(MotionEvent e)
		{
			_selectedControl.Selected = false;
			// Touches that reach the control itself are consumed.
			return true;
		}

		protected override void OnFocusChanged(bool gainFocus, FocusSearchDirection direction, Rect previouslyFocusedRect)
		{
			base.OnFocusChanged(gainFocus, direction, previouslyFocusedRect);
			// Keyboard focus (not touch mode) highlights the years wheel.
			if (gainFocus && !this.IsInTouchMode)
				_yearsPicker.Selected = true;
		}

		public override bool DispatchKeyEvent(KeyEvent e)
		{
			bool result = false;
			// The highlighted wheel or button gets keys first; unhandled keys fall through to the
			// normal path, which ends in OnKeyDown.
			if (_selectedControl.Selected)
			{
				result = _selectedControl.DispatchKeyEvent(e);
			}
			if (!result)
				result = base.DispatchKeyEvent(e);
			return result;
		}

		public override bool OnKeyDown(Keycode keyCode, KeyEvent e)
		{
			// The first key only shows the highlight; later unmodified D-pad keys move it. Every
			// key is reported as handled.
			if (!_selectedControl.Selected)
				_selectedControl.Selected = true;
			else if (e.HasNoModifiers)
			{
				if (keyCode == Keycode.DpadRight)
				{
					_selectedControl.Selected = false;
					if (_selectedControl == _yearsPicker)
						_selectedControl = _monthsPicker;
					else if (_selectedControl == _monthsPicker)
						_selectedControl = _daysPicker;
					else if (_selectedControl == _daysPicker)
					{
						// Right from days skips to the buttons when the time wheels are hidden;
						// with no visible button, SelectButton keeps the current control.
						if (_hoursPicker.Visibility == ViewStates.Visible)
							_selectedControl = _hoursPicker;
						else
							SelectButton();
					}
					else if (_selectedControl == _hoursPicker)
						_selectedControl = _minutesPicker;
					else if (_selectedControl == _minutesPicker)
					{
						if (_ampmPicker.Visibility == ViewStates.Visible)
							_selectedControl = _ampmPicker;
						else
							SelectButton();
					}
					else if (_selectedControl == _ampmPicker)
						SelectButton();
					_selectedControl.Selected = true;
				}
				else if (keyCode == Keycode.DpadLeft)
				{
					_selectedControl.Selected = false;
					// Left from a button goes to the last visible time wheel, or to the days wheel
					// when time is hidden.
					if (_selectedControl == _noneButton || _selectedControl == _todayButton)
					{
						if (_ampmPicker.Visibility == ViewStates.Visible)
							_selectedControl = _ampmPicker;
						else if (_minutesPicker.Visibility == ViewStates.Visible)
							_selectedControl = _minutesPicker;
						else if (_daysPicker.Visibility == ViewStates.Visible)
							_selectedControl = _daysPicker;
					}
					else if (_selectedControl == _ampmPicker)
						_selectedControl = _minutesPicker;
					else if (_selectedControl == _minutesPicker)
						_selectedControl = _hoursPicker;
					else if (_selectedControl == _hoursPicker && _daysPicker.Visibility == ViewStates.Visible)
						_selectedControl = _daysPicker;
					else if (_selectedControl == _daysPicker)
						_selectedControl = _monthsPicker;
					else if (_selectedControl == _monthsPicker)
						_selectedControl = _yearsPicker;
					_selectedControl.Selected = true;
				}
				else if (keyCode == Keycode.DpadDown && _selectedControl == _noneButton && _todayButton != null && _todayButton.Visibility == ViewStates.Visible)
				{
					_selectedControl.Selected = false;
					_selectedControl = _todayButton;
					_selectedControl.Selected = true;
				}
				else if (keyCode == Keycode.DpadUp && _selectedControl == _todayButton && _noneButton != null && _noneButton.Visibility == ViewStates.Visible)
				{
					_selectedControl.Selected = false;
					_selectedControl = _noneButton;
					_selectedControl.Selected = true;
				}
			}
			return true;
		}

		/// <summary>
		/// Prefers the none button, then the today button; if neither is visible, _selectedControl
		/// is unchanged.
		/// </summary>
		private void SelectButton()
		{
			if (_noneButton != null && _noneButton.Visibility == ViewStates.Visible)
				_selectedControl = _noneButton;
			else if (_todayButton != null && _todayButton.Visibility == ViewStates.Visible)
				_selectedControl = _todayButton;
		}

		private void RaiseDone()
		{
			// The handler is copied first so a subscriber removed between the null check and the
			// call cannot cause a null call.
			var handler = Done;
			if (handler != null)
				handler(this, EventArgs.Empty);
		}

		private void UpdateWidths()
		{
			// Preferred widths are measured on runs of the wide letter W: five for years, four for
			// months, three for every other wheel.
			_yearsPickerWidth = (int)System.Math.Ceiling(_yearsPicker.BoldPaint.MeasureText("WWWWW"));
			_shortMontsPickerWidth = (int)System.Math.Ceiling(_yearsPicker.BoldPaint.MeasureText("WWWW"));
			_pickerWidth = (int)System.Math.Ceiling(_hoursPicker.BoldPaint.MeasureText("WWW"));

			var format = CultureInfo.CurrentCulture.DateTimeFormat;
			_daysPickerWidth = 0;
			// The days column must fit the widest abbreviated day name with its leading space,
			// plus a number column as wide as a common wheel.
			foreach (var day in format.AbbreviatedDayNames)
			{
				int w = (int)System.Math.Ceiling(_daysPicker.BoldPaint.MeasureText(" " + day));
				if (w > _daysPickerWidth)
					_daysPickerWidth = w;
			}
			_daysPickerWidth += _pickerWidth;

			// Used in OnLayout as vertical padding for the buttons.
			_spaceWidth = (int)Math.Ceiling(_daysPicker.BoldPaint.MeasureText(" "));
		}
	}
}
