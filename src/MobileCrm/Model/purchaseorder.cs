/*
 * Wraps the "purchaseorder" entity with typed accessors over the DynamicEntity indexer. It adds
 * static lookups that each build a Fetch query and run it through DynamicRepository. Two of them
 * only test whether matching purchaseorderdetail rows exist, requesting just the id attribute. The
 * third loads a full purchase order by its gppurchaseordernumber.
 */
using System;
using System.Linq;
using System.ComponentModel;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using System.Linq.Expressions;

namespace MobileCrm.Model
{
    public class purchaseorder : DynamicEntity
    {
        /// <summary>
        /// Asks for the id attribute only, since the result is used just to test for any row whose
        /// purchaseorderid matches; an order with no lines returns false.
        /// </summary>
        public static bool HasPurchaseOrderLines(Guid purchaseOrderId)
        {
            Fetch fetch = new Fetch("purchaseorderdetail");
            fetch.Entity.AddAttribute("id", false);
            fetch.Entity.Filter.Where("purchaseorderid", purchaseOrderId);
            return DynamicRepository.ExecuteFetch(fetch).Any();
        }

        /// <summary>
        /// Requests all attributes and returns the first order whose gppurchaseordernumber matches,
        /// or null when none does. If several share the number, which one comes first depends on
        /// the fetch's result order.
        /// </summary>
        public static purchaseorder GetPurchaseOrderByNumber(string number)
        {
            Fetch fetch = new Fetch("purchaseorder");
            fetch.Entity.AddAttributes();
            fetch.Entity.Filter.Where("gppurchaseordernumber", number);
            return DynamicRepository.ExecuteFetch<purchaseorder>(fetch).FirstOrDefault();
        }

        /// <summary>
        /// Same query as HasPurchaseOrderLines with an extra isprocessed = true condition on the
        /// same filter, so it returns true only when at least one matching line is marked
        /// processed.
        /// </summary>
        public static bool HasProcessedPurchaseOrderLines(Guid purchaseOrderId)
        {
            Fetch fetch = new Fetch("purchaseorderdetail");
            fetch.Entity.AddAttribute("id", false);
            fetch.Entity.Filter.Where("purchaseorderid", purchaseOrderId);
            fetch.Entity.Filter.Where("isprocessed", true);
            return DynamicRepository.ExecuteFetch(fetch).Any();
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public purchaseorder() : base("purchaseorder")
        {
        }

        public IReference createdby
        {
            get { return (IReference)base["createdby"]; }
            set { base["createdby"] = value; }
        }

        public DateTime? createdon
        {
            get { return (DateTime?)base["createdon"]; }
            set { base["createdon"] = value; }
        }

        public string gpjobnumber
        {
            get { return (string)base["gpjobnumber"]; }
            set { base["gpjobnumber"] = value; }
        }

        public string gppurchaseordernumber
        {
            get { return (string)base["gppurchaseordernumber"]; }
            set { base["gppurchaseordernumber"] = value; }
        }

        public string gpvendorid
        {
            get { return (string)base["gpvendorid"]; }
            set { base["gpvendorid"] = value; }
        }

        public string gpvendorname
        {
            get { return (string)base["gpvendorname"]; }
            set { base["gpvendorname"] = value; }
        }

        public Guid id
        {
            get { return (Guid)base["id"]; }
            set { base["id"] = value; }
        }

        /// <summary>
        /// Unboxed to a non-nullable bool, so the value must be present when this is read.
        /// </summary>
        public bool isprocessed
        {
            get { return (bool)base["isprocessed"]; }
            set { base["isprocessed"] = value; }
        }

        public IReference modifiedby
        {
            get { return (IReference)base["modifiedby"]; }
            set { base["modifiedby"] = value; }
        }

        public DateTime? modifiedon
        {
            get { return (DateTime?)base["modifiedon"]; }
            set { base["modifiedon"] = value; }
        }

        public string name
        {
            get { return (string)base["name"]; }
            set { base["name"] = value; }
        }

        public DateTime? transactiondate
        {
            get { return (DateTime?)base["transactiondate"]; }
            set { base["transactiondate"] = value; }
        }

        public IReference vendorid
        {
            get { return (IReference)base["vendorid"]; }
            set { base["vendorid"] = value; }
        }
    }
}
