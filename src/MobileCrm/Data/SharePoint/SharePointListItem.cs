using System;

namespace MobileCrm.Data.SharePoint
{
    /// <summary>
    /// Represents a SharePoint list item
    /// </summary>
    internal class SharePointListItem
    {
        internal int ows_ID; // SharePoint internal id
        /// <summary>
        /// Stays Guid.Empty when the value is missing or not a Guid, which IsValidId reports as
        /// invalid.
        /// </summary>
        internal Guid ows_UniqueId = Guid.Empty; // Dictionary name in GetListItemChangesSinceToken is "ows_UniqueId", but GetListItems returns "ows_GUID"
        /// <summary>
        /// int.MinValue marks "size not set"; IsValidFileItem relies on it, so a real size can
        /// never be int.MinValue.
        /// </summary>
        internal int ows_File_x0020_Size = int.MinValue;
        internal string ows_FileRef; // Path to file
        private bool isFileType;  // Identifies FIles (Document library only) not Folders.
        internal DateTime ows_Last_x0020_Modified = DateTime.MinValue;

        internal UpdateItemRequestType Type { get; set; }

        /// <summary>
        /// Accepts a lookup value such as "12;#{guid}" and keeps only the part after ";#". Parse
        /// failures are swallowed and leave the previous id in place.
        /// </summary>
        internal void SetId(string value)
        {
            value = GetLookupValue(value);
            try
            {
                this.ows_UniqueId = new Guid(value);
            }
            catch
            {
                // ignore, this is too frequent to log
            }
        }

        /// <summary>
        /// Properties not listed in the switch are ignored. Each case returns on its own, so parse
        /// failures never escape and leave the field unchanged.
        /// </summary>
        internal void SetValue(string property, string value)
        {
            switch (property)
            {
                case "ows_UniqueId":
                    SetId(value);
                    return;
                case "ows_File_x0020_Size":
                    value = GetLookupValue(value);
                    try
                    {
                        // An empty value after stripping the lookup prefix leaves the size at
                        // int.MinValue instead of being parsed.
                        if (value.Length > 0)
                            ows_File_x0020_Size = int.Parse(value);
                    }
                    catch
                    {
                        // ignore, this is too frequent to log
                    }
                    return;
                case "ows_Last_x0020_Modified":
                    value = GetLookupValue(value);
                    try
                    {
                        ows_Last_x0020_Modified = ListService.ParseWebTime(value);
                    }
                    catch
                    {
                        // ignore, this is too frequent to log
                    }
                    return;
                case "ows_FileRef":
                    this.ows_FileRef = GetLookupValue(value);
                    return;
                case "ows_FSObjType":
                    // Only a value ending in "#0" counts as a file, so "5;#0" is a file and "5;#1"
                    // is not.
                    this.isFileType = value.EndsWith("#0");
                    return;
                case "ows_ID":
                    try
                    {
                        this.ows_ID = int.Parse(value);
                    }
                    catch
                    {
                        // ignore, this is too often to log
                    }
                    return;
            }
        }

        /// <summary>
        /// Extracts value from LOOKUP type (as number)[;#]value
        /// </summary>
        public static string GetLookupValue(string value)
        {
            // Ordinal search, so the result does not depend on the current culture. "3;#abc" gives
            // "abc"; a value with no ";#" comes back unchanged. A null value throws.
            int index = value.IndexOf(";#", StringComparison.Ordinal);
            return index >= 0 ? value.Substring(index + 2) : value;
        }

        /// <summary>
        /// The validity checks compare against the sentinel values the fields start with, not
        /// against a parse result.
        /// </summary>
        internal bool IsValidId() => !ows_UniqueId.Equals(Guid.Empty);
        internal bool IsValidModifiedTime() => !ows_Last_x0020_Modified.Equals(DateTime.MinValue);
        internal bool IsValidFileItem() => ows_FileRef != null && ows_File_x0020_Size != int.MinValue && !ows_Last_x0020_Modified.Equals(DateTime.MinValue) && isFileType;
    }
}
