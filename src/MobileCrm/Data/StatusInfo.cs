/*
 * Converts a record's extended status dictionary to and from XML, stores it in the OrigData column
 * of rs_changelog or of a writable record, and reads and writes the keys that mark local-only
 * records. MarkAsLocalRecord fills an entity's dictionary, and the Serialize overloads turn it
 * into text. The Deserialize overloads turn stored text back into a dictionary, which
 * TryGetLocalRecordKind, TryGetActivatingRecord and the IsLocalRecord overloads then read. Writing
 * and reading must use the same element name and namespace for the dictionary to round-trip.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Renvaren.Data;
using MobileCrm.Data.WebService;
using MobileCrm.Data.WebService.Xrm;

namespace MobileCrm.Data
{
    /// <summary>
    /// Reads and writes the extended status information kept with records.
    /// </summary>
    public static class StatusInfo
    {
        /// <summary>
        /// Values stored under the local-record key: K keeps the local record, D throws it away.
        /// </summary>
        public static string KeptLocalRecord = "K";
        public static string ThrowAwayLocalRecord = "D";
        /// <summary>
        /// The presence of LocalRecordKey marks a record as local-only, and its value holds the
        /// kind. ActivatingRecordKey holds a reference in text form.
        /// </summary>
        private const string LocalRecordKey = "Dummy";
        private const string ActivatingRecordKey = "Activator";

        /// <summary>
        /// A null dictionary gives null rather than XML, so a missing status can be stored as a
        /// database null. Otherwise the XmlWriter writes into the StringBuilder, which is read only
        /// after the writer is disposed and has flushed.
        /// </summary>
        public static string Serialize(Dictionary<string, object> statusInfo)
        {
            if (statusInfo == null) return null;
            StringBuilder sb = new StringBuilder();
            using (StringWriter sw = new StringWriter(sb))
                using (XmlWriter writer = XmlWriter.Create(sw))
            {
                XmlDictionarySerializer ser = new XmlDictionarySerializer();
                ser.Serialize(writer, "status", "r", "http://www.vendor.example", statusInfo);
            }
            return sb.ToString();
        }

        public static Dictionary<string, object> Deserialize(string infoXml)
        {
            // Null or empty text gives null rather than an empty dictionary, so callers must check
            // for null before reading keys.
            if (string.IsNullOrEmpty(infoXml)) return null;
            Dictionary<string, object> statusInfo = new Dictionary<string, object>();
            using (StringReader sr = new StringReader(infoXml))
            using (XmlReader reader = XmlReader.Create(sr))
            {
                XmlDictionarySerializer ser = new XmlDictionarySerializer();
                // The serializer fills the dictionary created above, and that dictionary is
                // returned.
                ser.Deserialize(reader, "status", "http://www.vendor.example", statusInfo);
            }
            return statusInfo;
        }

        public static Dictionary<string, object> Deserialize(IDataRecord record)
        {
            // Reads the RS_STATUS_INFO column, while the record overload of Serialize writes
            // OrigData, so the record must contain RS_STATUS_INFO.
            int i = record.GetOrdinal("RS_STATUS_INFO");
            return Deserialize(record.GetSafeString(i));
        }

        public static Dictionary<string, object> Deserialize(IDatabase db, Guid recordId)
        {
            // Loads the stored XML of the change log row with the given id and parses it as the
            // text overload does.
            return Deserialize((string)db.ExecuteSingleScalar("SELECT OrigData FROM rs_changelog WHERE id=?", recordId));
        }

        public static bool ClearKey(IDatabase db, Guid recordId, string key)
        {
            // OrigData is rewritten only when the key was present; an emptied dictionary is stored
            // as null.
            var statusInfo = Deserialize((string)db.ExecuteSingleScalar("SELECT OrigData FROM rs_changelog WHERE id=?", recordId));
            if (statusInfo != null && statusInfo.Remove(key))
            {
                string info = statusInfo.Count > 0 ? Serialize(statusInfo) : null;
                db.ExecuteSingleNonQuery("UPDATE rs_changelog SET OrigData=? WHERE id=?", info, recordId);
                return true;
            }
            return false;
        }

        public static void Serialize(IWritableDataRecord record, Dictionary<string, object> statusInfo)
        {
            // Writes into the record's OrigData column, and a null dictionary writes null.
            int i = record.GetOrdinal("OrigData");
            string statusXml = Serialize(statusInfo);
            record.SetValue(i, statusXml);
        }
        
        /// <summary>
        /// A missing key gives the default of TValue, for example null when TValue is string.
        /// </summary>
        static TValue TryGetValue<TValue>(Dictionary<string, object> statusInfo, string name)
        {
            if (statusInfo == null)
                throw new ArgumentNullException("statusInfo");
            if (string.IsNullOrEmpty(name))
                throw new ArgumentException("The string argument cannot be null or empty.", "name");
            object result;
            // A value of a different type throws InvalidCastException rather than returning the
            // default.
            return statusInfo.TryGetValue(name, out result) ? (TValue)result : default(TValue);
        }
        static void SetValue(Dictionary<string, object> statusInfo, string name, object value)
        {
            if (statusInfo == null)
                throw new ArgumentNullException("statusInfo");
            if (string.IsNullOrEmpty(name))
                throw new ArgumentException("The string argument cannot be null or empty.", "name");
            // Adds the key or overwrites its existing value.
            statusInfo[name] = value;
        }

        public static bool IsLocalRecord(Dictionary<string, object> statusInfo)
        {
            // For example, a kind of "K" gives true, while an empty string stored under the key
            // gives false.
            return statusInfo != null && !string.IsNullOrEmpty(TryGetValue<string>(statusInfo, LocalRecordKey));
        }

        public static bool IsLocalRecord(this DynamicEntity entity)
        {
            // Only checks that the key exists, while the dictionary overload also needs a
            // non-empty value.
            return entity != null && entity.ExtendedStatusInfo != null && entity.ExtendedStatusInfo.ContainsKey(LocalRecordKey);
        }

        public static bool IsLocalRecord(this XrmEntity entity)
        {
            return entity != null && entity.ExtendedStatusInfo != null && entity.ExtendedStatusInfo.ContainsKey(LocalRecordKey);
        }

        public static void MarkAsLocalRecord(this DynamicEntity entity, string localRecordKind, IReference activatingRecord = null)
        {
            if (entity == null)
                throw new ArgumentNullException("entity");
            // The argument names the message, not a parameter, yet it still throws when the entity
            // type is not allowed local-only records.
            if (!Metadata.EntitiesWithLocalOnlyRecords.Contains(entity.EntityName))
                throw new ArgumentNullException("The entity " + entity.EntityName + " is not allowed to have local only records.");
            // The dictionary is created on first use. A kind stored earlier is overwritten, and an
            // earlier activating record is kept when none is passed.
            entity.ExtendedStatusInfo = entity.ExtendedStatusInfo ?? new Dictionary<string, object>();
            StatusInfo.SetValue(entity.ExtendedStatusInfo, LocalRecordKey, localRecordKind);
            if (activatingRecord != null)
            {
                // Stored as text and read back by TryGetActivatingRecord through
                // Reference.ParseText.
                StatusInfo.SetValue(entity.ExtendedStatusInfo, ActivatingRecordKey, activatingRecord.ToText());
            }
        }

        public static string TryGetLocalRecordKind(Dictionary<string, object> statusInfo)
        {
            // Returns null when the dictionary is null or the key is absent.
            return statusInfo == null ? null : StatusInfo.TryGetValue<string>(statusInfo, LocalRecordKey);
        }

        public static IReference TryGetActivatingRecord(Dictionary<string, object> statusInfo)
        {
            string recordText = statusInfo == null ? null : StatusInfo.TryGetValue<string>(statusInfo, ActivatingRecordKey);
            // A blank or missing value gives null instead of a parse attempt.
            return string.IsNullOrEmpty(recordText) ? null : Reference.ParseText(recordText, false);
        }
    }
}
