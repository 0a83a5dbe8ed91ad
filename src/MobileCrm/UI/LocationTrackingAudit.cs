/*
 * Reads location tracking settings from a customization file, starts or stops the shared tracker
 * to match, and supplies the two handlers that upload recorded positions. Each handler first
 * appends new records to a queue file in app storage. When a callback is given, it then sends the
 * queue on a background thread: one handler creates audit entities directly through the CRM
 * service, the other posts an XML batch to a web service. A shared lock object guards the queue
 * files, and on failure unsent records are written back so that a later call retries them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;

using Renvaren.Data;
using Renvaren.UI;

using System.IO;
using System.Xml;

using MobileCrm.Data;
using MobileCrm.Data.Crypto;
using MobileCrm.Data.FetchXml;
using MobileCrm.Data.WebService;

namespace MobileCrm.UI
{
    public static class LocationTrackingAudit
    {
        #region Constants
        private const string LocationTrackingCfgFile = "LocationTracking.cfg";
        private const int LocTrackRequestTimeout = 5000; //5 seconds
        #endregion

        /// <summary>
        /// Set from the IsEnabled key by Init and false until a config file turns it on; tracking
        /// also needs the app's LocationTrackingEnabled setting.
        /// </summary>
        public static bool Enabled { get; set; }

        /// <summary>
        /// Returns a reader only when a customization directory is set and the named file exists
        /// there; otherwise null, which Init treats as no configuration.
        /// </summary>
        static StreamReader OpenConfig(string fileName)
        {
            var config = Configuration.Instance;
            if (!String.IsNullOrEmpty(config.CustomizationDirectory))
            {
                var path = config.GetCustomDataConfigPath(fileName);
                if (config.FileExists(path))
                    return config.OpenStorageReader(path);
            }
            return null;
        }

        /// <summary>
        /// Applies the file to the tracker each time it runs, so it can be called again after
        /// settings change. Enabled is reset first, so a missing IsEnabled key means off.
        /// </summary>
        public static void Init()
        {
            Enabled = false;
            using (var cfg = OpenConfig(LocationTrackingCfgFile))
            {
                var locTrack = LocationTracking.Instance;
                // Without a tracker instance, Enabled stays false and nothing else is touched.
                if (locTrack == null)
                    return;

                bool isEnabled;
                if (cfg != null)
                {
                    string line;
                    while ((line = cfg.ReadLine()) != null)
                    {
                        // A line must be exactly key=value with a non-empty value. A line such as
                        // "A=B=C" splits into three parts and is skipped, and unknown keys are
                        // ignored.
                        var values = line.Split('=');
                        if (values.Length != 2 || string.IsNullOrEmpty(values[1]))
                            continue;

                        switch (values[0])
                        {
                            case "IsEnabled":
                                Enabled = StringToBool(values[1]);
                                break;
                            case "BusinessHoursEnabled":
                                locTrack.BusinessHoursEnabled = StringToBool(values[1]);
                                break;
                            case "BusinessHours":
                                {
                                    var time = values[1].Split('-');
                                    if (time.Length != 2)
                                        continue;
                                    // Example: "8:30-17" gives From = 8*60+30 = 510 and To = 17*60
                                    // = 1020 minutes.
                                    locTrack.BusinessHoursFrom = HourToMinutes(time[0]);
                                    locTrack.BusinessHoursTo = HourToMinutes(time[1]);
                                    break;
                                }
                            case "BusinessDaysEnabled":
                                locTrack.BusinessDaysEnabled = StringToBool(values[1]);
                                break;
                            case "BusinessDaysMask":
                                // Out-of-range or unparsable masks fall back to 0x0F; accepted
                                // values run from 1 to 0x7F.
                                locTrack.BusinessDaysMask = StringToNumber(values[1], 0x0F, 1, 0x7F);
                                break;
                            case "RequestInterval":
                                // Accepted from 1 up to 24*60 = 1440; anything else becomes 1.
                                locTrack.RequestInterval = StringToNumber(values[1], 1, 1, 24 * 60);
                                break;
                            case "OptimizeFor":
                                // Only 0 or 1 are accepted; anything else becomes 0.
                                locTrack.OptimizeFor = StringToNumber(values[1], 0, 0, 1);
                                break;
                            case "BkgWebService":
                                // True picks the web service uploader. Any other value, including
                                // a typo, picks direct CRM submission, because StringToBool only
                                // matches "true".
                                locTrack.Handler = StringToBool(values[1])
                                    ? SubmitLocationsWebService
                                    : (Action<object, IEnumerable<LocationTrackingRecord>, Action<Exception>>)SubmitLocationsCRM;
                                break;
                        }
                    }
                }

                isEnabled = Enabled;
                // When there is no config file or the global setting is off, tracking is forced
                // off and the handler is cleared, whatever the file said.
                if (cfg == null || !Configuration.Instance.Settings.LocationTrackingEnabled)
                {
                    locTrack.Handler = null;
                    isEnabled = false;
                }

                // Start or Stop is called only when the wanted state differs from the current one.
                // A tracker that is already running and should stay on gets ApplyChanges after its
                // properties were reassigned above.
                if (isEnabled != locTrack.IsStarted)
                {
                    if (isEnabled)
                    {
                        // When tracking is enabled without a BkgWebService key, the handler is
                        // still null here, so the web service uploader becomes the default.
                        if (locTrack.Handler == null)
                            locTrack.Handler = SubmitLocationsWebService;
                        locTrack.Start(false);
                    }
                    else
                        locTrack.Stop();
                }
                else if (isEnabled)
                    locTrack.ApplyChanges();
            }
        }

        /// <summary>
        /// Stops a running tracker and removes the web service queue and processing files from
        /// storage.
        /// </summary>
        public static void Shutdown()
        {
            if (LocationTracking.IsStarted)
                LocationTracking.Stop();

            var config = Configuration.Instance;
            config.DeleteFile(LocTrackQueueFile);
            config.DeleteFile(LocTrackProcessingFile);
        }

        /// <summary>
        /// Parses "H" or "H:M" into minutes since midnight. An hour outside 0..23 becomes 9 and
        /// minutes outside 0..59 become 0, so "25:10" gives 9*60+10 = 550.
        /// </summary>
        private static int HourToMinutes(string time)
        {
            var its = time.Split(':');
            var res = 60 * StringToNumber(its[0], 9, 0, 23);
            if (its.Length > 1)
                res += StringToNumber(its[1], 0, 0, 59);
            return res;
        }

        /// <summary>
        /// Returns defVal when the text does not parse as an invariant-culture integer (surrounding
        /// spaces allowed) or falls outside minVal..maxVal inclusive. For example,
        /// StringToNumber("200", 0x0F, 1, 0x7F) gives 0x0F because 200 is above 127.
        /// </summary>
        private static int StringToNumber(string st, int defVal, int minVal = int.MinValue, int maxVal = int.MaxValue)
        {
            int res;
            return int.TryParse(st, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.Integer, CultureInfo.InvariantCulture, out res) && res >= minVal && res <= maxVal
                ? res
                : defVal;
        }

        /// <summary>
        /// Only "true" in any letter case is true; "1" or "yes" are false.
        /// </summary>
        private static bool StringToBool(string val)
        {
            return "true".Equals(val, StringComparison.OrdinalIgnoreCase);
        }

        #region LocationTracking callbacks
        /// <summary>
        /// Returns the running app's configuration. When none exists yet, it first builds one from
        /// the settings type loaded by name, together with the given context.
        /// </summary>
        static Configuration GetConfig(object context)
        {
            var config = Configuration.Instance;
            if (config == null)
            {
                var cfgType = Type.GetType("MobileCrm.AppSettings,MobileCrm");
                Configuration.Initialize(cfgType.GetAssembly(), context, cfgType);
                config = Configuration.Instance;
                var config2 = config.Settings;
            }
            return config;
        }

        const string LocTrackCrmQueueFile = "LT_Queue.txt";
        /// <summary>
        /// Tick count taken when the latest web service send began. The web path compares it with
        /// the current tick count to decide whether a processing file is stale.
        /// </summary>
        static int _lastFlushTime = Environment.TickCount;

        /// <summary>
        /// Tracker callback for direct CRM submission. A null records argument means only flush
        /// what is already queued. Without a stored password the records are only queued and
        /// nothing is sent, so they wait for a later call.
        /// </summary>
        public static void SubmitLocationsCRM(object context, IEnumerable<LocationTrackingRecord> records, Action<Exception> callback)
        {
            // Both uploaders share this lock object, and whichever runs first creates it.
            if (_trackFlushThreadLock == null)
                _trackFlushThreadLock = new object();

            var config = GetConfig(context);
            if (config == null)
                return;

            if (string.IsNullOrEmpty(config.Settings.Password))
                config.ReloadPassword(null);
            if (string.IsNullOrEmpty(config.Settings.Password))
            {
                if (records != null)    // save last pending queue
                    SavePendingRecords(records);
                return;
            }

            bool fSendRecords = records != null;
            // With nothing new and no queue file there is nothing to send, and the callback is not
            // invoked.
            if (!fSendRecords && !config.FileExists(LocTrackCrmQueueFile)) // no last pending queue
                return;

            // New records are written to the file first. The sender thread then reads everything
            // back from it, so new records and earlier failed ones go out together.
            SavePendingRecords(records);

            // something to send
            if (callback != null)
            {
                var th = new Thread(SubmitToCRM) { IsBackground = true };
                // Without a callback the records stay queued until a later call supplies one.
                th.Start(callback);
            }
        }

        /// <summary>
        /// Appends one comma-separated line per record: binary timestamp, latitude, longitude and
        /// description. Commas in the description survive because the reader takes everything after
        /// the third comma as the description.
        /// </summary>
        static void SavePendingRecords(IEnumerable<LocationTrackingRecord> records)
        {
            lock (_trackFlushThreadLock)
            {
                if (records != null)
                {
                    var config = Configuration.Instance;
                    Stream stream = null;
                    try
                    {
                        stream = config.OpenFile(LocTrackCrmQueueFile, FileMode.Append);
                        // Above 32*1024*1024 = 33,554,432 bytes, the queue is reopened with
                        // Create, which discards all older queued lines before the new ones are
                        // written.
                        if (stream.Length > 32 * 1024 * 1024)
                        {   // over 32MB -> crop
                            stream.Dispose();
                            stream = config.OpenFile(LocTrackCrmQueueFile, FileMode.Create);
                        }
                        using (var writer = new StreamWriter(stream))
                        {
                            foreach (var rec in records)
                                writer.WriteLine(string.Join(",", new[] {
                                    rec.TimeStamp.ToBinary().ToString(),
                                    rec.Latitude.ToString(CultureInfo.InvariantCulture),
                                    rec.Longitude.ToString(CultureInfo.InvariantCulture),
                                    rec.Description ?? ""
                                }));
                        }
                    }
                    finally
                    {
                        stream?.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Background sender for the CRM path. It connects first, so a failed connection leaves the
        /// queue file untouched. It then reads and deletes the queue under the lock and creates one
        /// audit entity per record. nItems counts records that no longer need sending, so on
        /// failure only the rest are queued again.
        /// </summary>
        private static void SubmitToCRM(object o)
        {
            var callback = (Action<Exception>)o;
            var config = Configuration.Instance;
            var settings = config.Settings;
            _lastFlushId++;

            int nItems = 0;
            var records = new List<LocationTrackingRecord>();
            try
            {
                using (var srv = CrmServiceFactory.Connect(settings, (m, pd) => { }))
                {
                    List<object> execLst = null;
                    // When the service supports batch execution, requests are collected and sent
                    // in groups of up to 500.
                    if (srv.CanExecuteMultiple)
                        execLst = new List<object>();

                    lock (_trackFlushThreadLock)
                    {
                        if (config.FileExists(LocTrackCrmQueueFile))
                        {
                            using (var reader = config.OpenStorageReader(LocTrackCrmQueueFile))
                            {
                                var cult = CultureInfo.InvariantCulture;
                                while (!reader.EndOfStream)
                                {
                                    string l = reader.ReadLine();
                                    if (!string.IsNullOrEmpty(l))
                                    {
                                        long ts;
                                        double lat, lon;
                                        var data = l.Split(',');
                                        // Lines with fewer than three fields or with unparsable
                                        // numbers are dropped.
                                        if (data.Length >= 3
                                            && long.TryParse(data[0], out ts)
                                            && double.TryParse(data[1], NumberStyles.Float, cult, out lat)
                                            && double.TryParse(data[2], NumberStyles.Float, cult, out lon))
                                        {
                                            var rec = new LocationTrackingRecord { Latitude = lat, Longitude = lon, TimeStamp = DateTime.FromBinary(ts) };
                                            if (data.Length >= 4)
                                                rec.Description = l.Substring(data[0].Length + data[1].Length + data[2].Length + 3);
                                            records.Add(rec);
                                        }
                                    }
                                }
                            }
                            // The file is deleted while the lock is still held, so records
                            // appended after this point start a new queue. The records read here
                            // now exist only in memory until they are sent or queued again.
                            config.DeleteFile(LocTrackCrmQueueFile);
                        }
                    }

                    foreach (var rec in records)
                    {
                        var e = srv.CreateWritableEntity("renvaren_mobileaudit");
                        e.Add("renvaren_loggedon", CrmType.DateTime, rec.TimeStamp);
                        e.Add("renvaren_operation", CrmType.Picklist, 473220011);
                        e.Add("renvaren_latitude", CrmType.Decimal, rec.Latitude);
                        e.Add("renvaren_longitude", CrmType.Decimal, rec.Longitude);
                        e.Add("renvaren_deviceid", CrmType.String, settings.DeviceIdentifier);
                        e.Add("ownerid", CrmType.Lookup, new Reference(settings.SystemUserId, "systemuser", null));
                        if (settings.IsExternalMode)
                            e.Add("renvaren_externaluserid", CrmType.String, settings.CustomerUserId.ToString());
                        if (!string.IsNullOrEmpty(rec.Description))
                            e.Add("renvaren_description", CrmType.String, rec.Description);

                        var req = srv.BuildCreateRequest(e);
                        // A record for which no request can be built is counted as done, so a
                        // later failure does not queue it again.
                        if (req != null)
                        {
                            if (execLst != null)
                            {
                                execLst.Add(req);
                                // Example: 1203 records are sent as two batches of 500, then the
                                // last 203 after the loop. If that final batch fails, nItems is
                                // 1000 and the 203 are queued again.
                                if (execLst.Count >= 500)
                                {
                                    srv.ExecuteMultiple(execLst);
                                    nItems += execLst.Count;
                                    execLst.Clear();
                                }
                            }
                            else
                            {
                                srv.ExecuteRequest(req);
                                nItems++;
                            }
                        }
                        else
                            nItems++;
                    }
                    if (execLst != null && execLst.Count > 0)
                    {
                        // A single leftover request is sent on its own rather than as a one-item
                        // batch.
                        if (execLst.Count == 1)
                        {
                            srv.ExecuteRequest(execLst[0]);
                            nItems++;
                        }
                        else
                        {
                            srv.ExecuteMultiple(execLst);
                            nItems += execLst.Count;
                        }
                        execLst = null;
                    }
                    callback(null);
                }
            }
            catch (Exception exc)
            {
                // Skip(nItems) queues again every record not yet counted as sent, including those
                // gathered in a batch that was never executed.
                SavePendingRecords(records.Skip(nItems));
                callback(exc);
                LogException(exc);
            }
        }
        #endregion

        #region Submit Locations To Web Service
        /// <summary>
        /// The queue holds XML fragments waiting for upload. A running upload renames it to the
        /// processing file, and an unfinished upload's processing file is later moved or appended
        /// back to the queue.
        /// </summary>
        const string LocTrackQueueFile = "LT_Queue.xml";
        const string LocTrackProcessingFile = "LT_Processing.xml";
        private static object _trackFlushThreadLock;
        /// <summary>
        /// Incremented by each sender thread of either path, so a failing web upload can tell
        /// whether another send began after it.
        /// </summary>
        private static int _lastFlushId; // for -ve reponse - delete processing queue only if no new Flush started


        /// <summary>
        /// Tracker callback for the web service path. It appends new records to the XML queue,
        /// decides under the lock whether a send may start, and then sends on a background thread;
        /// with no callback the data only stays queued. Exceptions here are passed to the callback
        /// and not rethrown.
        /// </summary>
        public static void SubmitLocationsWebService(object context, IEnumerable<LocationTrackingRecord> records, Action<Exception> callback)
        {
            try
            {
                var cfgService = GetConfig(context);
                if (cfgService == null)
                    return;

                // Runs only while no lock exists yet. A processing file left by an unfinished send
                // is renamed back to the queue so its coordinates are not lost.
                if (_trackFlushThreadLock == null)
                {
                    if (cfgService.FileExists(LocTrackProcessingFile))
                        cfgService.MoveFile(LocTrackProcessingFile, LocTrackQueueFile);
                    _trackFlushThreadLock = new object();
                }
                lock (_trackFlushThreadLock)
                {
                    bool fSendRecords = true;
                    if (records != null)
                    {   // save last pending queue
                        using (var writer = cfgService.OpenStorageWriter(LocTrackQueueFile, true))
                        {
                            // Each record becomes one Coord element on its own line. The
                            // description goes through XmlEncode and null becomes empty, which
                            // keeps the fragment usable for WriteRaw later.
                            foreach (var rec in records)
                                writer.WriteLine("<Coord><Time>{0}</Time><Lat>{1}</Lat><Long>{2}</Long><Desc>{3}</Desc></Coord>",
                                    rec.TimeStamp.ToString("o"),
                                    rec.Latitude.ToString(CultureInfo.InvariantCulture),
                                    rec.Longitude.ToString(CultureInfo.InvariantCulture),
                                    HttpUtility.XmlEncode(rec.Description) ?? "");
                        }
                    }
                    else if (!cfgService.FileExists(LocTrackQueueFile))
                        fSendRecords = false; // no last pending queue

                    // A processing file means a send is under way or was abandoned. If the last
                    // send began more than 10*1000 ms ago, its data is appended back to the queue
                    // and sending restarts. Otherwise the new records wait in the queue and the
                    // callback gets null.
                    if (cfgService.FileExists(LocTrackProcessingFile))
                    {   // is any flush in progress?
                        if (Environment.TickCount - _lastFlushTime > 10 * 1000)
                        {   // may running for longer time -> revert file
                            using (var reader = cfgService.OpenStorageReader(LocTrackProcessingFile))
                            {
                                string pendingCoords = reader.ReadToEnd();
                                using (var writer = cfgService.OpenStorageWriter(LocTrackQueueFile, true))
                                    writer.Write(pendingCoords);
                            }
                            cfgService.DeleteFile(LocTrackProcessingFile);
                            fSendRecords = true;
                        }
                        else
                            fSendRecords = false; // previous process in progress - move to new coord to queue
                    }

                    if (!fSendRecords)
                    {
                        callback?.Invoke(null);
                        return;
                    }
                }

                // asynchronous send
                if (callback != null)
                {
                    var th = new Thread(_SubmitLocations) { IsBackground = true };
                    th.Start(callback);
                }
            }
            catch (Exception exc)
            {
                callback?.Invoke(exc);
                LogException(exc);
            }
        }

        /// <summary>
        /// Sender thread for the web service path. Under the lock it reads the whole queue and
        /// renames it to the processing file, so new records start a fresh queue. The fragments are
        /// then posted inside Location/Coords, and success deletes the processing file.
        /// </summary>
        private static void _SubmitLocations(object obj)
        {
            var callback = (Action<Exception>)obj;
            string pendingCoords = null;
            // The id taken here is checked on failure: if another send started since, that newer
            // send owns the processing file and this thread leaves the files alone.
            int myFlushId = ++_lastFlushId;
            try
            {
                lock (_trackFlushThreadLock)
                {
                    var cfgService = Configuration.Instance;
                    using (var reader = cfgService.OpenStorageReader(LocTrackQueueFile))
                        pendingCoords = reader.ReadToEnd();
                    _lastFlushTime = Environment.TickCount;
                    cfgService.MoveFile(LocTrackQueueFile, LocTrackProcessingFile);
                }
                string url = "https://iservices.example/rest/v1/MobileCRM/MobileCRM";

                using (var request = new WebServiceBase())
                {
                    request.Url = url;
                    request.Timeout = LocTrackRequestTimeout;
                    request.IsRaw = true;

                    request.Invoke($"/Location", null, (w, s) =>
                        {
                            var config = Configuration.Instance;

                            w.WriteStartElement("Location");
                            WebServiceBase.WriteMobileClient(w);
                            w.WriteStartElement("Coords");
                            {
                                // The queued text is inserted unescaped, so every queued line must
                                // already be well-formed XML.
                                w.WriteRaw(pendingCoords);
                            }
                            w.WriteEndElement();
                            w.WriteEndElement();
                        },
                        null,
                        delegate (XmlReader response)
                        {
                            // The response content is read as a string; nothing here uses it.
                            return response.ReadElementContentAsString();
                        });
                }

                Configuration.Instance.DeleteFile(LocTrackProcessingFile);
                callback(null);
            }
            catch (Exception e)
            {
                callback(e);
                lock (_trackFlushThreadLock)
                {   // saving the data only if flush initiated by this current thread
                    // Restoring appends this send's text to the end of the current queue, after
                    // any records queued in the meantime.
                    if (_lastFlushId == myFlushId)
                    {
                        Configuration.Instance.DeleteFile(LocTrackProcessingFile);
                        using (var writer = Configuration.Instance.OpenStorageWriter(LocTrackQueueFile, true))
                            writer.Write(pendingCoords);
                    }
                }
            }
        }
        #endregion

        #region Logging
        [Conditional("LOGGING")]
        private static void LocTrackLog(string text)
        {
        }

        private static void LogException(Exception exc)
        {
        }
        #endregion
    }
}
