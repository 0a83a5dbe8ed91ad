/*
 * Lists the lines of one purchase order receipt and offers a single command that alternately marks
 * and unmarks every line. The command works on the receipt given by the list's relationship
 * target, and only while that receipt is not processed. The private flag holds the next value to
 * write and also decides the command label.
 */
namespace MobileCrm.Controllers.DalveRo
{
	using System.Linq;
    using Renvaren.UI;
	using MobileCrm.Data;
	using MobileCrm.Data.FetchXml;
	using MobileCrm.UI;
    using MobileCrm.Model;

	public class PurchaseOrderReceiptDetailList : DynamicEntityList
	{
        /// <summary>
        /// The value MarkAll writes next. True means the next press selects every line.
        /// </summary>
        bool _toggle;

        protected override void SetupCommand()
        {
            base.SetupCommand();
            // Each call to SetupCommand resets the cycle, so the next press marks all lines again.
            _toggle = true;
            Command = CommandFactory.Create(this, "Complete", Localization.Get("Cmd.MarkAll"), f => f.OnCommand());
        }

        private void MarkAll()
        {
            var receipt = DynamicEntity.LoadByPK<purchaseorderreceipt>("purchaseorderreceipt", Relationship.Target.Id);

            if (!receipt.isprocessed)
            {
                Fetch fetch = new Fetch("purchaseorderreceiptdetail");
                fetch.Entity.AddAttributes();
                fetch.Entity.Filter.Where("purchaseorderreceiptid", receipt.Id);

                // ToList materializes the query before each line is saved inside the loop.
                foreach (purchaseorderreceiptdetail porDetail in DynamicRepository.ExecuteFetch<purchaseorderreceiptdetail>(fetch).ToList())
                {
                    porDetail.isselected = _toggle;
                    porDetail.Save();
                }

                // The flag flips only when lines were written. For a processed receipt it stays as
                // it was, and the label does not change.
                _toggle = !_toggle;
                OnFilterChanged(ListView, null);
            }
        }

        protected override void OnCommand()
        {
            // check to see is the purchase order is processed. if yes, do nothing.

            MarkAll();
            SetupView(true, ListView);

            // After a mark-all, _toggle is false, so the label becomes UnmarkAll. The next press
            // clears the lines and shows MarkAll again.
            if (_toggle)
            {
                Command = CommandFactory.Create(this, "Complete", Localization.Get("Cmd.MarkAll"), f => f.OnCommand());
            }
            else
            {
                Command = CommandFactory.Create(this, "Complete", Localization.Get("Cmd.UnmarkAll"), f => f.OnCommand());
            }

            if (ListView != null && ListView.Form != null)
            {
                // The new command is pushed to the hosting form, because replacing Command alone
                // does not update its primary button.
                ListView.Form.PrimaryCommand = Command;
            }

            OnFilterChanged(ListView, null);
        }
	}
}
