/*
 * Reads per-feature sync settings from a named UI configuration file into read-only properties.
 * The static Load starts from defaults, then opens and parses the file. If the file is missing or
 * anything throws, it returns the defaults plus any values parsed before the failure. The file
 * begins with a version line from V1 to V3, followed by comma-separated lines keyed by feature
 * name.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using MobileCrm.Data.Integration;

namespace MobileCrm.Data.Integration
{
    public class Config
    {
        /// <summary>
        /// Serves as the initial value and also as the result when a days field is not a number.
        /// </summary>
        const int DefaultDaysToSync = 14;
        const int DefaultDaysToExpand = 100;

        public string Name { get; private set; }
        public int Version { get; private set; }

        private Config(string name)
        {
            Name = name;
            Version = 0;
            Email = false;
            DaysToSync = DefaultDaysToSync;
            Contact = false;
            Calendar = false;
            MarkPastAppointmentAsCompleted = true;
            DaysToExpand = DefaultDaysToExpand;
        }

        public bool Calendar { get; private set; }
        /// <summary>
        /// The constructor gives this no default, so it stays 0 when there is no Calendar line.
        /// </summary>
        public int CalendarDaysToSync { get; private set; }
        public bool Contact { get; private set; }
        public bool Email { get; private set; }
        public int DaysToSync { get; private set; }
        public bool Task { get; private set; } 
        public bool MarkPastAppointmentAsCompleted { get; private set; }
        public int DaysToExpand { get; private set; }

        public static Config Load(Configuration config, string name)
        {
            var result = new Config(name);
            try
            {
                using (StreamReader reader = config.OpenUIConfig(null, name, true))
                {
                    if (reader != null)
                        result.Load(reader);
                }
            }
            catch (Exception) { }
            return result;
        }

        private void Load(StreamReader reader)
        {
            string line = reader.ReadLine();
            int v;
            // Any first line other than V1, V2 or V3 leaves all defaults in place. An empty first
            // line throws at line[0], and the catch in the static Load absorbs the exception.
            if (line[0] == 'V' && int.TryParse(line.Substring(1), out v) && 1 <= v && v <= 3)
            {
                Version = v;
                while ((line = reader.ReadLine()) != null)
                {
                    string[] config = line.Split(',');
                    switch (config[0])
                    {
                        // Example under V3: "Calendar,1,30,0,50" enables the calendar with 30
                        // days, turns off marking past appointments and sets 50 days to expand. A
                        // missing days field gives -1, and under V1 or V2 the days are always 14.
                        case "Calendar":
                            {
                                bool enabled;
                                int daysToSync;
                                LoadEntity(config, out enabled, out daysToSync, -1);
                                if (v < 3)
                                    daysToSync = DefaultDaysToSync;
                                Calendar = enabled;
                                CalendarDaysToSync = daysToSync;
                                MarkPastAppointmentAsCompleted = config.Length > 3 ? config[3] != "0" : true;
                                DaysToExpand = ParseInt(config, 4, DefaultDaysToExpand, DefaultDaysToExpand);
                                break;
                            }
                        case "Contact":
                            Contact = config.Length > 1 ? config[1] != "0" : false;
                            break;
                        // Both keys set the same email settings. A missing days field gives 0, and
                        // a non-numeric one gives 14.
                        case "Email":
                        case "gmail":
                            {
                                bool enabled;
                                int daysToSync;
                                LoadEntity(config, out enabled, out daysToSync, 0);
                                Email = enabled;
                                DaysToSync = daysToSync;
                                break;
                            }
                        case "Task":
                            Task = config.Length > 1 ? config[1] != "0" : false;
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Any flag value except "0" enables the feature; a missing flag disables it.
        /// </summary>
        private void LoadEntity(string[] config, out bool enabled, out int daysToSync, int allDaysToSync)
        {
            enabled = config.Length > 1 ? config[1] != "0" : false;
            daysToSync = ParseInt(config, 2, allDaysToSync, DefaultDaysToSync);
        }

        /// <summary>
        /// A missing or empty field returns undefinedValue, and text that is not an integer returns
        /// defaultValue. For example, "x" at index 2 gives 14 in LoadEntity.
        /// </summary>
        private int ParseInt(string[] config, int index, int undefinedValue, int defaultValue)
        {
            if (index >= config.Length || String.IsNullOrEmpty(config[index]))
                return undefinedValue;

            int result;
            if (!int.TryParse(config[index], out result))
                result = defaultValue;
            return result;
        }
    }
}
