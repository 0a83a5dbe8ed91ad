/*
 * Represents an opportunity record with its opportunity product lines and keeps its estimated
 * revenue in step with those lines. Changes to the lines, and changes to the discount, freight and
 * revenue-mode attributes, all lead to InternalRecalculate, which recalculates only while revenue
 * is system calculated. GetOpportunityProducts hands OnlineRepository a request to load one
 * opportunity together with its lines. After that load, the request reprices each line against the
 * given price list and removes lines whose product has no price there. The completion callback
 * stored with the request then receives the opportunity or the error.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using MobileCrm.Data;
using MobileCrm.Data.Online;
using MobileCrm.Data.WebService;
using IReference = MobileCrm.Data.IReference;
using IDynamicEntity = MobileCrm.Data.DynamicEntity;
using DynamicRepository = MobileCrm.Data.DynamicRepository;
using DynamicEntityCollection = MobileCrm.Data.DynamicEntityCollection<MobileCrm.Model.OpportunityProduct>;
using MobileCrm.Model;

namespace MobileCrm.Model
{
	public class Opportunity : DynamicEntity, ISalesEntity<OpportunityProduct>, IEntityWithChildren<OpportunityProduct>
	{
		/// <summary>
		/// A new opportunity starts with an estimated value of zero instead of null, so TotalAmount
		/// reads 0 on a fresh record.
		/// </summary>
		public override void InitializeNewEntity(Guid? id = null)
		{
			base.InitializeNewEntity(id);

			Decimal estimatedvalue = default(Decimal);
			this.EstimatedValue = estimatedvalue;
		}
		#region ISalesEntity implementation
		/// <summary>
		/// The sales-entity total is stored in estimatedvalue, so setting TotalAmount changes
		/// EstimatedValue and the reverse.
		/// </summary>
		public Decimal? TotalAmount
		{
			get
			{
				return this.EstimatedValue;
			}
			set
			{
				this.EstimatedValue = value;
			}
		}

		/// <summary>
		/// The lines are the opportunityproduct children whose opportunityid lookup points at this
		/// record. That name matches OpportunityProduct.ParentLookupName.
		/// </summary>
		public DynamicEntityCollection<OpportunityProduct> DetailCollection
		{
			get
			{
				return this.GetChildren<OpportunityProduct>("opportunityproduct", "opportunityid");
			}
		}
		#endregion

		/// <summary>
		/// Base handling runs first. Every list change on the lines is then passed to
		/// TryRecalculate, with InternalRecalculate as the action to run.
		/// </summary>
		protected override void ChildrenCollectionChanged(object sender, System.ComponentModel.ListChangedEventArgs e)
		{
			base.ChildrenCollectionChanged(sender, e);
			this.TryRecalculate(sender, e, new Action(this.InternalRecalculate));
		}

		/// <summary>
		/// Does nothing while the isrevenuesystemcalculated flag is false or while the
		/// opportunityproduct entity is disabled in metadata. Reading the flag unboxes, so a null
		/// stored value throws here.
		/// </summary>
		public void InternalRecalculate()
		{
			if (!this.IsRevenueSystemCalculated || !Metadata.IsEntityEnabled("opportunityproduct"))
				return;

			this.Recalculate();
		}

		protected override void OnDynamicPropertyChanged(string propertyName)
		{
			// Unlike Lead, the base change handling runs before this entity's own reaction.
			base.OnDynamicPropertyChanged(propertyName);

			switch (propertyName)
			{
				// These attributes rerun the same guarded recalculation that line changes use.
				case "isrevenuesystemcalculated":
				case "discountpercentage":
				case "discountamount":
				case "freightamount":
					InternalRecalculate();
					break;

				// A currency change clears the price list reference. TrySetValue is used, so the
				// clear is attempted rather than forced.
				case "transactioncurrencyid":
					TrySetValue("pricelevelid", null);
					break;
			}
		}

		#region Opportunity products

		/// <summary>
		/// A LoadRequest that reprices the lines of the first loaded opportunity after the base
		/// load finishes. The price list comes from PriceLevelId, and the service is passed on as
		/// the load context.
		/// </summary>
		private class LoadOpportunityProductsRequest : MobileCrm.Data.Online.LoadRequest
		{
			public IReference PriceLevelId { get; set; }

			public override void Execute(ICrmService service)
			{
				base.Execute(service);
				// Only Result[0] is processed, which matches the page size of one set in
				// GetOpportunityProducts.
				if (Result.Count > 0) ((Opportunity)Result[0]).InternalGetOpportunityProducts(true, service, this.PriceLevelId);
			}

			/// <summary>
			/// Returns a fixed name whatever the value of withDetails.
			/// </summary>
			public string AsText(bool withDetails)
			{
				return "LoadOpportunityProductsRequest";
			}
		}

		/// <summary>
		/// Returns the request itself as the IDisposable handle. showWait is called synchronously
		/// before the request is handed over, and completed is called later from
		/// LoadOpportunityProductsRequestCompleted. A null opportunityId throws at .Id.
		/// </summary>
		public static IDisposable GetOpportunityProducts(bool isOnline, IReference opportunityId, IReference priceLevelId, Func<IDisposable> showWait, Action<Opportunity, Exception> completed)
		{
			LoadOpportunityProductsRequest request = new LoadOpportunityProductsRequest();
			request.Repository = DynamicRepository.GetInstance("opportunity", typeof(Opportunity), false);
			// The shared repository fetch is cloned, so the primary-key filter added next applies
			// only to this request.
			request.Fetch = request.Repository.Fetch.Clone();
			request.Fetch.Entity.Filter.Where(Metadata.Entities["opportunity"].PrimaryKeyName, opportunityId.Id);
			request.Children = new Dictionary<string, DynamicRepository>();
			// Keying the child repository by opportunityid loads the opportunityproduct records
			// whose opportunityid lookup refers to the loaded opportunity.
			request.Children["opportunityid"] = DynamicRepository.GetInstance("opportunityproduct", typeof(OpportunityProduct), false);
			request.PriceLevelId = priceLevelId;
			// A page size of 1 and page 1 limit the result to the single filtered opportunity.
			request.PageSize = 1;
			request.Page = 1;
			// The caller's callback is carried in Tag and cast back in the completion handler, so
			// Tag must hold exactly that delegate.
			request.Tag = completed;
			request.Callback = LoadOpportunityProductsRequestCompleted;
			request.WaitWindow = showWait();
			OnlineRepository.AddRequest(request, isOnline);
			return request;
		}

		void InternalGetOpportunityProducts(bool online, object context, IReference priceLevelId)
		{
			DynamicEntityCollection details = this.DetailCollection;
			// Leaves the lines untouched when there are none or when no price list is given. The
			// next check does the same when no line has a product.
			if (details.Count <= 0 || priceLevelId == null) return;

			// Lines without a product are skipped here and later left as they are, so they neither
			// query prices nor get removed.
			List<IReference> productIds = details.Select(o => o.ProductId).Where(o => o != null).ToList();
			if (productIds.Count <= 0) return;

			List<ProductPriceLevel> productPriceLevels = ProductPriceLevel.InternalLoad(online, context, priceLevelId, productIds);
			// The map is keyed by product Guid, and each product maps to a list of price entries.
			var map = ProductPriceLevel.CreateMap(productPriceLevels);
			// Change events are off during the loop, so a repricing or removal does not trigger
			// its own recalculation through ChildrenCollectionChanged.
			details.RaiseListChangedEvents = false;
			// Walking backward stops RemoveAt from shifting lines not yet visited. Example with
			// lines A, B, C and prices only for A and C: i=2 reprices C, i=1 removes B, i=0
			// reprices A, leaving A, C.
			for (int i = details.Count - 1; i >= 0; i--)
			{
				OpportunityProduct detail = details[i];
				if (detail.ProductId == null) continue;
				List<ProductPriceLevel> productPriceLevelList;
				if (map.TryGetValue(detail.ProductId.Id, out productPriceLevelList))
				{
					SalesDetailEntity.UpdateProductPriceList(detail, productPriceLevelList);
				}
				else
				{
					//na produkt nemame cenu => oddetailujeme
					details.RemoveAt(i);
				}
			}
			// Events are turned back on and one reset is raised, so the totals are recalculated
			// once for the removed and repriced lines.
			details.RaiseListChangedEvents = true;
			details.OnListReset();
		}

		/// <summary>
		/// The opportunity is null when the load returned nothing, and the exception is whatever
		/// the request recorded. Both can be null when no record matched.
		/// </summary>
		static void LoadOpportunityProductsRequestCompleted(object r)
		{
			LoadRequest request = (LoadRequest)r;
			Action<Opportunity, Exception> completed = (Action<Opportunity, Exception>)request.Tag;
			Opportunity opportunity = null;
			if (request.Result != null && request.Result.Count > 0) opportunity = (Opportunity)request.Result[0];
			completed(opportunity, request.Exception);
		}
		#endregion

		#region Dynamic properties
		public DateTime? ActualCloseDate
		{
			get { return (DateTime?)this["actualclosedate"]; }
			set { this["actualclosedate"] = value; }
		}

		public Decimal? ActualValue
		{
			get { return (Decimal?)this["actualvalue"]; }
			set { this["actualvalue"] = value; }
		}

		public DateTime? CreatedOn
		{
			get { return (DateTime?)this["createdon"]; }
			set { this["createdon"] = value; }
		}

		public IReference CustomerId
		{
			get { return (IReference)this["customerid"]; }
			set { this["customerid"] = value; }
		}

		public Decimal? EstimatedValue
		{
			get { return (Decimal?)this["estimatedvalue"]; }
			set { this["estimatedvalue"] = value; }
		}

		/// <summary>
		/// Unboxed as a non-nullable bool, so a null stored value throws NullReferenceException.
		/// </summary>
		public Boolean IsRevenueSystemCalculated
		{
			get { return (Boolean)this["isrevenuesystemcalculated"]; }
			set { this["isrevenuesystemcalculated"] = value; }
		}

		public DateTime? ModifiedOn
		{
			get { return (DateTime?)this["modifiedon"]; }
			set { this["modifiedon"] = value; }
		}

		public string Name
		{
			get { return (string)this["name"]; }
			set { this["name"] = value; }
		}

		public Guid OpportunityId
		{
			get { return (Guid)this["opportunityid"]; }
			set { this["opportunityid"] = value; }
		}

		public OpportunityRating OpportunityRatingCode
		{
			get { return (OpportunityRating)this["opportunityratingcode"]; }
			set { this["opportunityratingcode"] = value; }
		}

		public IReference OriginatingLeadId
		{
			get { return (IReference)this["originatingleadid"]; }
			set { this["originatingleadid"] = value; }
		}

		public IReference OwnerId
		{
			get { return (IReference)this["ownerid"]; }
			set { this["ownerid"] = value; }
		}

		public IReference PriceLevelId
		{
			get { return (IReference)this["pricelevelid"]; }
			set { this["pricelevelid"] = value; }
		}

		public OpportunityStatus StatusCode
		{
			get { return (OpportunityStatus)this["statuscode"]; }
			set { this["statuscode"] = value; }
		}

		public IReference TransactionCurrencyId
		{
			get { return (IReference)this["transactioncurrencyid"]; }
			set { this["transactioncurrencyid"] = value; }
		}
		#endregion

		/// <summary>
		/// These explicit interface members forward to the base entity, so callers that hold an
		/// ISalesEntity reach TrySetValue and IsOnline.
		/// </summary>
		bool ISalesEntity<OpportunityProduct>.TrySetValue(string propertyName, object value)
		{
			return this.TrySetValue(propertyName, value);
		}

		bool ISalesEntity<OpportunityProduct>.IsOnline
		{
			get { return base.IsOnline; }
			set { base.IsOnline = value; }
		}

		/// <summary>
		/// Constructor for dynamic object. Should never be used for other purpouses.
		/// </summary>
		[EditorBrowsableAttribute(EditorBrowsableState.Never)]
		public Opportunity()
			: base("opportunity")
		{
		}
	}
}
