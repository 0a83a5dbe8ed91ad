using System;

namespace MobileCrm.Data.SharePoint
{
    /// <summary>
    /// Basic metadata about a SharePoint list.
    /// </summary>
    internal class SharePointListInfo
    {
        public Guid Id { get; set; }
        public string Title { get; set; }
        public int BaseType { get; set; }
        public string RootFolder { get; set; }
        /// <summary>
        /// Raw server timestamp string, kept unparsed; ModifiedDate is derived from it on each
        /// read.
        /// </summary>
        public string Modified { get; set; }

        /// Parses both timestamp formats returned by SharePoint servers (with and without a trailing "Z")
        public DateTime ModifiedDate =>
            !Modified.EndsWith("Z")
            ? DateTime.ParseExact(Modified, "yyyyMMdd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture).ToUniversalTime()
            : DateTime.ParseExact(Modified, "yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture).ToUniversalTime();
        /// <summary>
        /// ModifiedDate parses on every call and throws when Modified is null or matches neither
        /// format, so ToString throws in the same cases.
        /// </summary>
        public override string ToString() => $"LIST[ Title='{Title}', Id={Id}, RootFolder='{RootFolder}', Modified={ModifiedDate}]";
    }
}
