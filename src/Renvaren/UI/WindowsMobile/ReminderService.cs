/*
 * Schedules named reminders, one Windows Forms timer per name, and shows each as a toast through
 * AppForm when its start time comes. m_items holds each pending reminder as six strings: name,
 * context, title, message, start, end. After every change, Save writes them all to StoragePath as
 * a JSON list of string arrays. Setting StoragePath reads that file back through Add, so entries
 * whose start has passed are not scheduled and drop out of the rewritten file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;

namespace Renvaren.UI.WindowsMobile
{
    /// <summary>
    /// Shows reminders as toasts in the application window when their start time comes, while the
    /// application runs. Reminders whose start time has passed are dropped.
    /// </summary>
    internal class ReminderService : IReminderService
    {
        public static ReminderService Instance { get; } = new ReminderService();

        readonly Dictionary<string, System.Windows.Forms.Timer> m_timers = new Dictionary<string, System.Windows.Forms.Timer>();
        readonly Dictionary<string, string[]> m_items = new Dictionary<string, string[]>();
        string m_storagePath;

        /// <summary>
        /// File that keeps the pending reminders between runs; setting it schedules the stored ones again.
        /// </summary>
        public string StoragePath
        {
            get { return m_storagePath; }
            set
            {
                m_storagePath = value;
                if (value == null || !File.Exists(value))
                    return;
                foreach (var r in JsonConvert.DeserializeObject<List<string[]>>(File.ReadAllText(value)))
                    Add(r[0], r[1], r[2], r[3], DateTime.Parse(r[4], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind), DateTime.Parse(r[5], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind));
                Save();
            }
        }

        /// <summary>
        /// Called with the reminder's context when the user taps its toast.
        /// </summary>
        public Action<string, object> Launch { get; set; }

        void Save()
        {
            if (m_storagePath != null)
                File.WriteAllText(m_storagePath, JsonConvert.SerializeObject(m_items.Values));
        }

        public void Add(string name, string context, string title, string message, DateTime start, DateTime end)
        {
            // Runs first so that a name replaces its earlier reminder; a start that has already
            // passed still removes the old one.
            Remove(name);
            double ms = (start.ToLocalTime() - DateTime.Now).TotalMilliseconds;
            if (ms <= 0)
                return;
            // Interval is an int of milliseconds, so a start 30 days ahead gets int.MaxValue
            // (about 24.8 days), and the Tick handler rearms the timer for the rest.
            var timer = new System.Windows.Forms.Timer { Interval = (int)Math.Min(ms, int.MaxValue) };
            timer.Tick += (s, e) =>
            {
                if (DateTime.Now < start.ToLocalTime())
                {
                    // At least 1, since Interval must be positive.
                    timer.Interval = (int)Math.Max(1, Math.Min((start.ToLocalTime() - DateTime.Now).TotalMilliseconds, int.MaxValue));
                    return;
                }
                // Stops and disposes this timer and drops the saved entry, so each reminder fires
                // once.
                Remove(name);
                AppForm.Instance.ShowToast(string.IsNullOrEmpty(message) ? title : title + "\n" + message, null, Launch == null ? (Action)null : () => Launch(context, null));
            };
            m_timers[name] = timer;
            m_items[name] = new[] { name, context, title, message, start.ToString("o", CultureInfo.InvariantCulture), end.ToString("o", CultureInfo.InvariantCulture) };
            Save();
            timer.Start();
        }

        public void Remove(string name)
        {
            // A null or unknown name changes nothing and writes no file.
            if (name != null && m_timers.TryGetValue(name, out var timer))
            {
                timer.Stop();
                timer.Dispose();
                m_timers.Remove(name);
                m_items.Remove(name);
                Save();
            }
        }
    }
}
