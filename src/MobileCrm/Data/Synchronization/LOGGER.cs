/*
 * Writes timestamped lines to the Sync.dmp storage file, overwriting it on the first successful
 * write and appending on later ones; calls are compiled away unless USE_LOGGER is defined.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using Environment = System.Environment;

namespace MobileCrm.Data.Synchronization
{
    public class LOGGER
    {
        static bool _append = false;
        const string _fileName = "Sync.dmp";
        static object _lock = new object();

        [Conditional("USE_LOGGER")]
        public static void Log(string str)
        {
            try
            {
                var conf = Configuration.Instance;
                string timeStamp = DateTime.Now.ToString("HH:mm:ss.fff ", CultureInfo.InvariantCulture);
                lock (_lock)
                {
                    using (var sw = conf.OpenStorageWriter(_fileName, _append))
                        sw.WriteLine(timeStamp + str);
                }
                // Set only after a write succeeds, so a failed first attempt still truncates next
                // time; exceptions are silently swallowed.
                _append = true;
            }
            catch (Exception)
            {
            }
        }
    }

}
