/*
 * Loads the items of a price list for a set of products and works out each item's unit price and
 * volume discount. CreateRepository builds a fetch that joins the product under alias "p" and the
 * item's unit and its base unit under "u1" and "u2". PrvLoad runs that fetch for all products at
 * once, then once per product that returned nothing, using a second filter. It then resolves each
 * unit's size in base units and attaches discount lists that are shared per discount type.
 * InternalLoad chooses between local and service-based fetch and unit functions, and Load wraps
 * the service path in a request queued on OnlineRepository. UnitPrice is computed and cached on
 * first read, so PrvLoad must set UnitQuantity before anything reads UnitPrice.
 */
namespace MobileCrm.Model {
    using MobileCrm.Data;
    using MobileCrm.Data.FetchXml;
    using MobileCrm.Data.Online;
    using MobileCrm.Data.WebService;
    using MobileCrm.UI;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;

    public class ProductPriceLevel : DynamicEntity {
        /// <summary>
        /// Cache for UnitPrice: null until the first read, then kept, so later changes to Amount,
        /// Percentage or UnitQuantity do not change the cached value.
        /// </summary>
        private decimal? m_unitPrice = null;

        public override string PrimaryName {
            get { return UoMId?.PrimaryName ?? "(unknown unit)"; }
        }

        /// <summary>
        /// Fetches every productpricelevel attribute for the given price list. The inner join to
        /// product drops items without a matching product, and the outer unit joins keep rows that
        /// have no unit.
        /// </summary>
        public static DynamicRepository CreateRepository(IReference priceLevelId) {
            MetaEntity product = Metadata.Entities["product"];
            MetaEntity uom = Metadata.Entities["uom"];

            Fetch fetch = new Fetch(Metadata.Entities["productpricelevel"]);
            fetch.Entity.AddAttributes();
            fetch.Entity.Filter.Where("pricelevelid", priceLevelId.Id);

            LinkEntity link = fetch.Entity.AddLink("product", product.PrimaryKeyName, "productid", "inner");
            link.AddAttribute("price");
            link.AddAttribute("standardcost");
            link.AddAttribute("currentcost");
            link.AddAttribute("quantitydecimal");
            link.AddAttribute("defaultuomid");
            link.AddAttribute("transactioncurrencyid");
            // The isservice column is requested only when product metadata defines it; ProductKind
            // uses TryGetValue, so a missing column reads as null.
            if (product["isservice"] != null)
                link.AddAttribute("isservice");
            link.Alias = "p";

            link = fetch.Entity.AddLink("uom", uom.PrimaryKeyName, "uomid", "outer");
            link.AddAttribute("quantity");
            link.Alias = "u1";
            // u2 hangs off u1, not the root, so it is the base unit of the item's unit. Its
            // baseuom tells PrvLoad whether the chain goes deeper than two levels.
            link = link.AddLink("uom", uom.PrimaryKeyName, "baseuom", "outer");
            link.AddAttribute("quantity");
            link.AddAttribute("baseuom");
            link.Alias = "u2";

            return new DynamicRepository(fetch, typeof(ProductPriceLevel));
        }

