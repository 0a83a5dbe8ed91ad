using System;
using MobileCrm.Data;
using MobileCrm.Model;
using MobileCrm.UI;
using Renvaren.UI;

namespace MobileCrm.Controllers.Sales
{
	/// <summary>
	/// Form of a sales record with product lines (deal, invoice, order, quote, work order); the
	/// totals are recalculated by the entity itself when its lines change, and a new price list
	/// reprices the lines.
	/// </summary>
	public class SalesEntityForm<TEntity, TDetail> : DynamicEntityForm<TEntity>
		where TEntity : DynamicEntity, ISalesEntity<TDetail>
		where TDetail : DynamicEntity, ISalesDetailEntity
	{
		/// <summary>
		/// Lines can be priced only with a price list: tells the user to choose the price list first.
		/// </summary>
		public void SelectPriceLevel()
		{
			Form.SayText(Localization.FormatParameters("Alert.FmtFieldNotEmpty", EntityName + ".pricelevelid"));
		}

		protected override void OnDetailViewItemChanged(IDetailItem item)
		{
			base.OnDetailViewItemChanged(item);
			if (IsLoaded && item.Name == "pricelevelid")
				Entity.OnPriceLevelChanged(() => Form.ShowLocalizedWait("Msg.Loading"), exception =>
				{
					if (exception != null)
						Form.SayError(exception);
				});
		}
	}
}
