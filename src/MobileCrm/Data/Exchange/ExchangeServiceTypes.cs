/*
 * Internal enums for Exchange recurrence rules: the pattern kind, a weekday bit mask and how the
 * recurrence ends.
 */
using System;


namespace MobileCrm.Data.Exchange
{
    internal enum RecurrencePatternType {
        Daily = 0,
        Weekly = 1,
        Monthly = 2,
        RelativeMonthly = 3,
        Yearly = 4,
        RelativeYearly = 5,
    }
    
    /// <summary>
    /// Weekdays are powers of two, so Monday | Wednesday is 10.
    /// </summary>
    [FlagsAttribute()]
    internal enum DaysOfWeek {
        None = 0,
        Sunday = 1,
        Monday = 2,
        Tuesday = 4,
        Wednesday = 8,
        Thursday = 16,
        Friday = 32,
        Saturday = 64,
    }
    
    internal enum PatternEndType {
        NoEndDate = 1,
        Occurrences = 2,
        PatternEndDate = 3,
    }
}
