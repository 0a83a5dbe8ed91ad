/*
 * Holds the result for one item from an update call: the server error code string and the fields
 * returned for the item. ModifiedOn pulls out the new modified time only on success. GetError
 * turns the code into a message, with null meaning success.
 */
using System;

namespace MobileCrm.Data.SharePoint
{
    /// <summary>
    /// Data object that holds response from SharePoint WS. Mostly errorCode and modified time.
    /// </summary>
    internal class UpdateItemResult
    {
        internal string ErrorCode { get; set; }

        public SharePointListItemRequest Item {get; set; }

        public DateTime? ModifiedOn
        {
            get
            {
                object lastModified;
                // This needs ErrorCode to be exactly "0x00000000" and the value to be a string,
                // and Item must be set when the code is success. A lookup prefix such as "5;#" is
                // stripped before parsing, and a value that fails to parse gives null.
                if (this.ErrorCode == "0x00000000" && this.Item.TryGetValue("ows_Last_x0020_Modified", out lastModified) && lastModified is string)
                {
                    string value = SharePointListItem.GetLookupValue((string)lastModified);
                    try
                    {
                        return ListService.ParseWebTime(value);
                    }
                    catch
                    {

                    }
                }
                return null;
            }
        }

        private string GetError(SharePointListItemRequest request)
        {
            // http://msdn.microsoft.com/en-us/library/lists.lists.updatelistitems.aspx
            string error = ErrorCode;
            switch (error)
            {
                case "0x00000000":
                    return null;
                case "0x81020016":
                    // A delete whose item no longer exists counts as success.
                    if (request.Type == UpdateItemRequestType.Delete)
                       return null;
                    // For example, "0x81020016" on an update becomes "0x81020016(NoSuchItem)".
                    error += "(NoSuchItem)";
                    break;
                case "0x81020015":
                    error += "(Conflict)";
                    break;
                case "0x80070005":
                    error += "(Access denied)";
                    break;
                // Unknown codes are returned unchanged. A null ErrorCode also reaches this branch
                // and comes back as null.
                default:
                    // Other general exceptions are defined in [MS-WSSEC]
                    break;
            }

            return error;
        }

        /// <summary>
        /// Returns error or null 
        /// </summary>
        public static string GetError(SharePointListItemRequest request, UpdateItemResult response)
        {
            // A missing response is reported as the text "NoResponse" rather than throwing.
            if (response == null)
                return "NoResponse";

            return response.GetError(request);
       }
    }
}
