/*
 * Computes a two-week date window that ends on the configured default weekday, and keeps one
 * shared instance of it that is refreshed when read. The Instance getter creates the object on
 * first use. It recalculates the dates when the current week end has passed or when the
 * DefaultWeekday setup option no longer matches the cached weekday. Callers use the dates to bound
 * date picker items and to clamp entered dates.
 */
using System;
using Renvaren.UI;

namespace MobileCrm.Util
{
    public class StartEndWeekDates
    {
        private static StartEndWeekDates _instance;
        public static StartEndWeekDates Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new StartEndWeekDates();
                }
                else if (_instance.CurrentWeekEndDate < DateTime.Now)
                {
                    // The stored end moment, noon of the end day, is earlier than now, so the
                    // window is moved forward.
                    _instance.SetWeekStartEndDays();
                }
                else if (CurrentDefaultWeekDay != SetupOptionLookup.GetSetupOptionValue("DefaultWeekday", CurrentDefaultWeekDay))
                {
                    _instance.SetWeekStartEndDays();
                }
                return _instance;
            }
        }

        private StartEndWeekDates()
        {
            SetWeekStartEndDays();
        }

        /// <summary>
        /// Weekday the window was last computed for; Friday is the fallback passed to the setup
        /// lookup.
        /// </summary>
        private static DayOfWeek CurrentDefaultWeekDay { get; set; } = DayOfWeek.Friday;
        public DateTime CurrentWeekEndDate { get; set; }
        public DateTime CurrentWeekStartDate { get; set; }
        public DateTime PreviousWeekEndDate { get; set; }
        public DateTime PreviousWeekStartDate { get; set; }

        void SetWeekStartEndDays()
        {
            CurrentDefaultWeekDay = SetupOptionLookup.GetSetupOptionValue("DefaultWeekday", CurrentDefaultWeekDay);
            // With Friday as end day: on Wednesday daysUntilEndDay is (3 - 5 + 8) % 7 = 6 and
            // remainingDays is 2; on Friday remainingDays is 0 and on Saturday it is 6, so the end
            // is today or the next such weekday.
            int daysUntilEndDay = ((int) DateTime.Today.DayOfWeek - (int) CurrentDefaultWeekDay + 7 + 1) % 7;
            int remainingDays = (8 - daysUntilEndDay) % 7;

            // The end falls at noon, so the start, six days earlier, is also at noon.
            var date = new TimeSpan(remainingDays, 12, 0, 0);
            this.CurrentWeekEndDate = DateTime.Today.Add(date);

            var weeklyDays = new TimeSpan(6, 0, 0, 0);
            this.CurrentWeekStartDate = this.CurrentWeekEndDate.Subtract(weeklyDays);

            var delta = new TimeSpan(7, 0, 0, 0); // this is one week
            this.PreviousWeekEndDate = CurrentWeekEndDate.Subtract(delta);
            this.PreviousWeekStartDate = CurrentWeekStartDate.Subtract(delta);
        }

        public void SetMinMaxDate(IDetailItemDateTime dateTimeItem)
        {
            dateTimeItem.Minimum = this.PreviousWeekStartDate;
            dateTimeItem.Maximum = this.CurrentWeekEndDate;
        }

        /// <summary>
        /// Checking if date paramater is in range of previous and current week based from SetupOptions Default Week Day.
        /// If it out of the range it will return closest endpoint of the range.
        /// Note: Useful if changing date by maual inputing to DateTimePicker.
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public DateTime ValidateDates(DateTime value)
        {
            // Only calendar dates are compared, so any time on a boundary day passes unchanged,
            // while a clamped result carries the boundary's noon time.
            if (value.Date > CurrentWeekEndDate.Date)
            {
                return CurrentWeekEndDate;
            }

            if (value.Date < PreviousWeekStartDate.Date)
            {
                return PreviousWeekStartDate;
            }

            return value;
        }
    }
}
