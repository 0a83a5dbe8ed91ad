/*
 * Detects clock changes by tracking an estimated boot time: wall-clock time minus elapsed
 * realtime. That estimate stays fixed as time passes but shifts when the clock is set.
 * TimeChangeReceiver handles time-set, time-zone-changed and boot-completed broadcasts. On boot it
 * stores a fresh boot time; otherwise RecordTimeChange compares the new estimate with the stored
 * one. A shift of at least a minute stores the change time and delta, and restarts the main
 * activity if one is running. GetLastSignificantTimeChange reads that record and optionally clears
 * it, and its callback form returns it as JSON.
 */
using System;
using System.Diagnostics;

using Android.App;
using Android.Content;
using Android.OS;

using Java.Lang;

namespace Renvaren.UI.MonoDroid
{
    public static class TimeChangeService
    {
        public const string TimeChangeEvent = "SignificantTimeChange";

        /// <summary>
        /// In milliseconds, so 60000 is one minute.
        /// </summary>
        public const long MinSignificantTimeChange = 60000;

        internal const string LastDeltaPrefKey = "LastDelta";
        internal const string LastChangeBootTimePrefKey = "LastChangeBootTime";
        internal const string LastChangeTimePrefKey = "LastChangeTime";

        internal static Android.Content.ISharedPreferences GetSharedPrefs(Context context)
        {
            // Multi-process mode lets the receiver and the app process share the same preferences
            // file.
            return context.GetSharedPreferences(
                "TimeChangeReceiver", Android.Content.FileCreationMode.Private | Android.Content.FileCreationMode.MultiProcess);
        }

        public static long GetLastSignificantTimeChange(Context context, bool peekOnly, out long delta)
        {
            delta = 0;
            if (context == null)
                return 0;

            using (var prefs = GetSharedPrefs(context))
            {
                // The first call stores a boot-time baseline, so later broadcasts have something
                // to compare against.
                if (!prefs.Contains(LastChangeBootTimePrefKey))
                {
                    using (var editor = prefs.Edit())
                    {
                        editor.PutLong(LastChangeBootTimePrefKey, JavaSystem.CurrentTimeMillis() - SystemClock.ElapsedRealtime());
                        editor.Commit();
                    }
                }

                long last = prefs.GetLong(LastChangeTimePrefKey, 0);
                // A stored time of 0 means no change is pending, and delta stays 0.
                if (last == 0)
                    return 0;
                delta = prefs.GetLong(LastDeltaPrefKey, 0);
                // Unless only peeking, the record is cleared, so each change is reported once.
                if (!peekOnly)
                {
                    using (var editor = prefs.Edit())
                    {
                        editor.PutLong(LastChangeTimePrefKey, 0);
                        editor.PutLong(LastDeltaPrefKey, 0);
                        editor.Commit();
                    }
                }
                return last;
            }
        }

        internal static void UpdateBootTime(Context context, long bootTime)
        {
            using (var prefs = GetSharedPrefs(context))
            using (var editor = prefs.Edit())
            {
                editor.PutLong(LastChangeBootTimePrefKey, bootTime);
                editor.Commit();
            }
        }

        internal static bool RecordTimeChange(Context context, long currentTime)
        {
            // For example, wall clock 1,000,000 ms with 400,000 ms since boot gives a boot time of
            // 600,000. Setting the clock 5 minutes ahead gives 900,000, so the delta of 300,000 is
            // recorded.
            long bootTime = currentTime - SystemClock.ElapsedRealtime();

            using (var prefs = GetSharedPrefs(context))
            {
                // With no stored baseline the default equals bootTime, so nothing is recorded.
                long lastTime = prefs.GetLong(LastChangeBootTimePrefKey, bootTime);
                if (lastTime != bootTime)
                {
                    long delta = bootTime - lastTime;
                    if (System.Math.Abs(delta) >= MinSignificantTimeChange)
                    {
                        using (var editor = prefs.Edit())
                        {
                            editor.PutLong(LastChangeTimePrefKey, currentTime);
                            editor.PutLong(LastDeltaPrefKey, delta);
                            // The baseline moves only on a significant change. Smaller shifts keep
                            // comparing against the old value, so several of them can add up to a
                            // recorded change.
                            editor.PutLong(LastChangeBootTimePrefKey, bootTime);
                            editor.Commit();
                        }
                        return true;
                    }
                }
            }
            return false;
        }

        internal static void GetLastSignificantTimeChangeCallback(string data, Action<string> successCallback, Action<string> failureCallback)
        {
            long delta;
            // The record is consumed here, not peeked.
            long changeTime = GetLastSignificantTimeChange(BaseActivity.Instance, false, out delta);

            // The change time becomes a script Date expression or null. The delta is converted to
            // whole seconds by integer division, so 300000 gives 300 and -90500 gives -90.
            string jsDateChanged = changeTime == 0 ? "null" : $"new Date({changeTime})";
            string innerJSON = $"{{\"lastChange\":{jsDateChanged},\"delta\":{delta / 1000}}}";

            successCallback(innerJSON);
        }

        /// <summary>
        /// Calls to Log are removed from builds without the DEBUG symbol.
        /// </summary>
        [Conditional("DEBUG")]
        static void Log(string msg)
        {
            Android.Util.Log.Info("MobileCrmTimeChangeSvc", msg);
        }
    }

    [BroadcastReceiver(Exported=true, Enabled=true)]
#pragma warning disable CS0612 // Type or member is obsolete
    [Android.App.IntentFilter(new[] {Intent.ActionTimeSet, Intent.ActionTimezoneChanged, Intent.ActionBootCompleted })]
#pragma warning restore CS0612 // Type or member is obsolete
    public class TimeChangeReceiver : BroadcastReceiver
    {
        static Java.Lang.Class MainActivityClass
        {
            get
            {
                // The main activity type is resolved by assembly-qualified name at run time.
                return Java.Lang.Class.FromType(System.Type.GetType("MobileCrm.MobileCRMActivity,MobileCrm"));
            }
        }

        public TimeChangeReceiver()
        {
        }

        public override void OnReceive(Context context, Intent intent)
        {
#pragma warning disable CS0612 // Type or member is obsolete
            // Elapsed realtime restarts at boot, so the baseline is reset instead of being
            // compared.
            if (Intent.ActionBootCompleted.Equals(intent.Action))
#pragma warning restore CS0612 // Type or member is obsolete
            {
                TimeChangeService.UpdateBootTime(context, Java.Lang.JavaSystem.CurrentTimeMillis() - Android.OS.SystemClock.ElapsedRealtime());
                return;
            }

            if (TimeChangeService.RecordTimeChange(context, Java.Lang.JavaSystem.CurrentTimeMillis()))
            {
                string action = intent?.Action;
                bool activity = BaseActivity.IsActivityRunning;
                // A restart is sent only when an activity is running. NewTask is required when
                // starting an activity from a receiver context.
                if (activity)
                {
                    Intent mainComponentIntent = new Intent(context, MainActivityClass);
                    mainComponentIntent.PutExtra(TimeChangeService.TimeChangeEvent, action);
                    mainComponentIntent.SetFlags(ActivityFlags.NewTask);
                    context.StartActivity(mainComponentIntent);
                }
            }
        }
    }
}//namespace Renvaren.UI.MonoDroid
