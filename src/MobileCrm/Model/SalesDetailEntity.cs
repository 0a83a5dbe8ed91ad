using System;
using System.Collections.Generic;
using System.Linq;
using MobileCrm.Data;

namespace MobileCrm.Model
{
	/// <summary>
	/// Shared pricing of sales lines (opportunity products, quote, order and invoice details, deal
	/// lines, work order products): price from the product price level, whole-quantity selling,
	/// volume and manual discounts, extended amount; and creation of new lines.
	/// </summary>
	public static class SalesDetailEntity
	{
		/// <summary>
		/// The product's name, or the description of a write-in product.
		/// </summary>
		public static string MakePrimaryName<T>(this T @this) where T : DynamicEntity, ISalesDetailEntity
		{
			var product = @this.ProductId;
			return product != null ? product.PrimaryName : @this.TryGetValue<string>("productdescription");
		}

		/// <summary>
		/// A line can be edited as long as its parent sales document can.
		/// </summary>
		public static bool CheckIsEditable<T>(this T @this) where T : DynamicEntity, ISalesDetailEntity
		{
			var parent = @this.TryGetValue<IReference>(@this.ParentLookupName) as DynamicEntity;
			return parent == null || parent.IsEditable;
		}

		/// <summary>
		/// Keeps the line's prices and amount in step with a changed property (not while ChangeLock
		/// is set, nor before the line belongs to a parent).
		/// </summary>
		public static void HandlePropertyChanged<T>(this T @this, string propertyName) where T : DynamicEntity, ISalesDetailEntity
		{
			if (@this.TryGetValue<IReference>(@this.ParentLookupName) == null || @this.ChangeLock)
				return;

			switch (propertyName)
			{
				case "uomid":
					var uom = @this.UoMId;
					var priceLevel = uom == null || @this.PriceLevels == null ? null : @this.PriceLevels.FirstOrDefault(p => p.UoMId != null && p.UoMId.Id == uom.Id);
					if (priceLevel != null && priceLevel != @this.ProductPriceLevel)
						@this.ProductPriceLevel = priceLevel;
					break;
				case "ispriceoverridden":
					if (!@this.TryGetValue<bool?>("ispriceoverridden").GetValueOrDefault() && @this.ProductPriceLevel != null)
						@this.PricePerUnit = @this.ProductPriceLevel.UnitPrice;
					UpdateExtendedAmount(@this);
					break;
				case "priceperunit":
					UpdateVolumeDiscount(@this);
					UpdateExtendedAmount(@this);
					break;
				case "quantity":
					UpdateQuantity(@this);
					UpdateVolumeDiscount(@this);
					UpdateExtendedAmount(@this);
					break;
				case "manualdiscountamount":
				case "tax":
					UpdateExtendedAmount(@this);
					break;
			}
		}

		/// <summary>
		/// Stores the price level and, with recalculate, takes its unit price (unless the price is
		/// overridden), unit and currency and recalculates quantity, discount and amount.
		/// </summary>
		public static void SetProductPriceLevel<T>(this T @this, ProductPriceLevel value, bool recalculate) where T : DynamicEntity, ISalesDetailEntity
		{
			@this.InternalSetProductPriceLevel(value);
			if (!recalculate)
				return;

			@this.ChangeLock = true;
			try
			{
				if (!@this.TryGetValue<bool?>("ispriceoverridden").GetValueOrDefault())
					@this.PricePerUnit = value.UnitPrice;
				@this.UoMId = value.UoMId;
				@this.TransactionCurrencyId = value.TransactionCurrencyId;
				UpdateQuantity(@this);
				UpdateVolumeDiscount(@this);
			}
			finally
			{
				@this.ChangeLock = false;
			}
			UpdateExtendedAmount(@this);
			@this.OnPropertyChanged("ProductPriceLevel");
		}

