using System;
using MobileCrm.Data;
using MobileCrm.Model;

namespace MobileCrm.Controllers.Sales
{
	/// <summary>
	/// Form of one product line of a sales record.
	/// </summary>
	public class SalesEntityDetailForm<TParentEntity, TDetailEntity> : ChildEntityForm<TDetailEntity>
		where TParentEntity : DynamicEntity, ISalesEntity<TDetailEntity>
		where TDetailEntity : DynamicEntity, ISalesDetailEntity
	{
		protected TParentEntity ParentSalesEntity
		{
			get { return ParentEntity as TParentEntity; }
		}

		/// <summary>
		/// Shows or hides the item when the form has it.
		/// </summary>
		protected void TryShowItem(string name, bool visible)
		{
			var item = DetailViews[0][name];
			if (item != null)
				item.IsVisible = visible;
		}

		/// <summary>
		/// Enables or disables the item when the form has it.
		/// </summary>
		protected void TryEnableItem(string name, bool enabled)
		{
			var item = DetailViews[0][name];
			if (item != null)
				item.IsEnabled = enabled;
		}
	}
}