        /// <summary>
        /// CurrencyAmount returns Amount as stored, with no scaling or rounding. The other methods
        /// compute a price per base unit, multiply it by UnitQuantity and round. Markup example:
        /// standard cost 10 at 20% gives 10*120/100 = 12, and a unit of 6 gives 72 before rounding.
        /// Margin example: cost 30 at 25% gives 30*100/75 = 40.
        /// </summary>
        private decimal CalculateUnitPrice() {
            ProductPriceLevelPricingMethod method = PricingMethodCode;
            decimal pricePerUnit;
            if (method == ProductPriceLevelPricingMethod.CurrencyAmount) {
                pricePerUnit = (decimal)Amount;
            } else {
                // Percentage is cast before the method branches, so a null percentage throws for
                // every non-amount method, including an unknown one.
                decimal percentage = (decimal)Percentage;
                if (method == ProductPriceLevelPricingMethod.PercentOfList) {
                    pricePerUnit = ProductPrice * percentage / 100m;
                } else if (method == ProductPriceLevelPricingMethod.PercentMarkupCurrentCost) {
                    pricePerUnit = ProductCurrentCost * (100m + percentage) / 100m;
                } else if (method == ProductPriceLevelPricingMethod.PercentMarkupStandardCost) {
                    pricePerUnit = ProductStandardCost * (100m + percentage) / 100m;
                } else if (method == ProductPriceLevelPricingMethod.PercentMarginCurrentCost) {
                    // A margin of 100% or more would divide by zero or give a negative price, so
                    // it is rejected.
                    if (percentage >= 100m)
                        throw new InvalidOperationException($"Unexpected percentage value '{percentage}' for price method 'PercentMarginCurrentCost'.");
                    pricePerUnit = ProductCurrentCost * 100m / (100m - percentage);
                } else if (method == ProductPriceLevelPricingMethod.PercentMarginStandardCost) {
                    if (percentage >= 100m)
                        throw new InvalidOperationException($"Unexpected percentage value '{percentage}' for price method 'PercentMarginStandardCost'.");
                    pricePerUnit = ProductStandardCost * 100m / (100m - percentage);
                } else {
                    throw new InvalidOperationException($"Unknown price method '{PricingMethodCode}' in productpricelevel '{ProductPriceLevelId}'");
                }
                // When PrvLoad did not set a unit quantity, the price is taken for one base unit.
                pricePerUnit = CurrencyManager.Round(pricePerUnit * UnitQuantity.GetValueOrDefault(1m));
            }
            return pricePerUnit;
        }

        public decimal UnitPrice {
            get {
                if (m_unitPrice == null) {
                    m_unitPrice = CalculateUnitPrice();
                }
                return (decimal)m_unitPrice;
            }
        }

        /// <summary>
        /// The number of base units in the item's unit. PrvLoad sets it only for non-amount pricing
        /// methods.
        /// </summary>
        private decimal? UnitQuantity { get; set; }

        /// <summary>
        /// The same list object is shared by every item with the same discount type. PrvLoad fills
        /// it after assigning it, once the discount fetch has run.
        /// </summary>
        private List<Discount> VolumeDiscount { get; set; }

        /// <summary>
        /// Reads the joined product columns through alias "p". A null column throws on the decimal
        /// cast.
        /// </summary>
        private decimal ProductPrice {
            get { return (decimal)this["p.price"]; }
        }
        private decimal ProductStandardCost {
            get { return (decimal)this["p.standardcost"]; }
        }
        private decimal ProductCurrentCost {
            get { return (decimal)this["p.currentcost"]; }
        }

        public int? ProductQuantityDecimal {
            get { return (int?)this["p.quantitydecimal"]; }
        }

        public IReference ProductDefaultUnit {
            get { return TryGetValue<IReference>("p.defaultuomid"); }
        }

        public bool? ProductKind {
            get { return TryGetValue<bool?>("p.isservice"); }
        }

        /// <summary>
        /// Returns null when the item has no discount type, no discount range contains the
        /// quantity, or a percentage discount gets a null price. Bounds are inclusive, and the
        /// first matching range wins. An amount discount ignores pricePerUnit; a 10% discount on a
        /// price of 50 gives 5.
        /// </summary>
        public decimal? CalculateVolumeDiscount(decimal quantity, decimal? pricePerUnit) {
            if (TryGetValue<IReference>("discounttypeid") == null) {
                return null;
            }
            decimal? volumeDiscountValue = null;
            if (VolumeDiscount != null) {
                Discount discount = VolumeDiscount.FirstOrDefault(delegate (Discount d) {
                    return d.LowQuantity <= quantity && d.HighQuantity >= quantity;
                });
                if (discount != null) {
                    bool discountIsAmount = discount.IsAmountType;
                    if (discountIsAmount) {
                        volumeDiscountValue = (decimal)discount.Amount;
                    } else if (!discountIsAmount && pricePerUnit != null) {
                        volumeDiscountValue = (decimal)pricePerUnit * (decimal)discount.Percentage / 100m;
                    }
                }
            }
            return volumeDiscountValue;
        }