		/// <summary>
		/// A price level that sells whole units only truncates the quantity (2.7 becomes 2).
		/// </summary>
		public static void UpdateQuantity(ISalesDetailEntity @this)
		{
			var priceLevel = @this.ProductPriceLevel;
			if (priceLevel != null && @this.Quantity.HasValue && priceLevel.QuantitySellingCode == ProductPriceLevelQuantitySelling.Whole)
			{
				decimal quantity = @this.Quantity.Value;
				decimal whole = decimal.Truncate(quantity);
				if (quantity != whole)
					@this.Quantity = whole;
			}
		}

		/// <summary>
		/// The volume discount per unit of the price level for the quantity (null without one).
		/// </summary>
		public static void UpdateVolumeDiscount<T>(T @this) where T : DynamicEntity, ISalesDetailEntity
		{
			decimal? volumeDiscount = null;
			var priceLevel = @this.ProductPriceLevel;
			if (priceLevel != null && @this.Quantity.HasValue)
				volumeDiscount = priceLevel.CalculateVolumeDiscount(@this.Quantity.Value, @this.PricePerUnit);
			@this.TrySetValue("volumediscountamount", volumeDiscount);
		}

		/// <summary>
		/// Extended amount = rounded net amount + tax.
		/// </summary>
		public static void UpdateExtendedAmount<T>(this T @this) where T : DynamicEntity, ISalesDetailEntity
		{
			@this.ExtendedAmount = CalculateAmount(@this) + (@this.TryGetValue<decimal?>("tax") ?? 0);
		}

		/// <summary>
		/// Price per unit times quantity.
		/// </summary>
		public static decimal CalculateRawAmount<T>(this T @this) where T : DynamicEntity, ISalesDetailEntity
		{
			return @this.PricePerUnit.GetValueOrDefault() * @this.Quantity.GetValueOrDefault();
		}

		/// <summary>
		/// Volume discount for the quantity plus the manual discount; with the price-per-unit
		/// method the manual discount is per unit too.
		/// </summary>
		public static decimal CalculateDiscount<T>(this T @this) where T : DynamicEntity, ISalesDetailEntity
		{
			decimal quantity = @this.Quantity.GetValueOrDefault();
			decimal manualDiscount = @this.TryGetValue<decimal?>("manualdiscountamount").GetValueOrDefault();
			if (Configuration.Instance.Settings.DiscountCalculationMethod == (int)MobileCrm.Configuration.DiscountCalculationMethodEnum.PricePerUnit)
				manualDiscount *= quantity;
			return @this.TryGetValue<decimal?>("volumediscountamount").GetValueOrDefault() * quantity + manualDiscount;
		}

		/// <summary>
		/// The rounded net amount of the line: raw amount less its discounts.
		/// </summary>
		public static decimal CalculateAmount<T>(T @this) where T : DynamicEntity, ISalesDetailEntity
		{
			return CurrencyManager.Round(CalculateRawAmount(@this) - CalculateDiscount(@this));
		}

		public static decimal Round(this decimal amount)
		{
			return CurrencyManager.Round(amount);
		}

		/// <summary>
		/// The product's price levels changed: the line takes the one of its unit (else the first).
		/// </summary>
		public static void UpdateProductPriceList<T>(this T @this, List<ProductPriceLevel> priceLevels) where T : DynamicEntity, ISalesDetailEntity
		{
			@this.PriceLevels = priceLevels;
			var uom = @this.UoMId;
			@this.ProductPriceLevel = priceLevels.FirstOrDefault(p => uom != null && p.UoMId != null && p.UoMId.Id == uom.Id) ?? priceLevels.First();
		}

