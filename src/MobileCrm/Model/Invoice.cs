/*
 * Models an invoice whose lines are invoice-detail children, recalculating when discount, freight
 * or the lines change. Conversion uses the shared sales-entity path, except for a work order:
 * header fields are copied, the ship-to address comes from a billed account, and an invoice line
 * is built for each distinct product or service. Lines are added with list events suspended and
 * then reset once, and any failed line makes the result false.
 */
namespace MobileCrm.Model
{
	using System;
	using System.ComponentModel;
	using System.Linq;
	using System.Threading.Tasks;
	using MobileCrm.Data;

	public class Invoice : DynamicEntity, ISalesEntity<InvoiceDetail>, IEntityWithChildren<InvoiceDetail>
	{
		/// <summary>
		/// Builds a new invoice and its lines from another sales entity through the shared
		/// converter, with Invoice and InvoiceDetail as target types and TDetail as the source line
		/// type.
		/// </summary>
		public static Invoice CreateFrom<TDetail>(ISalesEntity<TDetail> from) where TDetail:DynamicEntity, ISalesDetailEntity
		{
			return SalesDetailEntity.ConvertTo<Invoice, InvoiceDetail, TDetail>(from);
		}

		public override void InitializeNewEntity(Guid? id = null)
		{
            base.InitializeNewEntity(id);
			// Assigned after the base initialization so the base step cannot overwrite it; a new
			// invoice therefore starts with a total of 0.
			decimal zeroValue = default(decimal);
			this.TotalAmount = zeroValue;
		}

		/// <summary>
		/// Children of type "invoicedetail" whose "invoiceid" points at this invoice; each read
		/// goes through GetChildren again.
		/// </summary>
		public DynamicEntityCollection<InvoiceDetail> DetailCollection	{ get { return base.GetChildren<InvoiceDetail>("invoicedetail", "invoiceid"); } }
		protected override void ChildrenCollectionChanged(object sender, ListChangedEventArgs e)
		{
			base.ChildrenCollectionChanged(sender, e);
			// Forwards the same change so that adding, removing or editing a line can update the
			// invoice totals.
			this.TryRecalculate(sender, e);
		}

		protected override void OnDynamicPropertyChanged(string propertyName)
		{
			base.OnDynamicPropertyChanged(propertyName);
			// Base handling runs first, then discount and freight changes recalculate. If clearing
			// PriceLevelId raises this handler again, "pricelevelid" matches no case, so the
			// switch stops there.
			switch (propertyName)
			{
				case "discountpercentage":
				case "discountamount":
				case "freightamount":
					this.Recalculate();
					break;
				case "transactioncurrencyid":
					this.PriceLevelId = null;
					break;
			}
		}

		public override Task<bool> ConvertFrom(DynamicEntity entity)
		{
			// Work orders take the dedicated mapping below; every other source goes through the
			// base conversion.
			return entity.EntityName == "msdyn_workorder"
				? ConvertFromWorkOrder(entity)
				: base.ConvertFrom(entity);
		}

		private async Task<bool> ConvertFromWorkOrder(DynamicEntity workOrder)
		{
			object value;
			// The billing account becomes the customer only when it is a reference; the ship-to
			// address is filled only when that reference names an "account".
			if (workOrder.TryGetValue("msdyn_billingaccount", out value) && value is IReference reference)
			{
				TrySetValue("customerid", value);
				if ("account".Equals(reference.EntityName, StringComparison.Ordinal))
				{
					// Loads the account from the same side, online or offline, as the work order,
					// and awaits it before copying.
					var account = await DynamicRepository.GetInstance(reference.Meta, typeof(Account)).LoadInstanceAsync(workOrder.IsOnline, reference.Id);
					// Each address part is copied only when the account holds that key, so absent
					// parts leave the invoice field as it was.
					if (account.TryGetValue("address1_city", out value)) TrySetValue("shipto_city", value);
					if (account.TryGetValue("address1_country", out value)) TrySetValue("shipto_country", value);
					if (account.TryGetValue("address1_postalcode", out value)) TrySetValue("shipto_postalcode", value);
					if (account.TryGetValue("address1_stateorprovince", out value)) TrySetValue("shipto_stateorprovince", value);
					if (account.TryGetValue("address1_line1", out value)) TrySetValue("shipto_line1", value);
					if (account.TryGetValue("address1_line2", out value)) TrySetValue("shipto_line2", value);
					if (account.TryGetValue("address1_line3", out value)) TrySetValue("shipto_line3", value);
				}
			}
			// Currency is copied before "pricelevelid"; if the currency copy fires
			// OnDynamicPropertyChanged, it clears PriceLevelId, so swapping these lines could drop
			// the copied price list.
			if (workOrder.TryGetValue("transactioncurrencyid", out value)) TrySetValue("transactioncurrencyid", value);
			if (workOrder.TryGetValue("msdyn_totalsalestax", out value)) TrySetValue("totaltax", value);
			if (workOrder.TryGetValue("msdyn_pricelist", out value)) TrySetValue("pricelevelid", value);
			if (workOrder.TryGetValue("msdyn_totalamount", out value)) TrySetValue("totalamount", value);
			if (workOrder.TryGetValue("msdyn_name", out value)) TrySetValue("name", value);
			if (workOrder.TryGetValue("exchangerate", out value)) TrySetValue("exchangerate", value);
			if (workOrder.TryGetValue("msdyn_opportunityid", out value)) TrySetValue("opportunityid", value);
			if (workOrder.TryGetValue("ownerid", out value)) TrySetValue("ownerid", value);
			if (workOrder.TryGetValue("msdyn_workordersummary", out value)) TrySetValue("description", value);

			var products = workOrder.GetChildren<DynamicEntity>("msdyn_workorderproduct", "msdyn_workorder");
			var services = workOrder.GetChildren<DynamicEntity>("msdyn_workorderservice", "msdyn_workorder");
			// Reference to the source work order, stamped on every created line after its
			// conversion.
			var woRef = new Reference(workOrder.Id, workOrder.EntityName, workOrder.PrimaryName);

			bool retVal = true;
			DynamicEntityCollection<InvoiceDetail> invoiceDetails = this.DetailCollection;
			// Suspended so each Add raises no ListChanged event during the loop; the reset after
			// the loop signals the list once.
			invoiceDetails.RaiseListChangedEvents = false;
			// Union also drops any entity equal, by the type's equality, to one already yielded.
			foreach (DynamicEntity wo in products.Union(services))
			{
				InvoiceDetail invoiceDetail = invoiceDetails.CreateNew();
				invoiceDetail.IsOnline = wo.IsOnline;
				invoiceDetail.InvoiceId = this;
				var success = await invoiceDetail.ConvertFrom(wo);
				// Set after ConvertFrom so the line's conversion cannot overwrite the work-order
				// link.
				invoiceDetail.TrySetValue("msdyn_workorderid", woRef);
				// Collects whether every line converted; the method returns this result.
				retVal &= success;
				// Added even when its conversion failed; failure only turns the result false.
				invoiceDetails.Add(invoiceDetail);
			}
			invoiceDetails.RaiseListChangedEvents = true;
			invoiceDetails.OnListReset();
			return retVal;
		}

