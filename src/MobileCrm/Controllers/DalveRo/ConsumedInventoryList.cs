/*
 * Lists consumed inventory records with More and Delete row buttons and a New command. Under an
 * appointment, rows are filtered to that appointment. Delete first refuses processed records, then
 * asks for confirmation; the answer reaches DeleteResponse, which removes the record and reloads.
 * Every reload raises an application-wide Changed event.
 */
using System;
using System.Linq;

using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using MobileCrm.Model;
using MobileCrm.UI;
using Renvaren.UI;

namespace MobileCrm.Controllers.DalveRo
{
    public class ConsumedInventoryList : DynamicEntityList
    {
        public ConsumedInventoryList()
        {
            ListButtons = new string[] { "More", "Delete" };
        }

        /// <summary>
        /// The Changed event is sent after the base reload, so listeners reached through
        /// FormManager see the refreshed list.
        /// </summary>
        public override void Reload()
        {
            base.Reload();

            ApplicationEvent arg = new ApplicationEvent();
            arg.Kind = ApplicationEventKind.Changed;
            FormManager.Instance.OnApplicationEvent(arg);
        }

        protected override void SetupCommand()
        {
            base.SetupCommand();
            this.Command = CommandFactory.Create<ConsumedInventoryList>(this, "New", Localization.Get("Cmd.AddInventory"), 
                (form => { form.OnCommand(); })
            );
        }

        /// <summary>
        /// The appointment filter is added before the base customization runs; with no relationship
        /// or a target of another entity no extra filter is added.
        /// </summary>
        protected override void CustomizeQuery(string filterText, Fetch fetch)
        {
            if (this.Relationship != null && this.Relationship.Target.EntityName == "appointment")
            {
                fetch.Entity.Filter.Where("appointmentid", "eq", this.Relationship.Target.Id);
            }
            base.CustomizeQuery(filterText, fetch);
        }

        protected override void OnButtonClick(IListView view, string buttonName, DynamicEntity entity, int row)
        {
            switch (buttonName)
            {
                case "More":
                    base.OnButtonClick(view, buttonName, entity, row);
                    break;
                // The record is loaded by the list's current selection. A processed record gets an
                // alert and no confirmation box is shown.
                case "Delete":
                    var item = DynamicEntity.LoadByPK<consumedinventory>("consumedinventory", this.Selected.Id);
                    if (Convert.ToBoolean(item.isprocessed))
                    {
                        SayText(true, "Alert.DeleteProcessedConsumedInventory");
                        break;
                    }
                    // A response of 0, the first button, counts as confirmation.
                    this.ListView.Form.MessageBox(response => DeleteResponse(response == 0), Localization.Get("Alert.ConfirmDeleteConsumedInventory"),
                        true, null, Localization.Get("Cmd.Yes"), Localization.Get("Cmd.No"));
                    break;
            }
        }

        /// <summary>
        /// The selected record is reloaded before deleting; the list reloads even when that record
        /// was not found.
        /// </summary>
        private void DeleteResponse(bool delete)
        {
            if (!delete) 
                return;
            consumedinventory consumedInventory = DynamicEntity.LoadByPK<consumedinventory>("consumedinventory", this.Selected.Id);
            if (consumedInventory != null)
                consumedInventory.Delete();
            Reload();
        }
    }
}
