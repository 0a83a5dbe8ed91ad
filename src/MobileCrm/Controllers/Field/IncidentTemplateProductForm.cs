/*
 * Drives the edit form of a case template product line. New records get a default quantity of 1
 * before the base form loads. As fields change, the form swaps which items are shown: the product
 * lookup or a free-text description, and quantity or duration for services. It also copies the
 * chosen product's name and price, and mirrors duration into quantity. Values are reset only once
 * the form is loaded, so opening an existing record changes only what is visible.
 */
using System.Collections.Generic;
using MobileCrm.Data;
using MobileCrm.UI;
using MobileCrm.UI.Controllers;
using Renvaren.UI;

namespace MobileCrm.Controllers.Field
{
    /// <summary>
    /// Controls editing of Case Template Product records.
    /// </summary>
    [View("IncidentTemplateProductForm")]
    public class IncidentTemplateProductForm : DynamicEntityForm
    {
        protected override void Load(Dictionary<string, object> options)
        {
            var entity = EntityInstance;

            if (entity.IsNew)
            {
                // init quantity
                var quantity = entity.TryGetValue<decimal?>("quantity");
                // Only a missing quantity is filled, so a value already on the record is kept. It
                // is set before base.Load so the loaded form shows it.
                if (!quantity.HasValue)
                {
                    entity.TrySetValue("quantity", 1m);
                }
            }

            base.Load(options);
        }

        protected override void OnDetailViewItemChanged(IDetailItem item)
        {
            base.OnDetailViewItemChanged(item);

            switch (item.Name)
            {
                case "isproductoverridden":
                    // Before load completes only visibility is adjusted; afterwards the item that
                    // becomes hidden is also reset.
                    SetupProductItems(IsLoaded);
                    break;
                case "productid":
                    if (IsLoaded)
                    {
                        var product = item.Value as IReference;
                        // A cleared lookup writes an empty description rather than null.
                        EntityInstance.TrySetValue("productdescription", product != null ? product.PrimaryName : string.Empty);

                        // set price
                        var productEntity = product as DynamicEntity;
                        if (productEntity != null)
                        {
                            // Only a full product entity carries prices. price is used when set,
                            // else currentcost, and with both missing priceperunit becomes null. A
                            // bare reference leaves the price untouched.
                            var price = productEntity.TryGetValue<decimal?>("price") ?? productEntity.TryGetValue<decimal?>("currentcost");
                            EntityInstance.TrySetValue("priceperunit", price);
                        }
                    }
                    break;
                case "isservice":
                    SetupQuantityItems(IsLoaded);
                    if (IsLoaded)
                    {
                        // After load, switching between service and product clears the chosen
                        // product.
                        EntityInstance.TrySetValue("productid", null);
                    }
                    break;
                case "duration":
                    // sync quantity with duration for services
                    if (IsLoaded)
                    {
                        object duration;
                        if (EntityInstance.TryGetValue("duration", out duration))
                        {
                            // After load, the raw duration value is copied into quantity whenever
                            // the record holds a duration.
                            EntityInstance.TrySetValue("quantity", duration);
                        }
                    }
                    break;
            }
        }

        private void SetupProductItems(bool resetValues)
        {
            bool isOverridden = EntityInstance.TryGetValue<bool?>("isproductoverridden").GetValueOrDefault();

            // Only the first detail view is adjusted, and an item missing from it is skipped.
            var item = DetailViews[0]["productid"];
            if (item != null)
            {
                item.IsVisible = !isOverridden;
                ResetErrorMessage(item);
                // When overridden, the lookup is hidden and, if resetting, cleared. Otherwise the
                // description is hidden and, if resetting, set to an empty string.
                if (resetValues && isOverridden)
                {
                    item.Value = null;
                }
            }

            item = DetailViews[0]["productdescription"];
            if (item != null)
            {
                item.IsVisible = isOverridden;
                ResetErrorMessage(item);
                if (resetValues && !isOverridden)
                {
                    item.Value = string.Empty;
                }
            }
        }

        private void SetupQuantityItems(bool resetValues)
        {
            bool isService = EntityInstance.TryGetValue<bool?>("isservice").GetValueOrDefault();

            var item = DetailViews[0]["quantity"];
            if (item != null)
            {
                item.IsVisible = !isService;
                ResetErrorMessage(item);
                if (resetValues && !isService)
                {
                    // Reset defaults go to the item being shown: quantity 1 for products, duration
                    // 60 for services. The hidden item keeps its value.
                    item.Value = 1;
                }
            }

            item = DetailViews[0]["duration"];
            if (item != null)
            {
                item.IsVisible = isService;
                ResetErrorMessage(item);
                if (resetValues && isService)
                {
                    item.Value = 60;
                }
            }
        }

        private static void ResetErrorMessage(IDetailItem item)
        {
            // Must run after IsVisible is set. A visible item has validation switched on and its
            // error recomputed with the empty-value check, while a hidden item has its error
            // cleared.
            if (item.IsVisible) // reset error message
            {
                item.Validate = true;
                DetailViewController.UpdateItemError(item, DetailViewController.IsItemEmpty);
            }
            else
            {
                item.ErrorMessage = null;
            }
        }
    }
}
