/*
 * Edits the header of a purchase order receipt and hosts its detail line list. Initialize locks
 * the reference fields, requires freight and miscellaneous amounts with 0.25 steps, and shows only
 * the date part of the transaction date. Load ties the associated detail list to this receipt,
 * then applies labels, a default date and the processed lock. On close, a dirty receipt with no
 * vendor document number but with selected lines is kept open behind a prompt. Edits to other
 * fields replace a transaction date older than 15 days with the current time.
 */
namespace MobileCrm.Controllers.DalveRo
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
    using Renvaren.UI;
	using MobileCrm.Data;
	using MobileCrm.UI;
    using System.ComponentModel;
    using MobileCrm.Util;
    using MobileCrm.Model;

	public class PurchaseOrderReceiptForm : DynamicEntityForm<purchaseorderreceipt>
	{
        IFilterListView _poDetails;

        protected override void Initialize()
        {
            base.Initialize();

            // Clearing the primary command leaves the form without a top command until a view
            // assigns one.
            PrimaryCommand = null;

            DetailViews[0]["gpjobnumber"].IsEnabled = false;
            DetailViews[0]["gppurchaseordernumber"].IsEnabled = false;
            DetailViews[0]["isprocessed"].IsEnabled = false;        //No one can edit this field since only JE job can set it to true
            DetailViews[0]["vendorid"].IsEnabled = false;
            
            DetailViews[0]["freightamount"].MakeFieldRequired();
            var freightAmount = DetailViews[0]["freightamount"] as IDetailItemNumeric;
            if (freightAmount != null)
            {
                freightAmount.UpDownVisible = true;
                freightAmount.Increment = Convert.ToDecimal(0.25);
            }

            DetailViews[0]["miscellaneousamount"].MakeFieldRequired();
            var miscAmount = DetailViews[0]["miscellaneousamount"] as IDetailItemNumeric;
            if (miscAmount != null)
            {
                miscAmount.UpDownVisible = true;
                miscAmount.Increment = Convert.ToDecimal(0.25);
            }

            var transDate = DetailViews[0]["transactiondate"] as IDetailItemDateTime;
            if (transDate != null)
            {
                transDate.Parts = ItemDateTimeParts.Date;
            }
        }

        protected override void Load(Dictionary<string, object> options)
        {
            // The receipt is reloaded by id and used as the target of the detail list's
            // relationship.
            var porEntity = DynamicEntity.LoadByPK<purchaseorderreceipt>("purchaseorderreceipt", Entity.id);

            var porDetailList = AssociatedViews.FirstOrDefault(av => av.EntityName == "purchaseorderreceiptdetail");
            if (porDetailList != null)
            {
                // The detail list is linked through its purchaseorderreceiptid column to this
                // receipt. This is set before base.Load runs.
                porDetailList.Relationship.SourceProperty = "purchaseorderreceiptid";
                porDetailList.Relationship.Target = porEntity;
            }

            base.Load(options);

            DetailViews[0]["vendordocumentnumber"].MakeFieldRequired();

            Convert.ToDateTime(DetailViews[0]["transactiondate"].Value);
            DetailViews[0]["transactiondate"].MakeFieldNotRequired();

            object productIndicator;
            // Everything below, including the default date and the processed lock, runs only when
            // the entity has a gpproductindicator entry. A null value converts to 0 and is matched
            // like any other code.
            if (Entity.TryGetValue("gpproductindicator", out productIndicator))
            {
                string productID;
                switch (Convert.ToInt16(productIndicator))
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

                if (DetailViews[0]["transactiondate"].Value == null)
                {
                    // An empty transaction date defaults to the current date and time.
                    DetailViews[0]["transactiondate"].Value = DateTime.Now;
                }

                // A processed receipt is read-only. Otherwise the view is enabled again, which
                // matters if the form is reloaded after a change.
                if (Convert.ToBoolean(Entity["isprocessed"]))
                {
                    DetailViews[0].IsEnabled = false;
                }
                else
                {
                    DetailViews[0].IsEnabled = true;

                    if (DetailViews[0]["vendordocumentnumber"].Value == null)
                    {
                        //Set the flag to true to enable the Save & Close button since vendordocumentnumber field is now required.
                        IsDirty = true;
                    }
                }
            }
        }

        protected override void OnSelectedViewChanged()
        {
            base.OnSelectedViewChanged();

            // The list view of the first associated view is cached the first time view 0 is
            // selected.
            if (_poDetails == null && Form.SelectedViewIndex == 0)
            {
                _poDetails = AssociatedViews[0].ListView;
            }

            //Enable Complete Button
            if (Form.SelectedViewIndex == 1 && _poDetails != null)
            {
                // Assigning the property to itself runs its setter again, so the cached list's
                // command is reapplied whenever view 1 is shown.
                _poDetails.Form.PrimaryCommand = _poDetails.Form.PrimaryCommand;
            }
        }

        protected override void OnFormClosing(object sender, CancelEventArgs args)
        {
            //Check for IsDirty to see if there are any fields changes in this Receipt record.

            if (IsDirty && 
                string.IsNullOrEmpty(Convert.ToString(DetailViews[0]["vendordocumentnumber"].Value)))
            {
                var porDetails = purchaseorderrecipt.GetReceiptDetails(Entity.Id);

                if (porDetails.Any(purchaseOrderReceiptDetail => purchaseOrderReceiptDetail.isselected))
                {
                    Form.MessageBox(MessageBoxResult, Form.Caption, "Cmd.ContinueEdit", "Cmd.SaveClose", "Cmd.Discard");
                    // Cancelling keeps the form open while the prompt waits. MessageBoxResult then
                    // decides whether to close.
                    args.Cancel = true;
                }
            }
            else
            {
                base.OnFormClosing(sender, args);
            }
        }

        /// <summary>
        /// Choice 0 calls SaveAndClose(true), and choice 1 calls SaveAndClose(false) after clearing
        /// IsDirty. Any other choice leaves the form open, because the close was already cancelled.
        /// </summary>
        void MessageBoxResult(int choice)
        {
            switch (choice)
            {
                case 0:
                    SaveAndClose(true);
                    break;

                case 1:
                    IsDirty = false;    //Avoid running any JE logic to modify the Entity record (e.g. Timestamp)
                    SaveAndClose(false);
                    break;
            }
        }


        protected override void OnDetailViewItemChanged(IDetailItem item)
        {
            base.OnDetailViewItemChanged(item);

            if (IsLoaded && item != null)
            {
                //Validate Date
                switch (item.Name)
                {
                    case "vendordocumentnumber":

                        // The value is reassigned only when uppercasing changes it, so text that
                        // is already uppercase is never written again.
                        if (item.Value != null && Convert.ToString(item.Value) != Convert.ToString(item.Value).ToUpper())
                        {
                            item.Value = Convert.ToString(item.Value).ToUpper();
                        }

                        // The cutoff is midnight 15 days before today. A date 16 days back is
                        // replaced, and one exactly 15 days back at midnight is kept. An empty
                        // date converts to DateTime.MinValue and is replaced as well.
                        if (Convert.ToDateTime(DetailViews[0]["transactiondate"].Value) < DateTime.Today.AddDays(-15))
                        {
                            DetailViews[0]["transactiondate"].Value = DateTime.Now;
                        }

                        //Trigger Server-side JE job
                        var tempReference = Entity.appointmentid;
                        // Writing null and then the saved reference leaves appointmentid with its
                        // original value, but the property is written twice.
                        Entity.appointmentid = null;
                        Entity.appointmentid = tempReference;
                        break;

                    case "transactiondate":
                        // Editing the date itself skips the age check, so a user can pick an older
                        // date directly.
                        break;

                    default:
                        if (Convert.ToDateTime(DetailViews[0]["transactiondate"].Value) < DateTime.Today.AddDays(-15))
                        {
                            DetailViews[0]["transactiondate"].Value = DateTime.Now;
                        }
                        break;
                }
            }
        }
    }
}
