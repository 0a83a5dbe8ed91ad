/*
 * Adds a line to a deal, either a write-in line when no product is given or a product line with
 * the deal's currency and the product's price. The line is then appended to the deal's details,
 * listeners are notified, and the callback may receive it.
 */
using System;
using MobileCrm.Controllers.Common;
using MobileCrm.Data;
using MobileCrm.Model;

namespace MobileCrm.Controllers.Sales
{
	public class DealLineList : SalesDetailEntityList<Deal, DealLine>
	{
		protected override bool CheckPriceLevel()
		{
			return true;
		}

		protected internal override void AddProductInternal(IReference productId, decimal quantity, Action<IReference> callback)
		{
			var dealEntity = this.Entity;
			DealLine productDetailEntity;
			// A null product id yields a write-in line carrying only the given quantity.
			if (productId is null)
				productDetailEntity = dealEntity.CreateNewWriteIn<DealLine>("Write-in product", quantity);
			else
			{
				productDetailEntity = DynamicEntity.CreateNew<DealLine>();
				productDetailEntity.Quantity = quantity;
				productDetailEntity.TransactionCurrencyId = (IReference)dealEntity["transactioncurrencyid"];
				productDetailEntity.ProductId = productId;
				// The cast requires the product reference to be a DynamicEntity, and a missing
				// price leaves PricePerUnit null.
				productDetailEntity.PricePerUnit = ((DynamicEntity)productId).TryGetValue<decimal?>("price");
				productDetailEntity.TrySetValue(productDetailEntity.ParentLookupName, dealEntity);
				productDetailEntity.UpdateExtendedAmount();
				productDetailEntity.IsOnline = this.Entity.IsOnline;
			}
			dealEntity.DetailCollection.Add(productDetailEntity);

			this.OnItemAdded(productDetailEntity, productId is null);

			// The callback is skipped when DisablePermissionFix is set or callback is null.
			if (!this.DisablePermissionFix)
				callback?.Invoke(productDetailEntity);
		}
	}
}