        /// <summary>
        /// Groups items by product id, keeping the input order within each list. Every item needs a
        /// non-null ProductId.
        /// </summary>
        public static Dictionary<Guid, List<ProductPriceLevel>> CreateMap(List<ProductPriceLevel> priceLevels) {
            Dictionary<Guid, List<ProductPriceLevel>> priceLevelMap = new Dictionary<Guid, List<ProductPriceLevel>>();
            foreach (ProductPriceLevel priceLevel in priceLevels) {
                if (!priceLevelMap.TryGetValue(priceLevel.ProductId.Id, out List<ProductPriceLevel> pricesForProduct)) {
                    priceLevelMap.Add(priceLevel.ProductId.Id, pricesForProduct = new List<ProductPriceLevel>());
                }
                pricesForProduct.Add(priceLevel);
            }
            return priceLevelMap;
        }

        /// <summary>
        /// Load ProductPriceLevel objects with calculated UnitPrice. 
        /// The resulting list of priceLevels contains at most one priceLevel for each product.
        /// Priority of priceLevels for one product in this order: DefaultUnit and BaseUnit, DefaultUnit, BaseUnit, any.
        /// </summary>
        public static IDisposable Load(bool online, IReference priceLevelId, List<IReference> products, Func<IDisposable> showWait, Action<List<ProductPriceLevel>, Exception> completed) {
            // showWait runs at once, while the request is built and before it is queued. The
            // callback hands over either the loaded list or the exception stored on the request.
            LoadProductPriceListRequest req = new LoadProductPriceListRequest() {
                Callback = delegate (object r) {
                    completed(((LoadProductPriceListRequest)r).PriceLevels, ((LoadProductPriceListRequest)r).Exception);
                },
                PriceLevelId = priceLevelId,
                Products = products,
                WaitWindow = showWait.Invoke(),
            };
            // The request itself is returned as the IDisposable handle for the caller.
            OnlineRepository.AddRequest(req, online);
            return req;
        }

        /// <summary>
        /// Load product price for a list of products. 
        /// </summary>
        public static List<ProductPriceLevel> InternalLoad(bool async, object context, IReference priceLevelId, List<IReference> products) {
            // With async set, context must be an ICrmService and all queries go to the service.
            // Otherwise they run against the local repository and units are read with LoadByPK.
            return !async
                ? PrvLoad(context, priceLevelId, products, ExecuteLocalFetch, GetAbsoluteUOMQuantity)
                : PrvLoad(context, priceLevelId, products, ExecuteFetchAsync, GetAbsoluteUOMQuantityAsync);
        }

        /// <summary>
        /// Builds a new repository around the given fetch so that a fetch other than repo.Fetch,
        /// such as the cloned discount fetch, is what actually runs. Native type and formatting
        /// come from repo.
        /// </summary>
        private static IEnumerable<DynamicEntity> ExecuteLocalFetch(object context, DynamicRepository repo, Fetch fetch) {
            return new DynamicRepository(fetch, repo.NativeType, repo.FormatValues).Execute<DynamicEntity>();
        }

        /// <summary>
        /// Multiplies the unit's quantity by its base unit's absolute quantity, recursively, until
        /// it reaches the schedule base unit or a unit with no base. For example, a box of 12 packs
        /// of 6 base units gives 72.
        /// </summary>
        private static decimal GetAbsoluteUOMQuantity(object context, Guid uomId) {
            UoM entity = LoadByPK<UoM>("uom", uomId);
            decimal absoluteQuantity = (decimal)entity.Quantity;
            if (!entity.IsScheduleBaseUoM && entity.BaseUoM != null) {
                absoluteQuantity *= GetAbsoluteUOMQuantity(context, entity.BaseUoM.Id);
            }
            return absoluteQuantity;
        }

