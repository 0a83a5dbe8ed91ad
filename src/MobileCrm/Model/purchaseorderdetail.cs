/*
 * Wraps a "purchaseorderdetail" line of a purchase order and adds computed, read-only properties
 * for display. Several of them follow purchaseorderid to load the parent purchaseorder with
 * DynamicEntity.LoadByPK on every read, and vendorid then runs a further vendor query, so each
 * access costs one or two lookups. Their setters are empty, so assigning to any computed property
 * has no effect. The plain properties below store values through the DynamicEntity indexer.
 */
using System;
using System.Linq;
using System.ComponentModel;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using System.Linq.Expressions;
using System.Globalization;
using MobileCrm.Util;

namespace MobileCrm.Model
{
    public class purchaseorderdetail : DynamicEntity
    {
        /// <summary>
        /// Loads the parent purchase order, then fetches a vendor whose gpvendorid equals the
        /// order's gpvendorid and returns the first one. Returns null when there is no
        /// purchaseorderid or no matching vendor.
        /// </summary>
        public IReference vendorid
        {
            get
            {
                if (this.purchaseorderid != null)
                {
                    purchaseorder po = DynamicEntity.LoadByPK<purchaseorder>(this.purchaseorderid.EntityName, this.purchaseorderid.Id);
                    Fetch fetch = new Fetch("vendor");
                    fetch.Entity.AddAttributes();
                    fetch.Entity.Filter.Where("gpvendorid", po.gpvendorid);

                    return DynamicRepository.ExecuteFetch<vendor>(fetch).FirstOrDefault();
                }
                return null;
            }
            set
            {

            }
        }

        /// <summary>
        /// Returns null when no purchase order is referenced, an empty string when the reference
        /// does not load, and otherwise the parent order's gpvendorname.
        /// </summary>
        public string gpvendorname
        {
            get
            {
                if (this.purchaseorderid != null)
                {
                    purchaseorder po = DynamicEntity.LoadByPK<purchaseorder>(this.purchaseorderid.EntityName,this.purchaseorderid.Id);
                    if (po != null)
                        return po.gpvendorname;
                    else
                        return string.Empty;
                }
                return null;
            }
            set
            {

            }
        }

        /// <summary>
        /// Compares the parent order's gpvendorid with the UnknownVendorId setup option, which is
        /// read on every access, ignoring case under the current culture; for example "v100" and
        /// "V100" match. Returns false when there is no purchase order reference or the order does
        /// not load.
        /// </summary>
        public bool unknownvendor
        {
            get
            {
                string _unknownvendor = SetupOptionLookup.GetSetupOptionValue<string>("UnknownVendorId", string.Empty);

                if (this.purchaseorderid != null)
                {
                    // Loads by the fixed entity name "purchaseorder" and the reference's Id only,
                    // unlike the two properties above, which use the reference's EntityName.
                    purchaseorder po = DynamicEntity.LoadByPK<purchaseorder>("purchaseorder", purchaseorderid.Id);
                    if (po != null)
                        return string.Compare(po.gpvendorid, _unknownvendor, System.StringComparison.CurrentCultureIgnoreCase) == 0;
                }
                return false; 
            }
            set
            {

            }
        }

        /// <summary>
        /// True when no site inventory is linked and the line number is nonzero. Convert.ToInt32
        /// receives the int? boxed as object, so a null line number becomes 0 and gives false. For
        /// example, siteinventoryid null with gplinenumber 3 gives true.
        /// </summary>
        public bool noninventory
        {
            get
            {
                return this.siteinventoryid == null && Convert.ToInt32(this.gplinenumber) != 0;
            }
            set
            {

            }
        }

        /// <summary>
        /// True only for a line that is already saved (not IsNew), has no techniciansiteid, and has
        /// a siteid that is not null, empty or whitespace.
        /// </summary>
        public bool manualsite
        {
            get
            {
                return !this.IsNew && this.techniciansiteid == null && !string.IsNullOrWhiteSpace(this.siteid);
            }
            set
            {

            }
        }