		[EditorBrowsable(EditorBrowsableState.Never)] public Invoice() : base("invoice") { }

		// Entity Properties
		public System.DateTime? CreatedOn { get { return (System.DateTime?)this["createdon"]; } set { this["createdon"] = value; } }
		public IReference CustomerId { get { return (IReference)this["customerid"]; } set { this["customerid"] = value; } }
		public decimal? DiscountAmount { get { return (decimal?)this["discountamount"]; } set { this["discountamount"] = value; } }
		public decimal? DiscountPercentage { get { return (decimal?)this["discountpercentage"]; } set { this["discountpercentage"] = value; } }
		public decimal? FreightAmount { get { return (decimal?)this["freightamount"]; } set { this["freightamount"] = value; } }
		public System.Guid InvoiceId { get { return (System.Guid)this["invoiceid"]; } set { this["invoiceid"] = value; } }
		public System.DateTime? ModifiedOn { get { return (System.DateTime?)this["modifiedon"]; } set { this["modifiedon"] = value; } }
		public string Name { get { return (string)this["name"]; } set { this["name"] = value; } }
		public IReference OwnerId { get { return (IReference)this["ownerid"]; } set { this["ownerid"] = value; } }
		public IReference PriceLevelId { get { return (IReference)this["pricelevelid"]; } set { this["pricelevelid"] = value; } }
		public IReference SalesOrderId { get { return (IReference)this["salesorderid"]; } set { this["salesorderid"] = value; } }
		public string ShipTo_City { get { return (string)this["shipto_city"]; } set { this["shipto_city"] = value; } }
		public string ShipTo_Country { get { return (string)this["shipto_country"]; } set { this["shipto_country"] = value; } }
		public string ShipTo_Line1 { get { return (string)this["shipto_line1"]; } set { this["shipto_line1"] = value; } }
		public string ShipTo_Line2 { get { return (string)this["shipto_line2"]; } set { this["shipto_line2"] = value; } }
		public string ShipTo_Line3 { get { return (string)this["shipto_line3"]; } set { this["shipto_line3"] = value; } }
		public string ShipTo_PostalCode { get { return (string)this["shipto_postalcode"]; } set { this["shipto_postalcode"] = value; } }
		public string ShipTo_StateOrProvince { get { return (string)this["shipto_stateorprovince"]; } set { this["shipto_stateorprovince"] = value; } }
		public MobileCrm.Model.InvoiceStatus StatusCode { get { return (MobileCrm.Model.InvoiceStatus)this["statuscode"]; } set { this["statuscode"] = value; } }
		public decimal? TotalAmount { get { return (decimal?)this["totalamount"]; } set { this["totalamount"] = value; } }
		public IReference TransactionCurrencyId { get { return (IReference)this["transactioncurrencyid"]; } set { this["transactioncurrencyid"] = value; } }

		/// <summary>
		/// Explicit interface members forward to the base, so code holding an ISalesEntity reads
		/// and writes the same state as this instance.
		/// </summary>
		bool ISalesEntity<InvoiceDetail>.IsOnline { get { return base.IsOnline; } set { base.IsOnline = value; } }
		bool ISalesEntity<InvoiceDetail>.TrySetValue(string propertyName, object value) { return base.TrySetValue(propertyName, value); }
	}
}