        /// <summary>
        /// Results are produced lazily, one entity at a time, as the service rows are converted by
        /// LoadRequest.LoadOnline.
        /// </summary>
        private static IEnumerable<DynamicEntity> ExecuteFetchAsync(object context, DynamicRepository repo, Fetch fetch) {
            ICrmService service = (ICrmService)context;
            foreach (ServerEntity se in service.ExecuteFetch(fetch.Serialize(), false, 500, int.MaxValue, 0, repo.Properties.FindProperty, true)) {
                yield return LoadRequest.LoadOnline(service, repo, se);
            }
        }

        /// <summary>
        /// Joins up to ten levels of base units in a single query, so one call covers most unit
        /// chains. Only the deepest level also reads baseuom, and that feeds a recursive call when
        /// the chain goes on.
        /// </summary>
        private static decimal GetAbsoluteUOMQuantityAsync(object context, Guid uomId) {
            ICrmService service = (ICrmService)context;
            MetaEntity uom = Metadata.Entities["uom"];
            Fetch fetch = new Fetch(uom);
            fetch.Entity.Filter.Where(uom.PrimaryKeyName, uomId);
            fetch.Entity.AddAttribute("quantity");

            const int maxLevel = 10;
            LinkEntity link = null;
            for (int i = 0; i < maxLevel; i++) {
                // Each link joins the base unit of the previous level. Each "uN.quantity" is
                // read as a factor in the product below.
                link = link == null
                    ? fetch.Entity.AddLink("uom", uom.PrimaryKeyName, "baseuom", "outer")
                    : link.AddLink("uom", uom.PrimaryKeyName, "baseuom", "outer");
                link.AddAttribute("quantity");
                if (i == maxLevel - 1) {
                    link.AddAttribute("baseuom");
                }
                // Aliases here run from u0 to u9 and belong only to this fetch, separate from u1
                // and u2 in CreateRepository.
                link.Alias = "u" + i.ToString();
            }

            // Stays 1 when the query returns no row.
            decimal absoluteQuantity = 1m;
            // The property resolver matches by name suffix, so aliased columns such as
            // "u3.quantity" resolve to the quantity property.
            foreach (ServerEntity se in service.ExecuteFetch(fetch.Serialize(), false, 500, int.MaxValue, 0, delegate (string s) { return uom.Properties.FirstOrDefault((m => s.EndsWith(m.Name, StringComparison.Ordinal))); }, false)) {
                absoluteQuantity = (decimal)se["quantity"];
                for (int i = 0; i < maxLevel; i++) {
                    // Outer joins past the end of the chain give null quantities, which are
                    // skipped. For example, a unit of 12 with u0 at 6 and the rest null gives 72.
                    if (se.TryGetValue("u" + i.ToString() + ".quantity", out object quantity) && quantity != null) {
                        absoluteQuantity *= (decimal)quantity;
                        // Recurses only when the tenth level still has a base unit.
                        if (i == maxLevel - 1 && se.TryGetValue("u" + i.ToString() + ".baseuom", out object baseUomId) && baseUomId != null) {
                            absoluteQuantity *= GetAbsoluteUOMQuantityAsync(context, (Guid)baseUomId);
                        }
                    }
                }
            }
            return absoluteQuantity;
        }

