/*
 * Models a price book entry, stored as "sf_pricebookentry", exposing its list price and product
 * code. The static helpers read the same fields from any DynamicEntity and return null for a null
 * entity; SalesDetailEntity uses them to copy product code and list price onto a line item when
 * its price book entry changes.
 */
using MobileCrm.Data;
using MobileCrm.Model;
using MobileCrm.Salesforce.Common.Model;

namespace MobileCrm.Salesforce.Sales.Model
{
    #region PricebookEntry

    public class PricebookEntry : SalesforceEntity
    {
        #region Public members

        
        /// <summary>
        /// The list price is kept in the "unitprice" field, unlike line items, which keep it in
        /// "listprice".
        /// </summary>
        public decimal? ListPrice
        {
            get { return this.TryGetValue<decimal?>("unitprice"); }
            set { this.TrySetValue("unitprice", value); }
        }

        


        public string ProductCode
        {
            get { return this.TryGetValue<string>("productcode"); }
            set { this.TrySetValue("productcode",  value); }
        }

        #endregion
        #region Constructors
        public PricebookEntry() : base("sf_pricebookentry") { }
        #endregion

        #region Static methods

        /// <summary>
        /// Reads "unitprice" from any entity without checking its type; returns null when the
        /// entity is null.
        /// </summary>
        public static decimal? GetListPrice(MobileCrm.Data.DynamicEntity entity)
        {
            return entity == null ? null : entity.TryGetValue<decimal?>("unitprice");
        }

        public static string GetProductCode(MobileCrm.Data.DynamicEntity entity)
        {
            return entity == null ? null : entity.TryGetValue<string>("productcode");
        }

        #endregion
    }

    #endregion
}
