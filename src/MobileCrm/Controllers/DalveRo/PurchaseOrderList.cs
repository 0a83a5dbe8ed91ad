/*
 * Shows purchase order detail lines in a list and handles the per-row More, NewLine and Delete
 * buttons plus a top command for a new order. Each button click first loads the selected detail
 * row and checks whether any processed line shares its order number. NewLine opens a
 * PurchaseOrderForm preset to that number. Delete asks for confirmation, deletes the line, and
 * deletes the parent order once no lines remain. Every reload also raises a ReloadPOList
 * application event.
 */
namespace MobileCrm.Controllers.DalveRo
{
	using System;
	using System.Linq;
    using Renvaren.UI;
	using MobileCrm.Data;
	using MobileCrm.Data.FetchXml;
	using MobileCrm.UI;
    using MobileCrm.Util;
    using MobileCrm.Model;

	public class PurchaseOrderList : DynamicEntityList
	{
        public override void Initialize(string entityName)
        {
            // The three row button names are in place before base.Initialize runs.
            ListButtons = new[] { "More", "NewLine", "Delete"};
            base.Initialize(entityName);
        }

        public override void Reload()
        {
            // After the base reload, a ReloadPOList event goes out through FormManager.
            // DeleteResponse also ends here, so deletions raise the event too.
            base.Reload();

            ApplicationEvent appEvent = new ApplicationEvent { Kind = ApplicationEventKind.ReloadPOList };
            FormManager.Instance.OnApplicationEvent(appEvent);
        }

        protected override void SetupCommand()
        {
            base.SetupCommand();

            Command = CommandFactory.Create(this, "New", Localization.Get(string.Format("Cmd.{0}", "CreateNewPO")), form => form.OnCommand());
        }

        protected override void CustomizeQuery(string filterText, Fetch fetch)
        {
            // First throws if the fetch has no link named purchaseorder. The "po" alias must be
            // set before the filter conditions below, because they refer to columns as
            // [po].[column].
            var fetchLink = from l in fetch.Entity.Links
                        where l.Name == "purchaseorder"
                        select l;
            fetchLink.First().Alias = "po";

            // Both text conditions go into the first filter group, so the search text is matched
            // against the vendor name and the order number. How they combine depends on that
            // group's operator.
            fetch.Entity.Filter.Filters[0].Contains("@@[po].[gpvendorname]", filterText);
            fetch.Entity.Filter.Filters[0].Contains("@@[po].[gppurchaseordernumber]", filterText);

            base.CustomizeQuery(filterText, fetch);
        }

        protected override void OnButtonClick(IListView view, string buttonName, DynamicEntity entity, int row)
        {
            // The selected row is loaded for every button, including More, which does not use it.
            var purchaseOrderDetail = DynamicEntity.LoadByPK<purchaseorderdetail>("purchaseorderdetail", Selected.Id);

            //Use FetchQuery with one filter will only run one Query instead of running multiple linqQuery.
            Fetch fetch = new Fetch("purchaseorderdetail");
            fetch.Entity.AddAttributes();
            fetch.Entity.Filter.Where("gppurchaseordernumber", purchaseOrderDetail.gppurchaseordernumber);
            fetch.Entity.Filter.Where("isprocessed", true);     //There may be other detail line items which isnot processed.

            // True when at least one detail line with the same order number is processed, even if
            // the selected line is not.
            bool isPOBeingModified =  DynamicRepository.ExecuteFetch<purchaseorderdetail>(fetch).Any();


            switch (buttonName)
            {
                case "More":

                    base.OnButtonClick(view, buttonName, entity, row);
                    break;

                case "NewLine":

                    if (isPOBeingModified)
                    {
                        SayText(true, "Alert.CannotModifyPO");
                        return;
                    }

                    if (Configuration.Instance.IsBackgroundSync)
                    {
                        ListView.Form.SayLocalizedText("CantSaveWhileSync");
                        return;
                    }

                    // The cast throws if the factory returns a form of another type.
                    var form = (PurchaseOrderForm)ControllerFactory.Instance.CreateEntityForm("purchaseorderdetail", typeof(purchaseorderdetail), false);

                    form.IsNewLine = true;
                    form.PONumberForNewLine = purchaseOrderDetail.gppurchaseordernumber;

                    // No entity is passed. The form builds the new line from IsNewLine and
                    // PONumberForNewLine, under this list's Relationship.
                    form.ShowEditDialog(null, Relationship, null);
                    break;

                case "Delete":

                    // Only the selected line's own flag is checked here. A null flag converts to
                    // false, so such a line can be deleted.
                    if (Convert.ToBoolean(purchaseOrderDetail.isprocessed))
                    {
                        SayText(true, "Alert.CannotDeleteSyncPO");
                        return;
                    }

                    // The detail is captured in the callback. A response of 0 is the only one
                    // treated as confirmation.
                    ListView.Form.MessageBox(response => DeleteResponse(response == 0, purchaseOrderDetail), Localization.Get("Alert.ConfirmPODelete"), true, null, Localization.Get("Cmd.Yes"), Localization.Get("Cmd.No"));
                    break;
            }
        }

        /// <summary>
        /// Runs only when the user confirms. It deletes the line, then the parent order if no lines
        /// are left. For an order with two lines, the first delete keeps the order and the second
        /// removes it too.
        /// </summary>
        private void DeleteResponse(bool b, purchaseorderdetail purchaseOrderDetail)
        {
            if (b)
            {
                // The parent id is read before Delete, while the line is still loaded.
                var purchaseOrderId = purchaseOrderDetail.purchaseorderid.Id;

                purchaseOrderDetail.Delete();

                Fetch fetch = new Fetch("purchaseorderdetail");
                fetch.Entity.AddAttributes();
                fetch.Entity.Filter.Where("purchaseorderid", purchaseOrderId);

                if (!DynamicRepository.ExecuteFetch<purchaseorderdetail>(fetch).Any())
                {
                    var purchaseOrder = DynamicEntity.LoadByPK<purchaseorder>("purchaseorder", purchaseOrderId);
                    purchaseOrder.Delete();
                }

                Reload();
            }
        }
    }
}
