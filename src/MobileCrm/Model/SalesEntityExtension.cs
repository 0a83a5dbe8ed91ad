using MobileCrm.Data;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace MobileCrm.Model
{
	/// <summary>
	/// Extension methods for sales entities.
	/// </summary>
	static class SalesEntityExtension
	{
		/// <summary>
		/// Handles children collection changed event.
		/// </summary>
		/// <typeparam name="TChild">Child class.</typeparam>
		/// <param name="this">Parent class.</param>
		/// <param name="sender">Event source.</param>
		/// <param name="args">Event arguments.</param>
		/// <param name="handler">Event handler.</param>
		public static void HandleChildrenCollectionChanged<TChild>(this IEntityWithChildren<TChild> @this,
			object sender, ListChangedEventArgs args, Action handler)
			where TChild : DynamicEntity
		{
			// Events raised by any other list are ignored, so one entity's handler only reacts to
			// its own detail collection.
			if (!ReferenceEquals(sender, @this.DetailCollection))
				return;

			// Image-load notifications change no amounts, so they must not trigger a recalculation
			// of totals.
			if (args is DataImageLoadedEventArgs)
				return;

			handler();
		}

		/// <summary>
		/// A change of the entity's own lines recalculates its totals (with handler, else Recalculate)
		/// while the entity can be edited.
		/// </summary>
		public static void TryRecalculate<TChild>(this ISalesEntity<TChild> @this, object sender, ListChangedEventArgs args, Action handler = null)
			where TChild : DynamicEntity, ISalesDetailEntity
		{
			if (@this.IsEditable)
				@this.HandleChildrenCollectionChanged(sender, args, handler ?? @this.Recalculate);
		}

		/// <summary>
		/// Recalculates record stored in local variables.
		/// </summary>
		/// <param name="this">Our sales entity.</param>
		public static void Recalculate<TChild>(this ISalesEntity<TChild> @this)
			where TChild : DynamicEntity, ISalesDetailEntity
		{
			decimal subtotal = 0;
			decimal taxTotal = 0;
			decimal discountTotal = 0;
			foreach (var item in @this.DetailCollection) {
				var discount = item.CalculateDiscount();
				// item.ExtendedAmount is not zero scaled
				var amount = item.CalculateRawAmount() - discount;
				// Each line's discount and net amount are rounded before summing, so totals equal
				// the sum of rounded line values rather than a rounded grand sum.
				discountTotal += discount.Round();
				subtotal += amount.Round();
				// Tax is taken from each line as stored, and a line without tax adds zero.
				taxTotal += item.TryGetValue<decimal?>("tax") ?? 0;
			}
			var @base = @this;
			@base.TrySetValue("totallineitemamount", subtotal);
			@base.TrySetValue("totaltax", taxTotal);

			decimal discountAmount = GetValue(@base, "discountamount") ?? 0;
			decimal? discountPercentage = GetValue(@base, "discountpercentage");
			if (discountPercentage != null)
				discountAmount += (subtotal * discountPercentage.Value / 100).Round();
			@base.TrySetValue("totallineitemdiscountamount", discountTotal);
			@base.TrySetValue("totaldiscountamount", discountAmount + discountTotal);

			// Only the header discount is subtracted here because line discounts were already
			// taken out of each line amount.
			subtotal -= discountAmount;
			@base.TrySetValue("totalamountlessfreight", subtotal);
			// Freight and tax are added after "totalamountlessfreight" is stored, so that field
			// excludes both.
			subtotal += GetValue(@base, "freightamount") ?? 0;
			subtotal += taxTotal;

			// A negative total is clamped to zero only when the setting asks for it; otherwise it
			// is kept.
			if (subtotal < 0 && Configuration.Instance.Settings.RoundNegativeSales)
				subtotal = 0;
			@this.TotalAmount = subtotal;
		}

		static decimal? GetValue<TChild>(this ISalesEntity<TChild> @this, string propertyName)
			where TChild : DynamicEntity, ISalesDetailEntity
		{
			object value;
			@this.TryGetValue(propertyName, out value);
			// A value of any other type, or a missing one, comes back as null.
			return value as decimal?;
		}


		/// <summary>
		/// Handles changes of entity's price level.
		/// </summary>
		/// <param name="this">Declaring object.</param>
		/// <param name="showWait">Function which shows acitivity indicator.</param>
		/// <param name="completed">Callback with result.</param>
		/// <returns>Loading event disposable object.</returns>
		public static IDisposable OnPriceLevelChanged<TChild>(this ISalesEntity<TChild> @this,
			Func<IDisposable> showWait, Action<Exception> completed)
			where TChild : DynamicEntity, ISalesDetailEntity
		{
			var list = @this.DetailCollection;
			// Without lines or a price level there is nothing to reprice, and null is returned
			// instead of a loading handle.
			if (list.Count <= 0 || @this.PriceLevelId == null)
				return null;

			var products = list.Select(o => o.ProductId).Where(o => o != null).ToList();
			if (products.Count <= 0)
				return null;

			return ProductPriceLevel.Load(@this.IsOnline, @this.PriceLevelId, products, showWait,
				(List<ProductPriceLevel> r, Exception exception) =>
				{
					if (exception == null) {
						// Change events are suppressed while every line is updated, then one reset
						// is raised, so listeners recalculate once instead of per line.
						list.RaiseListChangedEvents = false;

						var map = ProductPriceLevel.CreateMap(r);
						foreach (var item in list) {
							var productId = item.ProductId;
							List<ProductPriceLevel> priceLevels;
							// Lines without a product, or whose product has no entry for the new
							// price level, keep their current prices.
							if (productId != null && map.TryGetValue(productId.Id, out priceLevels))
								item.UpdateProductPriceList(priceLevels);
						}
						
						list.RaiseListChangedEvents = true;
						list.OnListReset();
					}
					// The callback runs on failure too; lines are left untouched when an exception
					// is passed.
					completed(exception);
				});
		}

		/// <summary>
		/// Adds or updates detailed entity's product.
		/// </summary>
		/// <param name="this">Declaring object.</param>
		/// <param name="priceLevels">List of supported price levels and prices of product.</param>
		/// <param name="quantity">Quantity.</param>
		/// <returns>Created sales detail.</returns>
		public static ISalesDetailEntity AddProduct<TChild>(this ISalesEntity<TChild> @this,
			List<ProductPriceLevel> priceLevels, decimal quantity)
			where TChild : DynamicEntity, ISalesDetailEntity, new()
		{
			TChild item;
			if (priceLevels == null || priceLevels.Count == 0)
				item = SalesDetailEntity.CreateNewWriteIn(@this, "Write-in product", quantity, 0);
			else
				item = SalesDetailEntity.CreateNew(@this, priceLevels, quantity);

			var now = DateTime.Now;
			item.TrySetValue("modifiedon", now);
			item.TrySetValue("createdon", now);
			@this.DetailCollection.Add(item);
			return item;
		}

		/// <summary>
		/// Adds products from given opportunity.
		/// </summary>
		/// <param name="this">Our sales entity.</param>
		/// <param name="opportunity">Our opportunity.</param>
		public static void AddProductsFrom<TChild>(this ISalesEntity<TChild> @this, Opportunity opportunity)
			where TChild : DynamicEntity, ISalesDetailEntity, new()
		{
			DynamicEntityCollection<TChild> detailCollection = @this.DetailCollection;
			detailCollection.RaiseListChangedEvents = false;
			foreach (OpportunityProduct opProduct in opportunity.DetailCollection) {
				// A missing opportunity quantity defaults to one.
				var quantity = opProduct.Quantity ?? decimal.One;
				TChild product;
				// Products without price levels are copied as write-in lines that keep the
				// opportunity's description and unit price.
				if (opProduct.PriceLevels != null)
					product = SalesDetailEntity.CreateNew(@this, opProduct.PriceLevels, quantity,
						opProduct.UoMId, opProduct.ManualDiscountAmount);
				else
					product = SalesDetailEntity.CreateNewWriteIn(@this,
						opProduct.TryGetValue<string>("productdescription") ?? "Write-in product",
						quantity, opProduct.PricePerUnit ?? 0);
				detailCollection.Add(product);
			}

			detailCollection.RaiseListChangedEvents = true;
			detailCollection.OnListReset();
		}

		/// <summary>
		/// Number of decimal places of detail's quantity.
		/// </summary>
		/// <typeparam name="T">Type of object.</typeparam>
		/// <param name="this">Our item.</param>
		/// <param name="productPriceLevelValue">Product price level.</param>
		/// <returns>Value between -1 and infinity.</returns>
		public static int GetQuantityDecimalPlaces<T>(this T @this, object productPriceLevelValue)
			where T : DynamicEntity, ISalesDetailEntity
		{
			int result = -1;
			// An overridden product ignores the price level's quantity selling rule and falls
			// through to the attribute precision.
			if (@this.TryGetValue("isproductoverridden", out object isOverridden) && true.Equals(isOverridden)) {
				// do not use precision overridden by product price level config
			} else if (productPriceLevelValue is ProductPriceLevel ppl) { // can be null
				// Quantity selling codes other than these two leave the result at -1, so the
				// attribute precision is used.
				switch (ppl.QuantitySellingCode) {
					case ProductPriceLevelQuantitySelling.Whole:
						result = 0;
						break;
					case ProductPriceLevelQuantitySelling.WholeAndFractional:
						result = ppl.ProductQuantityDecimal ?? 0;
						break;
				}
			}

			// -1 marks that no price level rule applied; it is returned as is only when the entity
			// has no "quantity" attribute metadata.
			if (result < 0) {
				var metaProperty = @this.Meta["quantity"];
				if (metaProperty != null)
					result = metaProperty.Precision;
			}

			return result;
		}

		/// <summary>
		/// Number of decimal places of detail's quantity.
		/// </summary>
		/// <typeparam name="T">Type of object.</typeparam>
		/// <param name="this">Our item.</param>
		/// <returns>Value between -1 and infinity.</returns>
		public static int GetQuantityDecimalPlaces<T>(this T @this)
			where T : DynamicEntity, ISalesDetailEntity
		{
			return @this.GetQuantityDecimalPlaces(@this.ProductPriceLevel);
		}
	}
}
