using System;
using System.Linq;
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
		where TDetail : DynamicEntity, ISalesDetailEntity, new()
	{
		/// <summary>
		/// Lines can be priced only with a price list: tells the user to choose the price list first.
		/// </summary>
		public void SelectPriceLevel()
		{
			Form.SayText(Localization.FormatParameters("Alert.FmtFieldNotEmpty", EntityName + ".pricelevelid"));
		}

		/// <summary>
		/// Adds a line for the product through the form's line list (called by name from the form's web
		/// pages, which find sales forms by this method); callback gets the new line.
		/// </summary>
		public void AddProduct(IReference productId, decimal quantity, Action<IReference> callback)
		{
			var lines = AssociatedViews.OfType<SalesDetailEntityList<TEntity, TDetail>>().FirstOrDefault();
			if (lines != null)
				lines.AddProductInternal(productId, quantity, callback);
		}

		protected override void Load(System.Collections.Generic.Dictionary<string, object> options)
		{
			// The line lists hold the lines of the record shown: after a reload (as after a save) that is a new instance.
			foreach (var lines in AssociatedViews.OfType<SalesDetailEntityList<TEntity, TDetail>>())
				lines.Relationship.Target = EntityInstance;
			base.Load(options);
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
