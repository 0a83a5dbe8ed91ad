/*
 * Represents one opportunity product line as typed properties over its stored attributes, plus the
 * sales-detail behaviour shared with other line types. The primary name, editability and change
 * handling are delegated to MakePrimaryName, CheckIsEditable and HandlePropertyChanged. The line
 * also keeps price state in memory: the chosen ProductPriceLevel and the candidate PriceLevels
 * list. Neither is read from or written to the attribute indexer.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using MobileCrm.Data;
using IReference = MobileCrm.Data.IReference;
using MobileCrm.Model;

namespace MobileCrm.Model
{
	public class OpportunityProduct : DynamicEntity , ISalesDetailEntity, IReference
	{
		/// <summary>
		/// Formats the amount using the line's currency and the metadata of the extendedamount
		/// attribute. PricePerUnitLabel does the same for priceperunit.
		/// </summary>
		public string ExtendedAmountLabel
		{
			get
			{
				return CurrencyManager.Format(TransactionCurrencyId, Meta["extendedamount"], ExtendedAmount);
			}
		}

		public string PricePerUnitLabel
		{
			get
			{
				return CurrencyManager.Format(TransactionCurrencyId, Meta["priceperunit"], PricePerUnit);
			}
		}

		/// <summary>
		/// Names the lookup that ties the line to its parent, matching the child key Opportunity
		/// uses for DetailCollection.
		/// </summary>
		public string ParentLookupName
		{
			get
			{
				return "opportunityid";
			}
		}

		#region ISalesDetailEntity implementation

		public override String PrimaryName
		{
			get
			{
				return this.MakePrimaryName();
			}
		}

		public override Boolean IsEditable
		{
			get
			{
				return this.CheckIsEditable();
			}
		}

		/// <summary>
		/// Base handling runs first, then the shared sales-detail handler reacts to the same
		/// attribute name.
		/// </summary>
		protected override void OnDynamicPropertyChanged(string propertyName)
		{
			base.OnDynamicPropertyChanged(propertyName);
			this.HandlePropertyChanged(propertyName);
		}

		#region Current price level

		/// <summary>
		/// Kept only in memory, outside the attribute store.
		/// </summary>
		private ProductPriceLevel m_productPriceLevel;

		public Boolean ChangeLock { get; set; }

		public ProductPriceLevel ProductPriceLevel
		{
			get
			{
				return this.m_productPriceLevel;
			}
			// The public setter goes through SetProductPriceLevel with true.
			// InternalSetProductPriceLevel writes the field alone, without calling
			// SetProductPriceLevel.
			set
			{
				this.SetProductPriceLevel(value, true);
			}
		}

		public void InternalSetProductPriceLevel(ProductPriceLevel value)
		{
			this.m_productPriceLevel = value;
		}
		#endregion

		public List<ProductPriceLevel> PriceLevels { get; set; }
		#endregion

		#region Dynamic properties

		public DateTime? CreatedOn
		{
			get { return (DateTime?)this["createdon"]; }
			set { this["createdon"] = value; }
		}

		public Decimal? ExtendedAmount
		{
			get { return (Decimal?)this["extendedamount"]; }
			set { this["extendedamount"] = value; }
		}

		/// <summary>
		/// Unboxed as a non-nullable bool, so a null stored value throws NullReferenceException.
		/// </summary>
		public Boolean IsPriceOverridden
		{
			get { return (Boolean)this["ispriceoverridden"]; }
			set { this["ispriceoverridden"] = value; }
		}

		public Decimal? ManualDiscountAmount
		{
			get { return (Decimal?)this["manualdiscountamount"]; }
			set { this["manualdiscountamount"] = value; }
		}

		public DateTime? ModifiedOn
		{
			get { return (DateTime?)this["modifiedon"]; }
			set { this["modifiedon"] = value; }
		}

		public IReference OpportunityId
		{
			get { return (IReference)this["opportunityid"]; }
			set { this["opportunityid"] = value; }
		}

		public Guid OpportunityProductId
		{
			get { return (Guid)this["opportunityproductid"]; }
			set { this["opportunityproductid"] = value; }
		}

		public Decimal? PricePerUnit
		{
			get { return (Decimal?)this["priceperunit"]; }
			set { this["priceperunit"] = value; }
		}

		public IReference ProductId
		{
			get { return (IReference)this["productid"]; }
			set { this["productid"] = value; }
		}

		public Decimal? Quantity
		{
			get { return (Decimal?)this["quantity"]; }
			set { this["quantity"] = value; }
		}

		public Decimal? Tax
		{
			get { return (Decimal?)this["tax"]; }
			set { this["tax"] = value; }
		}

		public IReference TransactionCurrencyId
		{
			get { return (IReference)this["transactioncurrencyid"]; }
			set { this["transactioncurrencyid"] = value; }
		}

		public IReference UoMId
		{
			get { return (IReference)this["uomid"]; }
			set { this["uomid"] = value; }
		}

		public Decimal? VolumeDiscountAmount
		{
			get { return (Decimal?)this["volumediscountamount"]; }
			set { this["volumediscountamount"] = value; }
		}
		#endregion

		/// <summary>
		/// Constructor for dynamic object. Should never be used for other purpouses.
		/// </summary>
		[EditorBrowsableAttribute(EditorBrowsableState.Never)]
		public OpportunityProduct()
			: base("opportunityproduct")
		{
		}
	}
}
