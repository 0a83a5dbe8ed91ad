/*
 * Defines a personal appointment entity with a formatted time range and equality by event id, plus
 * calendar buttons that move an EntityCalendar view to a chosen year or month. The buttons share a
 * base class that raises Changed when Value changes. The base class also rebuilds the view's
 * current date, clamping the day to the target month's length.
 */
using System;
using System.Data;
using System.Globalization;
using System.Linq;
using MobileCrm.Data;
using Renvaren.Data;
using Renvaren.UI;

namespace MobileCrm.UI.Calendar
{
	#region Model
	/// <summary>
	/// Appointment entity stored as "renvaren_personalappointment". Two instances count as equal when
	/// their PersonalEventId matches.
	/// </summary>
	public class PersonalAppointment : DynamicEntity
	{
		#region Constructors
		public PersonalAppointment()
			: base("renvaren_personalappointment")
		{
		}
		#endregion

		#region DynamicEntity overrides
		public override string PrimaryName
		{
			get
			{
				return Title;
			}
		}
		#endregion

		#region Public properties
		public String SubTitle
		{
			get
			{
				// When start and end are both at midnight, the range is shown as a day span: start
				// date, whole-day count and the localized day word, so three days apart shows the
				// date, then - 3 and the day word. Same-day ranges add only the end time, and
				// other ranges show both sides in general format. With one side only, that side is
				// shown alone; with neither, the text is empty.
				DateTime? start = StartDate;
				DateTime? end = EndDate;

				if (start.HasValue)
				{
					var iAppt = (DateTime)start;

					if (end.HasValue)
					{
						var iEnd = (DateTime)end;

						if (iAppt.TimeOfDay.TotalSeconds == 0 && iEnd.TimeOfDay.TotalSeconds == 0)
						{
							var days = (int)((iEnd - iAppt).TotalDays);

							return iAppt.ToShortDateString() + " - " + days + " " + Localization.Get("Cmd.Day");
						}

						if (iAppt.Date == end.Value.Date)
							return iAppt.ToString("g") + " - " + iEnd.ToShortTimeString();

						return iAppt.ToString("g") + " - " + iEnd.ToString("g");
					}

					return iAppt.ToString("g");
				}
				
				if (end.HasValue)
					return end.Value.ToString("g");

				return string.Empty;
			}
		}
		public String Icon { get; set; }
		public String Title { get; set; }
		public DateTime? StartDate { get; set; }
		public DateTime? EndDate { get; set; }
		public String Description { get; set; }
		public String PersonalEventId { get; set; }
		#endregion

		#region Public overrides
		public override int GetHashCode()
		{
			// Consistent with Equals: appointments without an id all hash to 0, and any two of
			// them compare equal because null equals null.
			return PersonalEventId != null ? PersonalEventId.GetHashCode() : 0;
		}
		public override bool Equals(object obj)
		{
			var appt = obj as PersonalAppointment;

			if (appt != null)
				return (appt.PersonalEventId == PersonalEventId);

			// Objects that are not appointments fall back to base equality.
			return base.Equals(obj);
		}
		#endregion
	}
	#endregion

	#region SearchButtons
	public class BaseCalendarSearchButton
	{
		#region Events
		public event EventHandler Changed;
		public void OnChanged()
		{
			if (this.Changed != null)
				this.Changed(this, EventArgs.Empty);
		}
		#endregion

		#region Public overrides
		public virtual void OnClick(EntityCalendar controller)
		{
		}
		#endregion

		#region Public Properties
		public bool HasValue
		{
			get
			{
				return true;
			}
		}
		public string Image
		{
			get
			{
				return null;
			}
		}
		public bool AutoWidth
		{
			get
			{
				return true;
			}
		}
		public int Color
		{
			get
			{
				return (int)Platform.Instance.AppStyle.SearchForeground;
			}
		}
		/// <summary>
		/// The cast requires the platform's AppStyle to be an AppStyle&lt;T&gt;; otherwise it
		/// throws InvalidCastException.
		/// </summary>
		public AppColor<T> GetColor<T>()
		{
			return ((AppStyle<T>)Platform.Instance.AppStyle).SearchForeground;
		}
		int _value;
		public int Value
		{
			get
			{
				return _value;
			}
			set
			{
				// Changed is raised only on an actual change, so assigning the same value is
				// silent.
				if (_value != value)
				{
					_value = value;
					OnChanged();
				}
			}
		}
		#endregion

		#region Private Methods
		/// <summary>
		/// Replaces the month and/or year of the view's date, keeping the day and Kind but
		/// resetting the time to midnight. A day past the target month's end is clamped, e.g. day
		/// 31 moved to a 30-day month becomes 30.
		/// </summary>
		protected void UpdateController(EntityCalendar controller, int? month, int? year)
		{
			var dt = controller.View.CurrentDate;
			var iMonth = month.HasValue ? month.Value : dt.Month;
			var iYear = year.HasValue ? year.Value : dt.Year;
			var days = DateTime.DaysInMonth(iYear, iMonth);
			var iDay = dt.Day;

			if (iDay > days)
				iDay = days;

			dt = new DateTime(iYear, iMonth, iDay, 0, 0, 0, dt.Kind);
			controller.View.CurrentDate = dt;
		}
		#endregion
	}

	public class YearButton : BaseCalendarSearchButton, IListSearchButton
	{
		#region IListSearchButton Members

		public string AccessibleLabel { get { return Label; } }

		public string Label
		{
			get
			{
				return Value.ToString();
			}
		}

		#endregion

		#region Public overrides
		public override void OnClick(EntityCalendar controller)
		{
			// Offers 21 years centered on the current one; the callback receives the chosen index,
			// so index 10 selects the current year.
			var year = DateTime.Now.Year - 10;
			var lst = Enumerable.Range(year, 21).Select(i => i.ToString()).ToArray();

			controller.View.Form.MessageBox((y) =>
				{
					UpdateController(controller, null, year + y);
				},
				Localization.Get("Cmd.Year"), false, Localization.Get("Cmd.Cancel"), lst);
		}
		#endregion
	}

	public class MonthButton : BaseCalendarSearchButton, IListSearchButton
	{
		#region IListSearchButton Members

		public string AccessibleLabel { get { return Label; } }

		public string Label
		{
			get
			{
				string month = null;

				try
				{
					if (Value >= 1 && Value <= 12)
						month = CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName(Value);
				} catch
				{
				}

				if (string.IsNullOrEmpty(month))
					month = Localization.Get("Cmd.Month");

				return month;
			}
		}

		#endregion

		#region Public overrides
		public override void OnClick(EntityCalendar controller)
		{
			// MonthNames can end with an empty thirteenth entry; filtering it out lets the chosen
			// index m map to month m + 1.
			var months = from s in CultureInfo.CurrentCulture.DateTimeFormat.MonthNames
						 where !string.IsNullOrEmpty(s)
						 select s;

			controller.View.Form.MessageBox((m) =>
				{
					UpdateController(controller, m + 1, null);
				},
				Localization.Get("Cmd.Month"), false, Localization.Get("Cmd.Cancel"), months.ToArray());
		}
		#endregion
	}
	#endregion
}
