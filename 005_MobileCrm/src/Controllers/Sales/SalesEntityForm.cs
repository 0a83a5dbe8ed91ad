using System;
using MobileCrm.Data;
using MobileCrm.Model;
using MobileCrm.UI;

namespace MobileCrm.Controllers.Sales
{
	/// <summary>
	/// Form of a sales record with product lines (deal, invoice, order, quote, work order); the
	/// totals are recalculated by the entity itself when its lines change.
	/// </summary>
	public class SalesEntityForm<TEntity, TDetail> : DynamicEntityForm<TEntity>
		where TEntity : DynamicEntity, ISalesEntity<TDetail>
		where TDetail : DynamicEntity
	{
	}
}
