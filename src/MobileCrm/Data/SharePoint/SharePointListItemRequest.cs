/*
 * Maps field names to values for one list item update, tagged with its update type.
 */
using System.Collections.Generic;

namespace MobileCrm.Data.SharePoint
{
    internal class SharePointListItemRequest : Dictionary<string, object>
    {
        public UpdateItemRequestType Type { get; set; }
    }
}
