/*
 * Groups a static lookup for purchase order receipt lines; the class holds no state and does not
 * derive from DynamicEntity.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using System.Linq.Expressions;

namespace MobileCrm.Model
{
    public class purchaseorderrecipt
    {
        /// <summary>
        /// Return all receipt lines associated with a particular purchase order receipt
        /// </summary>
        public static IEnumerable<purchaseorderreceiptdetail> GetReceiptDetails(Guid purchaseOrderReceiptId)
        {
            // Requests all attributes and filters only on purchaseorderreceiptid, returning the
            // repository result without ordering or paging.
            Fetch fetch = new Fetch("purchaseorderreceiptdetail");
            fetch.Entity.AddAttributes();
            fetch.Entity.Filter.Where("purchaseorderreceiptid", purchaseOrderReceiptId);
            return DynamicRepository.ExecuteFetch<purchaseorderreceiptdetail>(fetch);
        }
    }
}
