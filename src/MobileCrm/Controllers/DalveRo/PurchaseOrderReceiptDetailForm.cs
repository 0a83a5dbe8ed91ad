/*
 * Edits one purchase order receipt line. Descriptive item fields are read-only, and only the
 * selection checkbox and quantity are meant for input. On load, the job number label is set from
 * the product indicator code, and the whole view is locked if the parent receipt is processed.
 * Selection and quantity are kept consistent: an unselected line has zero quantity, and a selected
 * line with zero quantity is required.
 */
namespace MobileCrm.Controllers.DalveRo
{
	using System;
	using System.Collections.Generic;
    using Renvaren.UI;
	using MobileCrm.Data;
	using MobileCrm.UI;
    using MobileCrm.Util;
    using MobileCrm.Model;

	public class PurchaseOrderReceiptDetailForm : DynamicEntityForm<purchaseorderreceiptdetail>
	{
        protected override void Initialize()
        {
            base.Initialize();

            DetailViews[0]["gpjobnumber"].IsEnabled = false;
            DetailViews[0]["gppurchaseordernumber"].IsEnabled = false;
            DetailViews[0]["itemnumber"].IsEnabled = false;
            DetailViews[0]["itemdescription"].IsEnabled = false;
            DetailViews[0]["vendoritemnumber"].IsEnabled = false;
            DetailViews[0]["vendoritemdescription"].IsEnabled = false;
            DetailViews[0]["unitofmeasureid"].IsEnabled = false;

            ((IDetailItemNumeric)DetailViews[0]["quantity"]).UpDownVisible = true;
            ((IDetailItemNumeric)DetailViews[0]["quantity"]).Increment = Convert.ToDecimal(0.25);

            ((IDetailItemCheckBox)DetailViews[0]["isselected"]).IsNullable = false;
        }

        protected override void Load(Dictionary<string, object> options)
        {
            base.Load(options);

            object productIndicator;
            if (Entity.TryGetValue("gpproductindicator", out productIndicator) && productIndicator != null)
            {
                string productID = Localization.Get("purchaseorderreceipt.gpjobnumber");
                // The indicator is converted through its string form. Inventory keeps the job
                // number label, Maintenance uses the service call label, and any other code shows
                // the literal text Unbilled.
                switch (Convert.ToInt16(productIndicator.ToString()))
                {
                    case (short)GpProductIndicatorCode.Inventory:
                        productID = Localization.Get("purchaseorderreceipt.gpjobnumber");
                        break;

                    case (short)GpProductIndicatorCode.Maintenance:
                        productID = Localization.Get("appointment.gpservicecallid");
                        break;

                    default:
                        productID = "Unbilled";
                        break;
                }

                ((IDetailItemTextBox)DetailViews[0]["gpjobnumber"]).Label = productID;
            }

            // The checkbox is forced visible and enabled before the processed check below, which
            // may then disable the whole view.
            DetailViews[0]["isselected"].IsVisible = true;
            DetailViews[0]["isselected"].IsEnabled = true;

            // The parent receipt is loaded through this line's purchaseorderreceiptid reference.
            // If it is not found, the view stays editable.
            var porDetails = DynamicEntity.LoadByPK<purchaseorderreceipt>("purchaseorderreceipt", Entity.purchaseorderreceiptid.Id);

            if (porDetails != null)
            {
                if (porDetails.isprocessed == true)
                    DetailViews[0].IsEnabled = false;
            }
        }

        protected override void OnDetailViewItemChanged(IDetailItem item)
        {
            base.OnDetailViewItemChanged(item);

            // IsLoaded keeps value changes made while loading from triggering these rules.
            if (IsLoaded && item != null)
            {
                switch (item.Name)
                {
                    case "isselected":
                    case "quantity":
                        {
                            // Unticking resets quantity to 0 and drops the requirement.
                            if (!Convert.ToBoolean(DetailViews[0]["isselected"].Value))
                            {
                                DetailViews[0]["quantity"].Value = 0;
                                DetailViews[0]["quantity"].MakeFieldNotRequired();
                            }
                            else
                            {
                                // A ticked line with quantity 0 becomes required, so the user must
                                // enter an amount such as 0.25. Any nonzero amount clears the
                                // requirement.
                                if (Convert.ToDecimal(DetailViews[0]["quantity"].Value) == 0)
                                {
                                    DetailViews[0]["quantity"].MakeFieldRequired();
                                }
                                else
                                {
                                    DetailViews[0]["quantity"].MakeFieldNotRequired();
                                }
                            }
                        }
                        break;
                }
            }
        }
	}
}
