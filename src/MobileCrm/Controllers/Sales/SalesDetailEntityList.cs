using System;
using System.Collections.Generic;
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
		where TChildEntity : DynamicEntity, ISalesDetailEntity, new()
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
				SayText(false, Localization.FormatParameters("Alert.FmtFieldNotEmpty", parent.EntityName + ".pricelevelid"));
				return;
			}
			LookupForm.SelectEntityDialog(null, null, product =>
			{
				if (product != null)
					AddProductInternal(product, 1, null);
			}, GetProductLookupViews(), false, "product");
		}

		/// <summary>
		/// Adds a line for the product, priced from the parent's price list (a write-in line without
		/// a price when no product is given or the list has no price for it); callback gets the new line.
		/// </summary>
		protected internal virtual void AddProductInternal(IReference productId, decimal quantity, Action<IReference> callback)
		{
			var parent = Entity;
			Action<List<ProductPriceLevel>> add = priceLevels =>
			{
				var line = parent.AddProduct(priceLevels, quantity);
				OnItemAdded(line, priceLevels == null || priceLevels.Count == 0);
				if (!DisablePermissionFix && callback != null)
					callback(line);
			};
			if (productId == null)
			{
				add(null);
				return;
			}
			ProductPriceLevel.Load(parent.IsOnline, parent.PriceLevelId, new List<IReference> { productId },
				() => ListView.Form.ShowLocalizedWait("Msg.Loading"), (priceLevels, exception) =>
			{
				if (exception != null)
					SayError(exception);
				else
					add(priceLevels);
			});
		}

		/// <summary>
		/// A line was added (isPriceOverridden: its price was entered, not taken from the price list);
		/// the parent's form has it to save.
		/// </summary>
		protected virtual void OnItemAdded(ISalesDetailEntity item, bool isPriceOverridden)
		{
			IsDirty = true;
			Reload();
		}
	}
}
