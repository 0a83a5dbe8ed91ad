/*
 * Reads telephony data through an Android Context: the subscriber ID and the device call log. The
 * call log is exposed as an enumerator whose body queries five columns newest first. It walks the
 * cursor row by row and turns each usable row into a CallLogEntry through the private column
 * readers. Those readers fetch values by position, so they depend on the order of strFields.
 */
using Android.Content;
using Android.Database;
using Android.Provider;
using Android.Telephony;
using System;
using System.Collections.Generic;

namespace Renvaren.UI.MonoDroid
{
    public class PhoneService : IPhoneService
    {
        private Context Context;

        public PhoneService(Context context)
        {
            Context = context;
        }

        public string IMSI
        {
            get
            {
                // Without a TelephonyManager the result is an empty string; otherwise it is
                // whatever SubscriberId returns.
                string imsi = "";
                var telephonyManager = Context.GetSystemService(Context.TelephonyService) as TelephonyManager;
                if (telephonyManager != null)
                    imsi = telephonyManager.SubscriberId;
                return imsi;
            }
        }

        /// <summary>
        /// The order here must match the CallLogColumn values, because the readers fetch by index:
        /// CachedName 0, Number 1, Date 2, Duration 3, Type 4.
        /// </summary>
        private static readonly string[] strFields = new string[] { CallLog.Calls.CachedName, CallLog.Calls.Number, CallLog.Calls.Date, CallLog.Calls.Duration, CallLog.Calls.Type };
        private const string strOrder = CallLog.Calls.Date + " DESC";

        /// <summary>
        /// The getter is an iterator, so the query does not run until the first MoveNext. The
        /// finally block closes the cursor when the loop finishes or the enumerator is disposed
        /// early.
        /// </summary>
        public IEnumerator<CallLogEntry> CallLogEnumerator
        {
            get
            {
                var cr = Context.ContentResolver;
                var callCursor = cr.Query(CallLog.Calls.ContentUri, strFields, null, null, strOrder);
                
                // A query that returns a null cursor would throw here.
                try
                {
                if(callCursor.MoveToFirst())
                {
                    do
                    {
                        var num = GetCallNumber(callCursor);
                        // A row with no number, or with the literal "-1", yields no entry, but the
                        // cursor still advances to the next row.
                        if (!string.IsNullOrEmpty(num) && !num.Equals("-1"))
                        {
                            // The start time is read once and passed on, so the end time is
                            // derived from the same value.
                            DateTime st = GetCallStartTime(callCursor);
                            yield return new CallLogEntry
                            {
                                Number = num,
                                StartTime = st,
                                EndTime = GetCallEndTime(callCursor, st),
                                Name = GetCallName(callCursor),
                                Type = GetCallType(callCursor)
                            };
                        }
                    }
                    while (callCursor.MoveToNext());
                }
                }
                finally
                {
                    callCursor.Close();
                }
            }
        }

        /// <summary>
        /// Positions within strFields, used as cursor column indexes.
        /// </summary>
        private enum CallLogColumn
        {
            CACHED_NAME = 0,
            NUMBER = 1,
            DATE = 2,
            DURATION = 3,
            TYPE = 4
        }

        /// <summary>
        /// Numeric codes from the Type column, matched in GetCallType.
        /// </summary>
        private enum CallType
        {
            INCOMING_TYPE = 1,
            OUTGOING_TYPE = 2,
            MISSED_TYPE = 3
        };

        private static string GetCallName(ICursor callCursor)
        {
            return callCursor.GetString((int)CallLogColumn.CACHED_NAME);
        }

        private static string GetCallNumber(ICursor callCursor)
        {
            return callCursor.GetString((int)CallLogColumn.NUMBER);
        }

        /// <summary>
        /// Date holds epoch milliseconds. A value of 86400000 becomes 2 Jan 1970 00:00, is treated
        /// as UTC and is converted to local time. An unparsable value falls back to 0, which is the
        /// epoch itself.
        /// </summary>
        private static DateTime GetCallStartTime(ICursor callCursor)
        {
            long callTimestamp = 0;
            try
            {
                callTimestamp = Convert.ToInt64(callCursor.GetString((int)CallLogColumn.DATE));
            }
            catch
            {
                callTimestamp = 0;
            }
            var dt = new DateTime(1970, 1, 1);
            dt = dt.AddMilliseconds(callTimestamp);
            return dt.ToLocalTime();
        }

        /// <summary>
        /// Duration is in seconds and is added to the start, so 90 ends the call a minute and a
        /// half after it began. An unparsable duration gives an end equal to the start.
        /// </summary>
        private static DateTime GetCallEndTime(ICursor callCursor, DateTime startTime)
        {
            int callDuration = 0;
            try
            {
                callDuration = Convert.ToInt32(callCursor.GetString((int)CallLogColumn.DURATION));
            }
            catch 
            {
                callDuration = 0;
            }
            return startTime.AddSeconds(callDuration);
        }

        /// <summary>
        /// Unknown codes and parse failures both fall back to Missed, so only codes 1 and 2 produce
        /// Incoming or Outgoing.
        /// </summary>
        private static CallLogEntry.EntryType GetCallType(ICursor callCursor)
        {
            CallLogEntry.EntryType type = CallLogEntry.EntryType.Missed;
            try
            {
                int t = Convert.ToInt32(callCursor.GetString((int)CallLogColumn.TYPE));
                switch (t)
                {
                    case ((int)CallType.INCOMING_TYPE):
                        type = CallLogEntry.EntryType.Incoming;
                        break;
                    case ((int)CallType.OUTGOING_TYPE):
                        type = CallLogEntry.EntryType.Outgoing;
                        break;
                    case ((int)CallType.MISSED_TYPE):
                        type = CallLogEntry.EntryType.Missed;
                        break;
                }
            }
            catch
            {
            }
            return type;
        }
    }
}
