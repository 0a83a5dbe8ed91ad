using System;
using MobileCrm.Data;
using MobileCrm.Model;
using MobileCrm.UI;

namespace MobileCrm.Controllers.Sales
{
	/// <summary>
	/// Product lines of a sales record: the command picks a product and adds a line for it.
	/// </summary>
	public class SalesDetailEntityList<TParentEntity, TChildEntity> : ChildEntityList<TChildEntity>
		where TParentEntity : DynamicEntity, ISalesEntity<TChildEntity>
		where TChildEntity : DynamicEntity, ISalesDetailEntity
	{
		/// <summary>
		/// When set, the added line is not passed back to the caller of AddProductInternal.
		/// </summary>
		public bool DisablePermissionFix { get; set; }

		/// <summary>
		/// Whether the rows show their edit buttons (set before the list loads its view).
		/// </summary>
		public bool HasEditButtons { get; set; } = true;

		protected override void LoadView(System.IO.TextReader reader, int kind, int version, string viewName)
		{
			base.LoadView(reader, kind, version, viewName);
			if (HasEditButtons)
				return;
			// Without edit buttons the rows' button cells only show their text.
			foreach (var row in RowTemplates)
				foreach (var cell in row.CellTemplates)
					if (cell.Kind == Renvaren.UI.ListCellKind.Button || cell.Kind == Renvaren.UI.ListCellKind.InlineButton)
						cell.Kind = Renvaren.UI.ListCellKind.Text;
		}

		protected new TParentEntity Entity
		{
			get { return base.Entity as TParentEntity; }
		}

		/// <summary>
		/// Products can be added only when this returns true: by default once the parent has a price
		/// list.
		/// </summary>
		protected virtual bool CheckPriceLevel()
		{
			return Entity != null && Entity.PriceLevelId != null;
		}

		/// <summary>
		/// Views offered by the product lookup; null for all.
		/// </summary>
		protected virtual string GetProductLookupViews()
		{
			return null;
		}

		protected override void OnCommand()
		{
			var parent = Entity;
			if (parent == null)
			{
				base.OnCommand();
				return;
			}
			if (!parent.IsEditable)
				return;
			if (!CheckPriceLevel())
			{
				SayText(true, "SelectPriceListFirst");
				return;
			}
			LookupForm.SelectEntityDialog(null, null, product =>
			{
				if (product != null)
					AddProductInternal(product, 1, null);
			}, GetProductLookupViews(), false, "product");
		}

		/// <summary>
		/// Adds a line for the product to the parent's lines; callback gets the new line.
		/// </summary>
		protected virtual void AddProductInternal(IReference productId, decimal quantity, Action<IReference> callback)
		{
			var parent = Entity;
			TChildEntity line = DynamicEntity.CreateNew<TChildEntity>();
			line.Quantity = quantity;
			line.TransactionCurrencyId = parent.TryGetValue<IReference>("transactioncurrencyid");
			line.ProductId = productId;
			line.TrySetValue(line.ParentLookupName, parent);
			line.IsOnline = parent.IsOnline;
			parent.DetailCollection.Add(line);
			OnItemAdded(line, false);
			if (!DisablePermissionFix && callback != null)
				callback(line);
		}

		/// <summary>
		/// A line was added (isPriceOverridden: its price was entered, not taken from the price list).
		/// </summary>
		protected virtual void OnItemAdded(ISalesDetailEntity item, bool isPriceOverridden)
		{
			Reload();
		}
	}
}