		/// <summary>
		/// A new line of master for the product of priceLevels (its price level in unit uomId, else
		/// the first one).
		/// </summary>
		public static TChild CreateNew<TChild>(this ISalesEntity<TChild> master, List<ProductPriceLevel> priceLevels, decimal quantity,
			IReference uomId = null, decimal? manualDiscountAmount = null)
			where TChild : DynamicEntity, ISalesDetailEntity
		{
			var item = CreateLine(master);
			item.ChangeLock = true;
			item.ProductId = priceLevels[0].ProductId;
			item.Quantity = quantity;
			item.TrySetValue("manualdiscountamount", manualDiscountAmount);
			item.PriceLevels = priceLevels;
			item.ChangeLock = false;
			item.ProductPriceLevel = priceLevels.FirstOrDefault(p => uomId != null && p.UoMId != null && p.UoMId.Id == uomId.Id) ?? priceLevels[0];
			return item;
		}

		/// <summary>
		/// A new write-in line of master (a product that is not in the catalog) with its own price.
		/// </summary>
		public static TChild CreateNewWriteIn<TChild>(this ISalesEntity<TChild> master, string description, decimal quantity, decimal? price = null)
			where TChild : DynamicEntity, ISalesDetailEntity
		{
			var item = CreateLine(master);
			item.ChangeLock = true;
			item.TrySetValue("isproductoverridden", true);
			item.TrySetValue("ispriceoverridden", true);
			item.TrySetValue("productdescription", description);
			item.Quantity = quantity;
			item.PricePerUnit = price;
			item.ChangeLock = false;
			item.UpdateExtendedAmount();
			return item;
		}

		static TChild CreateLine<TChild>(ISalesEntity<TChild> master) where TChild : DynamicEntity, ISalesDetailEntity
		{
			var item = DynamicEntity.CreateNew<TChild>();
			object currency;
			if (master.TryGetValue("transactioncurrencyid", out currency))
				item.TransactionCurrencyId = currency as IReference;
			item.TrySetValue(item.ParentLookupName, master);
			item.IsOnline = master.IsOnline;
			return item;
		}

		/// <summary>
		/// A new sales document of type TTarget made from source: the header properties both
		/// entities have (not the key, state, status, owner and audit fields), a link back to the
		/// source where the target has one, and copies of its lines.
		/// </summary>
		public static TTarget ConvertTo<TTarget, TTargetDetail, TSourceDetail>(ISalesEntity<TSourceDetail> source)
			where TTarget : DynamicEntity, ISalesEntity<TTargetDetail>
			where TTargetDetail : DynamicEntity, ISalesDetailEntity
			where TSourceDetail : DynamicEntity, ISalesDetailEntity
		{
			var from = (DynamicEntity)source;
			var target = DynamicEntity.CreateNew<TTarget>();
			CopyProperties(from, target);
			if (target.Meta[from.EntityName + "id"] != null)
				target.TrySetValue(from.EntityName + "id", from);
			target.IsOnline = from.IsOnline;

			var lines = target.DetailCollection;
			lines.RaiseListChangedEvents = false;
			foreach (var line in source.DetailCollection)
			{
				var item = CreateLine(target);
				item.ChangeLock = true;
				CopyProperties(line, item);
				item.TrySetValue(item.ParentLookupName, target);
				item.PriceLevels = line.PriceLevels;
				item.InternalSetProductPriceLevel(line.ProductPriceLevel);
				item.ChangeLock = false;
				lines.Add(item);
			}
			lines.RaiseListChangedEvents = true;
			lines.OnListReset();
			return target;
		}

		static readonly string[] NotCopied = { "statecode", "statuscode", "ownerid", "createdon", "createdby", "modifiedon", "modifiedby", "versionnumber" };

		static void CopyProperties(DynamicEntity from, DynamicEntity to)
		{
			var toMeta = to.Meta;
			foreach (var prop in from.Meta.Properties)
			{
				if (prop.Name == from.Meta.PrimaryKeyName || prop.Name == toMeta.PrimaryKeyName || NotCopied.Contains(prop.Name) || toMeta[prop.Name] == null)
					continue;
				object value;
				if (from.TryGetValue(prop.Name, out value) && value != null)
					to.TrySetValue(prop.Name, value);
			}
		}
	}
}