        private static List<ProductPriceLevel> PrvLoad(object context, IReference priceLevelId, List<IReference> products, Func<object, DynamicRepository, Fetch, IEnumerable<DynamicEntity>> executeFetch, Func<object, Guid, decimal> calculateAbsoluteUnitQuantity) {
            List<ProductPriceLevel> loadedPriceLevels = new List<ProductPriceLevel>();

            DynamicRepository repo = CreateRepository(priceLevelId);
            Fetch fetch = repo.Fetch;

            // The product filter uses distinct ids. productsAtOnce is the number of values in the
            // condition, or 1 when it has none.
            Condition productCondition = fetch.Entity.Filter.In("productid", products.Select(p => p.Id).Distinct(), false);
            int productsAtOnce = productCondition.Values?.Count ?? 1;
            Dictionary<Guid, bool> loadedProducts = new Dictionary<Guid, bool>(products.Count);

            foreach (ProductPriceLevel priceLevel in executeFetch(context, repo, fetch)) {
                IReference p = priceLevel.ProductId;
                if (p != null) {
                    // Records that this product returned at least one row, and replaces the loaded
                    // reference with the caller's own reference object.
                    loadedProducts[p.Id] = true;
                    priceLevel.ProductId = products.FirstOrDefault(x => x.Id == p.Id);
                }
                loadedPriceLevels.Add(priceLevel);
            }

            // If fewer distinct products came back than were asked for, the price-list filter is
            // cleared and each missing product is fetched alone. For example, 5 requested and 3
            // found means 2 more queries.
            if (productsAtOnce > loadedProducts.Count) {
                fetch.Entity.Filter.Conditions.Clear();
                MetaEntity priceList = Metadata.Entities["pricelevel"];
                MetaEntity product = Metadata.Entities["product"];
                Condition directLevel = fetch.Entity.Filter.Where("productid", null);
                // The item's price list is joined to the product's own pricelevelid, so a missing
                // product falls back to items in the price list that the product references.
                Condition masterLevel = fetch.Entity.AddLink("pricelevel", priceList.PrimaryKeyName, "pricelevelid", "inner").AddLink("product", "pricelevelid", priceList.PrimaryKeyName, "inner").Filter.Where(product.PrimaryKeyName, null);
                foreach (IReference pref in products) {
                    Guid id = pref.Id;
                    if (!loadedProducts.ContainsKey(id)) {
                        // Both conditions are reused by changing Value. Each result is enumerated
                        // in full before the next change, which matters because ExecuteFetchAsync
                        // serializes the fetch lazily.
                        directLevel.Value = id;
                        masterLevel.Value = id;
                        foreach (ProductPriceLevel p in executeFetch(context, repo, fetch)) {
                            loadedPriceLevels.Add(p);
                        }
                    }
                }
            }

            // Holds one list per discount type. The list is shared by reference, so filling it
            // later fills VolumeDiscount on every item of that type.
            Dictionary<Guid, List<Discount>> discounts = new Dictionary<Guid, List<Discount>>();
            foreach (ProductPriceLevel priceLevel in loadedPriceLevels) {
                IReference discountType = priceLevel.TryGetValue<IReference>("discounttypeid");
                if (discountType != null) {
                    if (!discounts.TryGetValue(discountType.Id, out List<Discount> discountsOfType)) {
                        discounts.Add(discountType.Id, discountsOfType = new List<Discount>());
                    }
                    priceLevel.VolumeDiscount = discountsOfType;
                }

                // UnitQuantity is the item unit's quantity times its base unit's quantity,
                // extended by the rest of the chain. For example, u1 = 12 and u2 = 6 with no
                // further base gives 72. A null u1.quantity throws on the cast.
                if (priceLevel.PricingMethodCode != ProductPriceLevelPricingMethod.CurrencyAmount) {
                    decimal quantity = (decimal)priceLevel["u1.quantity"];
                    decimal? u2quantity = (decimal?)priceLevel["u2.quantity"];
                    if (u2quantity != null) {
                        quantity *= (decimal)u2quantity;
                    }
                    // A non-null u2.baseuom means the chain goes past two levels, and the resolver
                    // is asked for the absolute quantity of the remainder.
                    IReference baseUom = (IReference)priceLevel["u2.baseuom"];
                    if (baseUom != null) {
                        quantity *= calculateAbsoluteUnitQuantity(context, baseUom.Id);
                    }
                    priceLevel.UnitQuantity = quantity;
                }
            }

            // One query loads the discounts for all types, and each discount is appended to its
            // type's shared list.
            if (discounts.Count > 0) {
                DynamicRepository discountRepo = DynamicRepository.GetInstance("discount", typeof(Discount));
                Fetch discountFetch = discountRepo.Fetch.Clone();
                discountFetch.Entity.Filter.In("discounttypeid", discounts.Keys, false);
                foreach (Discount discount in executeFetch(context, discountRepo, discountFetch)) {
                    discounts[discount.DiscountTypeId.Id].Add(discount);
                }
            }

            return loadedPriceLevels;
        }

