using System;
using System.Data;
using Renvaren.Data;

namespace MobileCrm.Data.Synchronization
{
    /// <summary>
    /// Calculates dates of start and end of current and past week based on the configured default weekday.
    /// </summary>
    internal class StartEndWeekDates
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
                return _instance; 
            }
        }
        
        /// <summary>
        /// Dates are computed once, from DateTime.Today on first access to Instance.
        /// </summary>
        private StartEndWeekDates()
        {
            SetWeekStartEndDays();
        }

        public DateTime CurrentWeekEndDate { get; set; }
        public DateTime CurrentWeekStartDate { get; set; }
        public DateTime PreviousWeekEndDate { get; set; }
        public DateTime PreviousWeekStartDate { get; set; }

        /// <summary>
        /// Calculates dates of start and end of current and past week 
        /// depending on what is defined as the default weekday.
        /// If no weekday is defined, Friday is used.
        /// </summary>
        private void SetWeekStartEndDays()
        {
            var weekStartDay = DayOfWeek.Friday;

            // Later rows overwrite earlier ones, and with no row Friday stays. Parsing ignores
            // case and throws on an unrecognised name.
            foreach (IDataRecord r in Database.Instance.ExecuteQuery(
                            "SELECT optionvalue FROM setupoption WHERE name = @0", new object[] { "DefaultWeekday" }))
            {
                string value = Convert.ToString(r["optionvalue"]);
                weekStartDay = (DayOfWeek)Enum.Parse(typeof(DayOfWeek), value, true);
            }

            // The configured weekday is the last day of the week, which starts the day after. With
            // Friday: today Thursday gives offset 0 and margin 1, Friday gives 1 and 0, Saturday
            // gives 2 and 6. Adding 8 keeps the sum in 2..14, so % 7 yields 0..6.
            int dayOfWeekOffset = (int)(DateTime.Today.DayOfWeek - weekStartDay + 7 + 1) % 7;
            int toCurrentWeekEndMarginDays = (8 - dayOfWeekOffset) % 7;

            TimeSpan currentWeekEndMargin = new TimeSpan(toCurrentWeekEndMarginDays, 0, 0, 0, 0);
            CurrentWeekEndDate = (DateTime.Today).Add(currentWeekEndMargin);
            // Both bounds are at midnight, and the week spans seven days inclusive.
            CurrentWeekStartDate = CurrentWeekEndDate.Subtract(new TimeSpan(6, 0, 0, 0, 0));

            PreviousWeekEndDate = CurrentWeekEndDate.Subtract(new TimeSpan(7, 0, 0, 0, 0));
            PreviousWeekStartDate = CurrentWeekStartDate.Subtract(new TimeSpan(7, 0, 0, 0, 0));
        }
    }
}
