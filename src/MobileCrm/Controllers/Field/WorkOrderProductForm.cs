/*
 * Detail form for a work order product whose items depend on the entity's flags. On load and on
 * item changes it decides which pricing fields are editable. It shows only one of two pricing
 * sections, the used one or the estimated one, according to isused. It also shows exactly one
 * quantity or duration field, chosen by isused and isservice.
 */
using System;
using System.Collections.Generic;
using MobileCrm.Data;
using MobileCrm.UI;
using Renvaren.UI;

namespace MobileCrm.Controllers.Field
{
  /// <summary>
  /// Form for viewing and editing WorkOrderProduct entity.
  /// </summary>
  public class WorkOrderProductForm : MobileCrm.Controllers.Sales.SalesEntityDetailForm<WorkOrder, WorkOrderProduct>
  {
    protected override void Initialize()
    {
      base.Initialize();
      
      DirectEdit = false;
    }

    protected override void Load(Dictionary<string, object> options)
    {
      // The flag is read before the base load; when isproductoverridden is true,
      // estimatedispriceoverridden is hidden and disabled and isservice is shown.
      bool isPriceOverridden = Entity.TryGetValue("isproductoverridden", out object value) && true.Equals(value);

      base.Load(options);

      TryShowItem("estimatedispriceoverridden", !isPriceOverridden);
      TryShowItem("isservice", isPriceOverridden);
      
      TryEnableItem("estimatedispriceoverridden", !isPriceOverridden);
      // Without an estimatedispriceoverridden item the user cannot unlock the estimated price, so
      // that field stays disabled.
      if (DetailViews[0]["estimatedispriceoverridden"] == null)
      {
        TryEnableItem("estimatedpriceperunit", false);
      }

      ShowPricingGroup();
    }

    protected override void OnDetailViewItemChanged(IDetailItem item)
    {
      string name = item.Name;
      switch (name)
      {
        case "estimatedispriceoverridden":
          {
            // The estimated price is editable only while the entity is editable and the override
            // box is checked.
            bool isPriceEditable = Entity.IsEditable && true.Equals(item.Value);
            TryEnableItem("estimatedpriceperunit", isPriceEditable);
          }
          break;
        case "estimatedvolumediscountamount":
          item.IsVisible = item.Value != null && !decimal.Zero.Equals(item.Value);
          break;
        case "isused":
          // Load calls ShowPricingGroup itself, so changes raised during loading are ignored here.
          if (IsLoaded)
          {
            ShowPricingGroup();
          }
          break;
        case "isservice":
          SetupQuantityItems();
          break;
      }
      base.OnDetailViewItemChanged(item);
    }

    /// <summary>
    /// The detail view is walked from the first section marker to the end. Items after "-USED"
    /// count as the used section until "-ESTIMATED" appears. An item is visible only when its
    /// section matches isused. For example, with isused true, used items show and estimated items
    /// hide. Items before the first marker keep their visibility, and nothing is hidden unless both
    /// markers exist. Volume discount items are also hidden when their value is zero or null.
    /// </summary>
    private void ShowPricingGroup()
    {
      IDetailView detailView = DetailViews[0];
      int usedIndex = DetailViews[0].IndexOf("-USED");
      int estimatedIndex = DetailViews[0].IndexOf("-ESTIMATED");
      
      if (usedIndex >= 0 && estimatedIndex >= 0)
      {
        // find field view and use the first to hide.
        var startAt = usedIndex < estimatedIndex ? usedIndex : estimatedIndex;
        bool isUsed = EntityInstance.TryGetValue<bool?>("isused") ?? false;
        bool inUsedSection = false;
       
        for (int i = startAt; i < detailView.Count; i++)
        {
          IDetailItem detailItem = detailView[i];
          string key = detailItem.Name;
          if (key == "-USED")
          {
            inUsedSection = true;
          }
          else if (key == "-ESTIMATED")
          {
            inUsedSection = false;
          }

          bool visible = inUsedSection == isUsed;
          if (visible)
          {
            if (key == "estimatedvolumediscountamount" || key == "volumediscountamount")
            {
              visible = detailItem.Value != null && !decimal.Zero.Equals(detailItem.Value);
            }
          }

          detailItem.IsVisible = visible;
        }
      }
      SetupQuantityItems();
    }

    /// <summary>
    /// Four combinations give one visible field each: used goods show quantity, used services
    /// duration, estimated goods estimatedquantity, estimated services estimatedduration.
    /// </summary>
    private void SetupQuantityItems()
    {
      bool isUsed = EntityInstance.TryGetValue<bool?>("isused") ?? false;

      bool isService = EntityInstance.TryGetValue<bool>("isservice");

      TryShowItem("quantity", !isService & isUsed);

      TryShowItem("duration", isService & isUsed);

      TryShowItem("estimatedquantity", !isService && !isUsed);

      TryShowItem("estimatedduration", isService && !isUsed);
    }
  }
}