        /// <summary>
        /// Hidden from editors. It sets the entity name that the string-keyed accessors below rely
        /// on.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public ProductPriceLevel() : base("productpricelevel") { }
        public decimal? Amount { get { return ((decimal?)this["amount"]); } set { this["amount"] = value; } }
        public DateTime? CreatedOn { get { return ((DateTime?)this["createdon"]); } set { this["createdon"] = value; } }
        public IReference DiscountTypeId { get { return ((IReference)this["discounttypeid"]); } set { this["discounttypeid"] = value; } }
        public DateTime? ModifiedOn { get { return ((DateTime?)this["modifiedon"]); } set { this["modifiedon"] = value; } }
        public decimal? Percentage { get { return ((decimal?)this["percentage"]); } set { this["percentage"] = value; } }
        public IReference PriceLevelId { get { return ((IReference)this["pricelevelid"]); } set { this["pricelevelid"] = value; } }
        /// <summary>
        /// Stored as an integer and cast to the enum; a null value throws.
        /// </summary>
        public ProductPriceLevelPricingMethod PricingMethodCode { get { return (ProductPriceLevelPricingMethod)(int)this["pricingmethodcode"]; } set { this["pricingmethodcode"] = value; } }
        public IReference ProductId { get { return ((IReference)this["productid"]); } set { this["productid"] = value; } }
        public Guid ProductPriceLevelId { get { return ((Guid)this["productpricelevelid"]); } set { this["productpricelevelid"] = value; } }
        public ProductPriceLevelQuantitySelling QuantitySellingCode { get { return (ProductPriceLevelQuantitySelling)(int)this["quantitysellingcode"]; } set { this["quantitysellingcode"] = value; } }
        public decimal? RoundingOptionAmount { get { return ((decimal?)this["roundingoptionamount"]); } set { this["roundingoptionamount"] = value; } }
        public ProductPriceLevelRoundingOption RoundingOptionCode { get { return (ProductPriceLevelRoundingOption)(int)this["roundingoptioncode"]; } set { this["roundingoptioncode"] = value; } }
        public ProductPriceLevelRoundingPolicy RoundingPolicyCode { get { return (ProductPriceLevelRoundingPolicy)(int)this["roundingpolicycode"]; } set { this["roundingpolicycode"] = value; } }
        public IReference TransactionCurrencyId { get { return ((IReference)this["transactioncurrencyid"]); } set { this["transactioncurrencyid"] = value; } }
        public IReference UoMId { get { return ((IReference)this["uomid"]); } set { this["uomid"] = value; } }

        /// <summary>
        /// Runs the service-based load through InternalLoad on the service passed to Execute.
        /// PriceLevels then holds the result for the callback set in Load.
        /// </summary>
        private class LoadProductPriceListRequest : LoadRequest {
            public IReference PriceLevelId { get; set; }
            public List<IReference> Products { get; set; }
            public List<ProductPriceLevel> PriceLevels { get; set; }

            public override void Execute(ICrmService service) {
                PriceLevels = InternalLoad(true, service, PriceLevelId, Products);
            }

            /// <summary>
            /// Returns a fixed name and ignores withDetails.
            /// </summary>
            public string AsText(bool withDetails) {
                return "LoadProductPriceListRequest";
            }
        }

    }
}
