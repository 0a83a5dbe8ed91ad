/*
 * Work order header whose line items are linked by workorderid. It keeps subtotal, total price,
 * discount and grand total in step when its line collection or tax changes, and copies addresses
 * from its account.
 */
using System;
using System.ComponentModel;
using MobileCrm.Data;
using MobileCrm.Salesforce.Common.Model;
using MobileCrm.Salesforce.Sales.Model;


namespace MobileCrm.Salesforce.Service.Model
{
	public class WorkOrder : SalesMasterEntity<WorkOrderLineItem>
	{
		public const string AccountIdRawProp = "accountid";
		public const string ParentWorkOrderIdRawProp = "parentworkorderid";
		public const string PriceBook2IdRawProp = "pricebook2id";

		public WorkOrder() : base("sf_workorder")
		{
		}

		protected override string DetailEntityName => "sf_workorderlineitem";
		protected override string DetailEntityLookupName => "workorderid";

		/// <summary>
		/// Copies shipping and billing addresses from the account only when one is set.
		/// </summary>
		protected internal override void CopyAddresses()
		{
			if (Account != null)
			{
				CopyAddress("shipping", Account, this, string.Empty, true);
				CopyAddress("billing", Account, this, string.Empty, false);
			}
		}

		public double? Discount
		{
			get { return TryGetValue<double?>("discount"); }
			set { TrySetValue("discount", value); }
		}

		public decimal? GrandTotal
		{
			get { return TryGetValue<decimal?>("grandtotal"); }
			set { TrySetValue("grandtotal", value); }
		}

		public decimal? Subtotal
		{
			get { return TryGetValue<decimal?>("subtotal"); }
			set { TrySetValue("subtotal", value); }
		}

		public decimal? TotalPrice
		{
			get { return TryGetValue<decimal?>("totalprice"); }
			set { TrySetValue("totalprice", value); }
		}

		public decimal? Tax
		{
			get { return TryGetValue<decimal?>("tax"); }
			set { TrySetValue("tax", value); }
		}

		public IReference ParentWorkOrderId
		{
			get { return TryGetValue<IReference>("parentworkorderid"); }
			set { TrySetValue("parentworkorderid", value); }
		}

		/// <summary>
		/// False once any line item carries a product.
		/// </summary>
		public bool CanSelectPriceBook
		{
			get { return !HasDetailItemsWithProduct; }
		}

		/// <summary>
		/// A tax change updates the grand total before the base handling runs.
		/// </summary>
		protected override void OnDynamicPropertyChanged(string propertyName)
		{
			if (propertyName == "tax")
			{
				GrandTotal = CalculateGrandTotal();
			}
			base.OnDynamicPropertyChanged(propertyName);
		}

		/// <summary>
		/// Order matters: discount needs the new subtotal and total, and grand total needs the new
		/// total.
		/// </summary>
		protected override void ChildrenCollectionChanged(object sender, ListChangedEventArgs e)
		{
			if (sender == DetailCollection)
			{
				Subtotal = CalculateSubtotalPrice();
				TotalPrice = CalculateTotalPrice();
				Discount = CalculateDiscount();
				GrandTotal = CalculateGrandTotal();
			}


			base.ChildrenCollectionChanged(sender, e);
		}

		/// <summary>
		/// Missing values count as zero; total 150 plus tax 12 gives 162.
		/// </summary>
		private decimal CalculateGrandTotal()
		{
			return TotalPrice.GetValueOrDefault() + Tax.GetValueOrDefault();
		}

		/// <summary>
		/// Percent below subtotal: subtotal 200, total 150 gives (200-150)/200*100 = 25. A subtotal
		/// of zero or less yields 0 and avoids dividing by zero.
		/// </summary>
		private double? CalculateDiscount()
		{
			decimal total = TotalPrice.GetValueOrDefault();
			decimal subtotal = Subtotal.GetValueOrDefault();
			return subtotal > 0 ? Convert.ToDouble((subtotal - total) / subtotal * 100) : (double?)0;
		}

	}
}
