/*
 * Models a deal and its line items, recalculating totals through the shared sales extension when
 * lines change or when the discount, freight or system-calculated fields change. Recalculation
 * runs only while the system-calculated flag is set and deal lines are enabled. The form keeps the
 * total amount field editable only when the deal is editable and that flag is false.
 */
using System;
using System.ComponentModel;
using MobileCrm.Data;
using MobileCrm.Model;
using static MobileCrm.Model.SalesEntityExtension;

namespace MobileCrm.Controllers.Sales
{
	public class Deal : DynamicEntity, ISalesEntity<DealLine>, IEntityWithChildren<DealLine>
	{
		public Deal() : base("deal")
		{
		}

		public override void InitializeNewEntity(Guid? id = null)
		{
			base.InitializeNewEntity(id);
			// New deals start with a total of zero rather than null.
			TotalAmount = default(decimal);
		}

		public DynamicEntityCollection<DealLine> DetailCollection
		{
			get { return GetChildren<DealLine>("dealline", "dealid"); }
		}

		protected override void ChildrenCollectionChanged(object sender, ListChangedEventArgs e)
		{
			base.ChildrenCollectionChanged(sender, e);

			// Line additions, removals and edits go to TryRecalculate, with InternalRecalculate
			// passed as the callback.
			this.TryRecalculate(sender, e, InternalRecalculate);
		}

		public void InternalRecalculate()
		{
			// Returns early when the flag is false or missing, or when deal lines are disabled, so
			// the stored total is left as it is.
			if(!TryGetValue<bool>("isrevenuesystemcalculated") || !Metadata.IsEntityEnabled("dealline"))
				return;

			this.Recalculate();
		}

		protected override void OnDynamicPropertyChanged(string propertyName)
		{
			base.OnDynamicPropertyChanged(propertyName);

			switch(propertyName)
			{
				case "isrevenuesystemcalculated":
				case "discountpercentage":
				case "discountamount":
				case "freightamount":
					InternalRecalculate();
					break;
			}
		}

		public decimal? TotalAmount
		{
			get { return TryGetValue<decimal?>("totalamount"); }
			set { TrySetValue("totalamount", value);}
		}

		public IReference TransactionCurrencyId
		{
			get { return (IReference)this["transactioncurrencyid"]; }
			set { this["transactioncurrencyid"] = value; }
		}

		public IReference PriceLevelId
		{ // deal has no pricelevel field but code relies of existence of this property
			get { return null; }
		}

		bool ISalesEntity<DealLine>.IsOnline
		{
			get { return IsOnline; }
			set { IsOnline = value; }
		}

		bool ISalesEntity<DealLine>.TrySetValue(string propertyName, object value)
		{
			return TrySetValue(propertyName, value);
		}
	}

	public class DealForm : SalesEntityForm<Deal, DealLine>
	{
		protected override void Initialize()
		{
			base.Initialize();

			var itemTotal = DetailViews[0]["isrevenuesystemcalculated"];
			// Without the flag field on the form, the total stays disabled, because
			// OnDetailViewItemChanged never re-enables it.
			if(itemTotal == null && DetailViews[0]["totalamount"] != null)
			{
				DetailViews[0]["totalamount"].IsEnabled = false;
			}
		}

		protected override void InitializeCommand(string configuration)
		{
			if(configuration == null)
				configuration = "ChangeState||1;10000";

			base.InitializeCommand(configuration);
		}

		protected override void OnDetailViewItemChanged(Renvaren.UI.IDetailItem item)
		{
			if(item.Name == "isrevenuesystemcalculated")
			{
				var total = DetailViews[0]["totalamount"];
				if(total != null)
				{
					// A null or non-boolean value does not equal false, so the total stays
					// disabled until the flag is explicitly false.
					var editable = Entity.IsEditable && false.Equals(item.Value);
					total.IsEnabled = editable;
				}
			}

			base.OnDetailViewItemChanged(item);
		}
	}
}
