/*
 * Common base for sales records. The PrimaryName setter writes to whichever field the metadata
 * names as primary, and price book selection is allowed unless a subclass such as Quote restricts
 * it.
 */
using MobileCrm.Data;
using MobileCrm.Model;
using MobileCrm.Salesforce.Common.Model;

namespace MobileCrm.Salesforce.Sales.Model
{
    public abstract class SalesEntity : SalesforceEntity
    {
        #region Public members

        #region SalesforceEntity's members

        protected SalesEntity(string entityName) : base(entityName){ }
        
        /// <summary>
        /// Hides the inherited PrimaryName so it can be written; reads still come from the base.
        /// </summary>
        public new string PrimaryName
        {
            get { return base.PrimaryName; }
            set { this.TrySetValue(this.Meta.PrimaryFieldName, value); }
        }


        public virtual bool CanSelectPricebook { get { return true; } }

        #endregion

        #endregion
    }
}
