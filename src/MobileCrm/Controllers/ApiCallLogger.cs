/*
 * Counts web service calls per minute over a sliding one-day window and per service kind, saves
 * the counts to a binary file between runs, and builds a text report and chart data from them.
 * Initialize hooks AddCall into the web service layer, and each call goes through the lazily
 * created singleton, whose constructor resets state before it restores any saved file. Counting
 * happens in m_minCounts, indexed by absolute minute minus m_minCounts_origin. AdjustSlidingWindow
 * moves that origin forward and folds the minutes it drops into the running 5-minute peak before
 * discarding them. Shutdown folds the remaining window into the peak, saves when the peak is above
 * zero and unhooks the logger.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using Renvaren.UI;

namespace MobileCrm.Controllers
{
    using WS = MobileCrm.Data.WebService;

    /// <summary>
    /// Holds one chart: parallel X (time label) and Y (average calls per minute) arrays that
    /// GetData fills only with nonzero points, plus the caption, the report text and a horizontal
    /// reference line with its label.
    /// </summary>
    class ApiCallLoggerData
    {
        public string Title;
        public int[] YAxisData;
        public object[] XAxisData;

        public string ReportText;
        public int ReferenceLineValue;
        public string ReferenceLineLabel;
        public string XAxisLabel;

        /// <summary>
        /// Builds the JSON by hand with keys in a fixed order: the two axis arrays go through
        /// StringifyObject with default options, text fields through StringifyText with a
        /// double-quote delimiter, and ReferenceLineValue goes in as a bare integer.
        /// </summary>
        public string Serialize()
        {
            var sb = new StringBuilder();
            MobileCrm.Data.StringifyOptions opt = new MobileCrm.Data.StringifyOptions();
            sb.Append("{\"XAxisData\":");
            MobileCrm.Data.JsonFactory.StringifyObject(sb, this.XAxisData, opt);
            sb.Append(", \"YAxisData\":");
            MobileCrm.Data.JsonFactory.StringifyObject(sb, this.YAxisData, opt);
            sb.Append(", \"Title\":").Append(MobileCrm.Data.JsonFactory.StringifyText(this.Title, '"'));
            sb.Append(", \"ReportText\":").Append(MobileCrm.Data.JsonFactory.StringifyText(this.ReportText, '"'));
            sb.Append(", \"ReferenceLineValue\":").Append(this.ReferenceLineValue);
            sb.Append(", \"ReferenceLineLabel\":").Append(MobileCrm.Data.JsonFactory.StringifyText(this.ReferenceLineLabel, '"'));
            sb.Append(", \"XAxisLabel\":").Append(MobileCrm.Data.JsonFactory.StringifyText(this.XAxisLabel, '"'));
            sb.Append("}");
            return sb.ToString();
        }

        
        }

    /// <summary>
    /// Instances are created only through Instance, because the constructor is private, or as a
    /// temporary by RestoreFrom to hold the contents of a file.
    /// </summary>
    public class ApiCallLogger
    {
        
        
        /// <summary>
        /// _lock guards _Instance and the counter updates made in AddOneCall and Shutdown.
        /// </summary>
        static object _lock = new object();
        static ApiCallLogger _Instance;

        int[] m_minCounts;             // calls per minute during last day
        /// <summary>
        /// m_minCounts[i] counts minute m_minCounts_origin + i, where a minute is DateTime ticks
        /// divided by ticks_per_minute, that is, minutes since 0001-01-01.
        /// </summary>
        int m_minCounts_origin;        // original minute for m_minCounts array
        /// <summary>
        /// Kept across runs and only raised by UpdatePeakUsage; Reset sets it to zero and
        /// ClearHistory recomputes it.
        /// </summary>
        int m_peak5minUsage;           // max calls in 5 min window
        DateTime m_startTime;          // when logging started [UTC]
        int[] m_sources;             // who called API
        /// <summary>
        /// Not written to the file; ClearHistory sets m_startTime back to this value.
        /// </summary>
        DateTime m_appStartTime;        // when app started [UTC]

        const int WINDOW_MINUTES = 24 * 60;     // 1 day [min]
        const long ticks_per_second = 10000000L;
        const long ticks_per_minute = 60 * ticks_per_second;

        const string FileName = "ApiCallLogger.bin";
        const short Version = 2;

        const int MAX_KIND = 50;
        /// <summary>
        /// Size of the save file in bytes: version (2), LastAccess and m_startTime as
        /// DateTime.ToBinary (8 each), peak and origin (4 each), 1440 minute counts and 50 kind
        /// counts (4 each), and a trailing checksum byte, 5987 bytes in all.
        /// </summary>
        const int BUF_SIZE = 2 + 8 + 8 + 4 + 4 + sizeof(int) * WINDOW_MINUTES + sizeof(int) * MAX_KIND + 1;

        /// <summary>
        /// Delegate target installed by Initialize; it routes each call through Instance, so the
        /// first call creates the singleton and restores it from the file.
        /// </summary>
        public static void AddCall(WS.WebServiceKind x)
        {
            Instance.AddOneCall(x);
        }

        public static void Initialize()
        {
            // Registers AddCall as the call hook of the web service layer; no calls are counted
            // before this runs.
            WS.WebServiceBase.ApiCallLogger = AddCall;
        }

        public static void Shutdown()
        {
            lock (_lock)
            {
                if (_Instance != null)
                {
                    // Checks every window start for the peak before saving, because otherwise
                    // windows are only checked when minutes slide out or a report is built.
                    _Instance.UpdatePeakUsage(WINDOW_MINUTES);
                    // With a zero peak nothing is written, so an existing file keeps its earlier
                    // contents.
                    if (_Instance.m_peak5minUsage > 0)
                    {
                        _Instance.Save();
                    }
                }
                WS.WebServiceBase.ApiCallLogger = null;
                // After this, the next access to Instance builds a fresh logger and reads the file
                // again.
                _Instance = null;
            }
        }

        public static ApiCallLogger Instance
        {
            get
            {
                lock (_lock)
                {
                    if (_Instance == null)
                    {
                        _Instance = new ApiCallLogger();
                        // When the file is valid, Restore overwrites the freshly reset fields with
                        // the saved ones; otherwise the Reset state from the constructor stays.
                        _Instance.Restore();
                    }
                    return _Instance;
                }
            }
           
        }

        /// <summary>
        /// UTC time of the newest counted call, or the start time after Reset; saved and restored
        /// with the file, and used by the form as the end of the chart.
        /// </summary>
        internal DateTime LastAccess
        {
            get;
            private set;
        }

       

        private void AddOneCall(WS.WebServiceKind x)
        {
            var access = DateTime.UtcNow;

            // calc abs minute of the day
            int now = (int)(access.Ticks / ticks_per_minute);

            // now and m_minCounts_origin use the same scale of absolute minutes, so now - origin
            // is the array index directly.
            lock (_lock)
            {
                this.LastAccess = access;
                // A call stamped before the window origin, such as after the clock moved back, is
                // not counted, but LastAccess is still updated above.
                if (now < m_minCounts_origin)
                    return;              // too late for logging

                // re-adjust sliding window if needed
                AdjustSlidingWindow(now);

                // add one call per minute
                m_minCounts[now - m_minCounts_origin]++;

                // count calls per API type
                var index = (int)x;
                // Kinds outside 0..49 are counted in slot 0 together with kind 0.
                if (index < 0 || index >= MAX_KIND)
                    index = 0;

                m_sources[index]++;
            }
        }

        /// <summary>
        /// Returns the largest sum of slidingWindowSize consecutive entries among windows starting
        /// at indices 0..cnt-1, clamped so that no window runs past the end of the array. Example
        /// with size 5 and 1440 entries: cnt 10 checks windows starting at 0..9, which cover
        /// indices 0..13, and cnt 1440 becomes 1436 windows, the last covering 1435..1439. When cnt
        /// is 1 or less, only the sum of the first window is returned.
        /// </summary>
        static int GetPeakMovingSum(int[] arr, int cnt, int slidingWindowSize)
        {
            // From here on slidingWindowSize is the offset from the first index of a window to its
            // last one, 4 for a 5-minute window.
            --slidingWindowSize;

            // count & shrink the array
            cnt += slidingWindowSize;
            if (cnt > arr.Length)
                cnt = arr.Length;
            cnt -= slidingWindowSize;      // last slot has sum of zero

            // init sliding window sum
            int sum = 0;
            for (int i = 0; i < slidingWindowSize + 1; ++i)
            {
                if (i < arr.Length)
                    sum += arr[i];
            }

            // get max slide window sum
            int max = sum;
            for (int i = 1; i < cnt; ++i)
            {
                // Slides one step: subtracts the entry leaving on the left and adds the one
                // entering on the right.
                sum = sum - arr[i - 1] + arr[i + slidingWindowSize];
                if (max < sum)
                    max = sum;
            }
            return max;
        }

        /// <summary>
        /// cnt is the number of leading window starts to check; the stored peak only grows here.
        /// </summary>
        void UpdatePeakUsage(int cnt)
        {
            int max = GetPeakMovingSum(m_minCounts, cnt, 5);  // peak usage during 5 minutes sliding window
            if (m_peak5minUsage < max)
                m_peak5minUsage = max;
        }

        /// <summary>
        /// Moves the origin forward when minute x would not fit in the array. The shift places x at
        /// index 1430, which leaves 10 free minutes so the shift does not repeat on each of the
        /// following minutes. Example: origin 1000 and x 2440 give dt 1440 and cnt2 10, so 1430
        /// counts move down by 10, the last 10 are cleared, the origin becomes 1010 and x maps to
        /// index 1430.
        /// </summary>
        void AdjustSlidingWindow(int x)
        {
            var dt = x - m_minCounts_origin;
            // Index dt still fits in the 1440-slot array.
            if (dt < WINDOW_MINUTES)
                return;

            const int SLICE_SIZE = 10;

            int cnt2 = dt - WINDOW_MINUTES + SLICE_SIZE;
            // A shift of a full day or more, meaning dt of 2870 minutes or more, leaves nothing to
            // keep: the whole array is checked for the peak and cleared, and x becomes index 0.
            if (cnt2 >= WINDOW_MINUTES)
            {
                // update peak
                UpdatePeakUsage(WINDOW_MINUTES);

                // clean whole day
                Array.Clear(m_minCounts, 0, WINDOW_MINUTES);
                m_minCounts_origin = x;
                return;
            }

            // update peak
            UpdatePeakUsage(cnt2);

            // shift array by some mins (shrink & clean.. do it in one step)
            int cnt1 = WINDOW_MINUTES - cnt2;
            // The peak above was taken over the windows that start in the minutes about to be
            // dropped. Array.Copy handles the overlap of source and destination within one array,
            // so the kept tail cnt2..1439 moves to 0..cnt1-1 and the freed end is then cleared.
            Array.Copy(m_minCounts, cnt2, m_minCounts, 0, cnt1);
            Array.Clear(m_minCounts, cnt1, cnt2);
            m_minCounts_origin += cnt2;
        }

        


        /// <summary>
        /// Starts a fresh window at the current minute with all counts at zero; both start times
        /// and LastAccess get the same moment. The saved file is left unchanged, and a later
        /// Restore reads it back unless a save has replaced it.
        /// </summary>
        public void Reset()
        {
            m_minCounts = new int[WINDOW_MINUTES];
            m_minCounts_origin = (int)(DateTime.UtcNow.Ticks / ticks_per_minute);
            m_peak5minUsage = 0;

            m_startTime = DateTime.UtcNow;
            m_sources = new int[MAX_KIND];
            LastAccess = m_startTime;
            m_appStartTime = m_startTime;
        }

        /// <summary>
        /// Removes the counts that came from the saved file and keeps only those added since: it
        /// reloads the file as a snapshot, lines up both windows by their origins, subtracts the
        /// snapshot's per-minute and per-kind counts, recomputes the peak from what is left and
        /// deletes the file. When there is no valid file, nothing changes.
        /// </summary>
        public void ClearHistory()
        {
            var sl = RestoreFrom(Configuration.Instance, FileName);   // reload source slots
            if (sl != null)
            {
                int now = (int)(DateTime.UtcNow.Ticks / ticks_per_minute);
                AdjustSlidingWindow(now);

                // diff is how far the current window has slid past the snapshot's, so current
                // index i matches snapshot index i + diff, and sz is how many snapshot minutes
                // still lie inside the current window. Example: diff 30 gives sz 1410, and current
                // slot 0 subtracts snapshot slot 30.
                var diff = m_minCounts_origin - sl.m_minCounts_origin;
                var sz = WINDOW_MINUTES - diff;

                // Only minutes before the current one are subtracted, and never more than the
                // overlap sz.
                var cnt = Math.Min(now - m_minCounts_origin, sz);
                for (int i = 0; i < cnt; i++)
                    m_minCounts[i] -= sl.m_minCounts[i + diff];

                for (int i = 0; i < MAX_KIND; i++)
                    m_sources[i] -= sl.m_sources[i];

                // Recomputed from scratch rather than raised, so the peak can fall after clearing.
                m_peak5minUsage = GetPeakMovingSum(m_minCounts, WINDOW_MINUTES, 5);
                // The report span is then measured from when this logger instance was created.
                m_startTime = m_appStartTime;

                Configuration.Instance.DeleteFile(FileName);

            }
        }

        /// <summary>
        /// Writes the whole fixed-size buffer in one Write, in the layout that BUF_SIZE describes
        /// and in BitConverter's machine byte order, the same layout RestoreFrom reads. Any
        /// exception is caught and dropped, so callers get no error from a failed save.
        /// </summary>
        void SaveTo(Configuration config, string path)
        {
            // saving
            try
            {
                using (var stream = config.OpenFile(path, FileMode.Create))
                {
                    var bb = new byte[BUF_SIZE];
                    {
                        // writing buffer
                        int pos = 0;

                        var bb16 = BitConverter.GetBytes(Version);
                        bb16.CopyTo(bb, pos);
                        pos += bb16.Length;

                        // DateTime.ToBinary keeps the Kind, so the UTC values come back as UTC
                        // through FromBinary.
                        var tm = BitConverter.GetBytes(this.LastAccess.ToBinary());
                        tm.CopyTo(bb, pos);
                        pos += tm.Length;

                        tm = BitConverter.GetBytes(m_startTime.ToBinary());
                        tm.CopyTo(bb, pos);
                        pos += tm.Length;

                        
                        
                        var bb32 = BitConverter.GetBytes(m_peak5minUsage);
                        bb32.CopyTo(bb, pos);
                        pos += bb32.Length;

                        bb32 = BitConverter.GetBytes(m_minCounts_origin);
                        bb32.CopyTo(bb, pos);
                        pos += bb32.Length;

                        for (int i = 0; i < WINDOW_MINUTES; i++)
                        {
                            bb32 = BitConverter.GetBytes(m_minCounts[i]);
                            bb32.CopyTo(bb, pos);
                            pos += bb32.Length;
                        }
                        for (int i = 0; i < MAX_KIND; i++)
                        {
                            bb32 = BitConverter.GetBytes(m_sources[i]);
                            bb32.CopyTo(bb, pos);
                            pos += bb32.Length;
                        }

                        // The checksum is the XOR of all preceding bytes and fills the last slot,
                        // so pos equals BUF_SIZE after it is written.
                        var chk = CalculateCheckSum(bb, 0, pos);
                        bb[pos++] = chk;
                    }

                    stream.Write(bb, 0, bb.Length);
                    stream.Flush();
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Returns a new logger holding the file's contents, or null. A short read, a different
        /// version or a checksum mismatch deletes the file; a missing file or an exception returns
        /// null and leaves any file in place.
        /// </summary>
        static ApiCallLogger RestoreFrom(Configuration config, string path)
        {
            // check the existence
            if (!config.FileExists(path))
                return null;

            try
            {
                using (var stream = config.OpenFile(path, FileMode.Open))
                {
                    var bb = new byte[BUF_SIZE];
                    {
                        // reading buffer
                        if (stream.Read(bb, 0, bb.Length) != bb.Length)
                            goto BREAK;

                        int pos = 0;
                        // The version is checked before the checksum, so a file written with
                        // another layout is rejected and deleted.
                        var ver = BitConverter.ToInt16(bb, pos);
                        pos += 2;
                        if (ver != Version)
                            goto BREAK;

                        // The stored last byte must equal the XOR of all bytes before it.
                        if (bb[bb.Length - 1] != CalculateCheckSum(bb, 0, bb.Length - 1))
                            goto BREAK;

                        // buffer is valid, so copy data
                        var sl = new ApiCallLogger();
                        {
                            var tm = BitConverter.ToInt64(bb, pos);
                            sl.LastAccess = DateTime.FromBinary(tm);
                            pos += 8;

                            tm = BitConverter.ToInt64(bb, pos);
                            sl.m_startTime = DateTime.FromBinary(tm);
                            pos += 8;

                            
                            
                            sl.m_peak5minUsage = BitConverter.ToInt32(bb, pos);
                            pos += 4;

                            sl.m_minCounts_origin = BitConverter.ToInt32(bb, pos);
                            pos += 4;

                            for (int i = 0; i < WINDOW_MINUTES; i++)
                            {
                                sl.m_minCounts[i] = BitConverter.ToInt32(bb, pos);
                                pos += 4;
                            }
                            for (int i = 0; i < MAX_KIND; i++)
                            {
                                sl.m_sources[i] = BitConverter.ToInt32(bb, pos);
                                pos += 4;
                            }
                        }
                        return sl;
                    }
                }
            // The goto jumps leave the using block, which disposes the stream before the file is
            // deleted here.
            BREAK:;

                // invalid content of the file, delete it
                config.DeleteFile(path);
                return null;
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// Takes over the loaded instance's arrays rather than copying them; m_appStartTime is not
        /// stored in the file and keeps this instance's creation time.
        /// </summary>
        private void Restore()
        {
            var cfg = Configuration.Instance;
            var sl = ApiCallLogger.RestoreFrom(cfg, FileName);
            if (sl != null)
            {
                this.LastAccess = sl.LastAccess;
                this.m_startTime = sl.m_startTime;
                this.m_peak5minUsage = sl.m_peak5minUsage;
                this.m_minCounts_origin = sl.m_minCounts_origin;
                this.m_minCounts = sl.m_minCounts;
                this.m_sources = sl.m_sources;
            }
        }

        /// <summary>
        /// After writing, reads the file back and compares it field by field. msg ends up holding
        /// the name of the first field that differs, or LoggerNotRestored when the read fails, and
        /// stays null when everything matches.
        /// </summary>
        private void Save()
        {
            var cfg = Configuration.Instance;
            SaveTo(cfg, FileName);

            string msg = null;
            // should be same as current data
            var restored = ApiCallLogger.RestoreFrom(cfg, FileName);
            if (restored != null)
            {
                if (this.LastAccess != restored.LastAccess)
                    msg = "LastAccess";
                else if (m_startTime != restored.m_startTime)
                    msg = "m_startTime";
                else if (m_peak5minUsage != restored.m_peak5minUsage)
                    msg = "m_peak5minUsage";
                else if (m_minCounts_origin != restored.m_minCounts_origin)
                    msg = "m_minCounts_origin";


                if (msg == null)
                {
                    for (int i = 0; i < WINDOW_MINUTES; ++i)
                    {
                        if (m_minCounts[i] != restored.m_minCounts[i])
                        {
                            msg = "m_minCounts";
                            break;
                        }
                    }
                }
                if (msg == null)
                {
                    for (int i = 0; i < MAX_KIND; ++i)
                    {
                        if (m_sources[i] != restored.m_sources[i])
                        {
                            msg = "m_sources";
                            break;
                        }
                    }
                }
            }
            else
                msg = "LoggerNotRestored";
        }

        
        

        /// <summary>
        /// XOR of length bytes starting at from; length is first turned into the end index.
        /// Example: the bytes 0x01 and 0x03 give 0x02.
        /// </summary>
        static byte CalculateCheckSum(byte[] bb, int from, int length)
        {
            length += from;

            byte checksum = 0;
            for (int i = from; i < length; i++)
            {
                checksum ^= bb[i];
            }
            return checksum;
        }

        /// <summary>
        /// Every instance starts in the Reset state before any restore.
        /// </summary>
        private ApiCallLogger()
        {
            Reset();
        }

        #region Reporting

        /// <summary>
        /// Builds the chart for the day up to utcWhen, or the current time by default. GetReport
        /// runs first without the call count; it also slides the window to utc and updates the
        /// peak, so the sums below see the adjusted array.
        /// </summary>
        internal static ApiCallLoggerData GetData(DateTime? utcWhen = default)
        {
            // parameters
            var utc = utcWhen ?? DateTime.UtcNow;
            var sl = Instance;
            var report = sl.GetReport(utc, false);

            int calls = 0;
            for (int i = 0; i < WINDOW_MINUTES; i++)
                calls += sl.m_minCounts[i];       // buffer is just int[] array

            // The local offset is taken once for the current moment and applied to every point,
            // which turns UTC minutes into local clock labels.
            var zone = (int)TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now).TotalMinutes;
            // min_now is utc's index in the window, capped at the last slot, 1439.
            int min_now = (int)(utc.Ticks / ticks_per_minute) - sl.m_minCounts_origin;
            if (min_now >= WINDOW_MINUTES)
            {
                min_now = WINDOW_MINUTES - 1;
            }

            // Point i averages minutes i..i+4, so min_now - 3 points make the last window end at
            // min_now. Example: min_now 10 gives 7 points, the last covering minutes 6..10. With
            // fewer than 5 minutes logged, one point is still drawn if any calls exist.
            int moving5min = min_now - 3;
            if (moving5min < 1 && calls > 0)
                moving5min = 1;

            // chart caption
            var caption = "API calls/min, 5-min moving average";

            var chart = new ApiCallLoggerData()
            {
                ReportText = report,
                ReferenceLineValue = 4000,
                ReferenceLineLabel = "D365 limit",
                Title = caption,
                XAxisLabel = calls + " Api calls during last " + MinutesAsShortString(min_now + 1) + " hours",        // +1 : min_now is zero based !
            };

            if (moving5min > 0)
            {
                var mint5 = new int[moving5min];
                int i;
                for (i = 0; i < moving5min; i++)
                {
                    // Adding 3 before the integer division rounds up from a fraction of 0.4: a
                    // 5-minute sum of 7 gives 2, and a sum of 6 gives 1.
                    mint5[i] = (sl.m_minCounts[i]
                        + sl.m_minCounts[i + 1]
                        + sl.m_minCounts[i + 2]
                        + sl.m_minCounts[i + 3]
                        + sl.m_minCounts[i + 4] + 3) / 5;
                }

                var arrX = new List<string>();
                var arrY = new List<int>();

                for (i = 0; i < moving5min; i++)
                {
                    var x = mint5[i];
                    if (x > 0)       // line only, no gaps
                    {
                        // we have value, add to chart
                        arrY.Add(x);
                        // chart x coord: time
                        int min = sl.m_minCounts_origin + i + zone;
                        // Each point is labeled with the first minute of its 5-minute window,
                        // shifted to local time.
                        arrX.Add(MinutesAsJsDateTime(min));
                    }
                    else
                    {
                        // skip interval - this makes gap
                    }
                }
                // Both lists grow together, so the arrays have equal length; when moving5min is
                // not positive, neither array is set.
                chart.XAxisData = arrX.ToArray();
                chart.YAxisData = arrY.ToArray();
            }

            return chart;
        }

        /// <summary>
        /// Turns an absolute minute number back into a DateTime and formats it; the Utc kind does
        /// not change the text.
        /// </summary>
        static string MinutesAsJsDateTime(int minutes)
        {
            var dt = new DateTime(minutes * ticks_per_minute, DateTimeKind.Utc);
            return dt.ToString("yyyy-MM-dd HH:mm:ss");
        }

        /// <summary>
        /// Example: 45 gives 0:45, and 125 gives 2:05.
        /// </summary>
        static string MinutesAsShortString(int minutes)
        {
            if (minutes < 60)
                return "0:" + minutes.ToString("D2");

            int hrs = minutes / 60;
            minutes = minutes % 60;

            return hrs.ToString() + ":" + minutes.ToString("D2");
        }

        /// <summary>
        /// Below 90 minutes, plain minutes are used: 75 gives "75 minutes", and 135 gives "2:15
        /// hrs".
        /// </summary>
        static string MinutesAsString(int minutes)
        {
            if (minutes < 90)
                return minutes.ToString() + " minutes";

            int hrs = minutes / 60;
            minutes = minutes % 60;

            return hrs.ToString() + ":" + minutes.ToString("D2") + " hrs";
        }

        /// <summary>
        /// Slides the window to utcWhen and checks the full window for the peak before reading
        /// anything. The peak covers everything since the start time, restored data included, so a
        /// nonzero peak from earlier days still gives the full report even when the last 24 hours
        /// hold no calls.
        /// </summary>
        public string GetReport(DateTime utcWhen, bool withCallsCount = true)
        {
            var utc = utcWhen;
            int now = (int)(utc.Ticks / ticks_per_minute);
            AdjustSlidingWindow(now);     // clean old data (if any)

            StringBuilder rep = new StringBuilder();
            this.UpdatePeakUsage(WINDOW_MINUTES);

            if (m_peak5minUsage == 0)
                return "No calls issued.";

            // Time since m_startTime, rounded to whole seconds; Math.Round rounds halves to even.
            var log_span = RoundSeconds(utc - m_startTime);

            rep.Append("Stats since ").Append(log_span.ToString()).AppendLine(" ago:")
               .Append(" - Peak usage over 5 min sliding window: ").Append(m_peak5minUsage).AppendLine(" calls.")
               .Append(" - Services: ").Append(GetServicesStats()).AppendLine();

            if (withCallsCount)
            {
                int calls = 0;
                for (int i = 0; i < WINDOW_MINUTES; i++)
                    calls += this.m_minCounts[i];       // buffer is just int[] array

                if (calls == 0)
                    rep.Append("No calls issued within last 24 hrs.");
                else
                {
                    // log_minutes is how far utcWhen lies past the window origin. Within 30
                    // minutes of the full 1440, the text says 24 hours; otherwise it gives the
                    // exact span, such as 75 minutes or 2:15 hrs.
                    var log_minutes = now - this.m_minCounts_origin;
                    if (log_minutes >= WINDOW_MINUTES - 30)       // 30mins tolerance
                        rep.Append(calls).AppendLine(" calls within last 24 hours.");
                    else
                        rep.Append(calls).Append(" calls within last ").Append(MinutesAsString(log_minutes)).Append('.');
                }
            }

            return rep.ToString();
        }

        /// <summary>
        /// Lists each kind with a nonzero count as name=percent of all counted calls, rounded half
        /// up: 1 of 3 calls gives 33% and 2 of 3 gives 67%. The division is only reached for a
        /// nonzero slot, so total is then positive.
        /// </summary>
        private string GetServicesStats()
        {
            var sb = new StringBuilder();

            int total = 0;
            foreach (var c in m_sources)
                total += c;

            for (int i = 0; i < m_sources.Length; ++i)
            {
                if (m_sources[i] != 0)
                    sb.Append((WS.WebServiceKind)i).Append('=').Append((int)((m_sources[i] * 100.0 / total) + 0.5)).Append("% ");
            }
            return sb.ToString();
        }

        static TimeSpan RoundSeconds(TimeSpan span)
        {
            return TimeSpan.FromSeconds(Math.Round(span.TotalSeconds));
        }
        #endregion
    }
}