        /// <summary>
        /// Multiplies quantity by unitcost and formats the product as currency with two decimals in
        /// the current culture. A null value converts to 0, so a missing quantity or cost shows as
        /// zero. For example, 2 × 12.5 gives 25, shown as "$25.00" under en-US.
        /// </summary>
        public string extendedcost
        {
            get
            {
                return (Convert.ToDecimal(this.quantity) * Convert.ToDecimal(this.unitcost)).ToString("C2", CultureInfo.CurrentCulture);
            }
            set
            {

            }
        }

        /// <summary>
        /// Passes "purchaseorderdetail" to the base, the same entity name the purchase order line
        /// queries fetch.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public purchaseorderdetail() : base("purchaseorderdetail")
        {
        }

        public IReference appointmentid
        {
            get { return (IReference)base["appointmentid"]; }
            set { base["appointmentid"] = value; }
        }

        public IReference consumedinventoryid
        {
            get { return (IReference)base["consumedinventoryid"]; }
            set { base["consumedinventoryid"] = value; }
        }

        public IReference costcodeid
        {
            get { return (IReference)base["costcodeid"]; }
            set { base["costcodeid"] = value; }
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

        public string gpappointmentid
        {
            get { return (string)base["gpappointmentid"]; }
            set { base["gpappointmentid"] = value; }
        }

        public int? gplinenumber
        {
            get { return (int?)base["gplinenumber"]; }
            set { base["gplinenumber"] = value; }
        }

        public string gppurchaseordernumber
        {
            get { return (string)base["gppurchaseordernumber"]; }
            set { base["gppurchaseordernumber"] = value; }
        }

        public Guid id
        {
            get { return (Guid)base["id"]; }
            set { base["id"] = value; }
        }

        public bool isprocessed
        {
            get { return (bool)base["isprocessed"]; }
            set { base["isprocessed"] = value; }
        }

        public string itemdescription
        {
            get { return (string)base["itemdescription"]; }
            set { base["itemdescription"] = value; }
        }

        public string itemnumber
        {
            get { return (string)base["itemnumber"]; }
            set { base["itemnumber"] = value; }
        }

        public IReference jobcostcodeid
        {
            get { return (IReference)base["jobcostcodeid"]; }
            set { base["jobcostcodeid"] = value; }
        }

        public IReference jobid
        {
            get { return (IReference)base["jobid"]; }
            set { base["jobid"] = value; }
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

        public int? productindicator
        {
            get { return (int?)base["productindicator"]; }
            set { base["productindicator"] = value; }
        }

        /// <summary>
        /// vendorid, gpvendorname and unknownvendor start from this reference; when it is null they
        /// return null, null and false without any lookup.
        /// </summary>
        public IReference purchaseorderid
        {
            get { return (IReference)base["purchaseorderid"]; }
            set { base["purchaseorderid"] = value; }
        }

        public decimal? quantity
        {
            get { return (decimal?)base["quantity"]; }
            set { base["quantity"] = value; }
        }

        public IReference servicecallid
        {
            get { return (IReference)base["servicecallid"]; }
            set { base["servicecallid"] = value; }
        }

        public string siteid
        {
            get { return (string)base["siteid"]; }
            set { base["siteid"] = value; }
        }

        public IReference siteinventoryid
        {
            get { return (IReference)base["siteinventoryid"]; }
            set { base["siteinventoryid"] = value; }
        }

        public IReference techniciansiteid
        {
            get { return (IReference)base["techniciansiteid"]; }
            set { base["techniciansiteid"] = value; }
        }

        public DateTime? transactiondate
        {
            get { return (DateTime?)base["transactiondate"]; }
            set { base["transactiondate"] = value; }
        }

        public decimal? unitcost
        {
            get { return (decimal?)base["unitcost"]; }
            set { base["unitcost"] = value; }
        }

        public IReference unitofmeasureid
        {
            get { return (IReference)base["unitofmeasureid"]; }
            set { base["unitofmeasureid"] = value; }
        }
    }
}
