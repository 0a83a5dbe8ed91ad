/*
 * Product list of a work order. Each newly added product gets estimated values copied from its
 * current values and an isservice flag taken from its price level product kind. The product lookup
 * is narrowed to services or non-services when the list's configured fetch filters on isservice.
 */
using System;
using System.Collections.Generic;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using Renvaren.Data;
using MobileCrm.UI;
using MobileCrm.Model;
using MobileCrm.Controllers.Sales;

namespace MobileCrm.Controllers.Field
{
  /// <summary>
  /// List of products of a work order.
  /// </summary>
  public class WorkOrderProductList : MobileCrm.Controllers.Sales.SalesDetailEntityList<WorkOrder, WorkOrderProduct>
  {
    public override void Initialize(string entityName)
    {
      base.Initialize(entityName);
      // Edit buttons are turned off for this list.
      HasEditButtons = false;
    }

    protected override void OnItemAdded(ISalesDetailEntity item, bool isPriceOverridden)
    {
      // Estimated values are copied only after the base call, which sets the price per unit.
      base.OnItemAdded(item, isPriceOverridden);

      // After item is added to Ui, the PricePerUnit appears.

      WorkOrderProduct workOrderProduct = (WorkOrderProduct)item;

      workOrderProduct.EstimatedQuantity = workOrderProduct.Quantity;
      // A manually overridden price is carried into the estimated price fields, which are marked
      // as overridden too.
      if (workOrderProduct.TryGetValue<bool>("ispriceoverridden"))
      {
        workOrderProduct.TrySetValue("estimatedispriceoverridden", true);
        workOrderProduct.TrySetValue("estimatedpriceperunit", workOrderProduct.PricePerUnit);
      }

      ProductPriceLevel productPriceLevel = workOrderProduct.ProductPriceLevel;
      if (productPriceLevel != null)
      {
        // isservice is left unchanged when the product kind is unknown.
        if (productPriceLevel.ProductKind != null)
        {
          workOrderProduct.TrySetValue("isservice", productPriceLevel.ProductKind);
        }
      }
    }

    /// <summary>
    /// If the list fetch has an isservice condition at any depth, the lookup gets an extra product
    /// filter with the same value, XML-encoded because it is embedded in the XML; otherwise the
    /// configured lookup views are used.
    /// </summary>
    protected override string GetProductLookupViews()
    {
      Filter filter = Fetch.Deserialize(m_repositoryConfig).Entity.Filter;
      var isService = GetConditionValue(filter, "isservice");
      if (isService != null)
      {
        Fetch fetch = new Fetch("product");
        fetch.Entity.Filter.Where("isservice", isService);
        var extra = HttpUtility.XmlEncode(fetch.Serialize());
        return "<extra><filter entity='product'>" + extra + "</filter></extra>";
      }
      return LookupViewsConfiguration;
    }

    /// <summary>
    /// Depth-first search that returns the first match. Conditions at one level are checked before
    /// nested filters. A condition whose value is null is treated as absent, and the search goes
    /// on.
    /// </summary>
    private static object GetConditionValue(Filter filter, string attributeName)
    {
      if (filter.Conditions != null)
      {
        foreach (Condition condition in filter.Conditions)
        {
          if (condition.Attribute == attributeName)
          {
            return condition.Value;
          }
        }
      }
      if (filter.Filters != null)
      {
        foreach (Filter filter1 in filter.Filters)
        {
          object conditionValue = GetConditionValue(filter1, attributeName);
          if (conditionValue != null)
          {
            return conditionValue;
          }
        }
      }
      return null;
    }
  }
}
