/*
 * Carries the parameters of a list item query: the target list, the CAML query text, the fields to
 * return, paging state, an overall item cap and change-token options, with defaults of 500 items
 * per page and no cap.
 */
using System;
using System.Collections.Generic;

namespace MobileCrm.Data.SharePoint
{
    internal class CamlQuery
    {
        public CamlQuery()
        {
            MaxCount = int.MaxValue;
            PageSize = 500;
        }
        public Guid ListId { get; set; }
        public string Query { get; set; }
        public List<string> Fields { get; set;} //Field Name
        public string PagingCookie { get; set; }
        public int PageSize { get; set; }
        public int MaxCount { get; set; }
        public bool RequestChangeToken { get; set; }
        public string ChangeToken { get; set; }
    }
}
