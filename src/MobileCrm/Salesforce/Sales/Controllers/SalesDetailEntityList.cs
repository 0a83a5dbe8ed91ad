using System;
using System.Collections.Generic;
using System.IO;
using MobileCrm.Controllers.Sales;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using MobileCrm.Salesforce.Common.Controllers;
using MobileCrm.Salesforce.Sales.Model;
using MobileCrm.UI;
using MobileCrm.UI.Controllers;
using Renvaren.Data;
using Renvaren.UI;

namespace MobileCrm.Salesforce.Sales.Controllers
{
	public class SalesDetailEntityList<TParentEntity, TChildEntity, TDetailForm> : ChildEntityList<TChildEntity>
		where TParentEntity : SalesMasterEntity<TChildEntity>
		where TChildEntity : SalesDetailEntity, new()
		where TDetailForm : SalesDetailEntityForm<TChildEntity>, new()
	{
		public SalesMasterEntityForm<TParentEntity, TChildEntity, TDetailForm> ParentForm { get; set; }

		protected TParentEntity Entity
		{
			// Null when there is no relationship or its target is not the expected master type.
			// Members that dereference it assume a master is set.
			get { return Relationship?.Target as TParentEntity; }
		}

		public override void Initialize(string entityName)
		{
			base.Initialize(entityName);

			FlipMode = FlipViewMode.AllowEdit | FlipViewMode.AllowNew | FlipViewMode.AllowCancel | FlipViewMode.AcceptButton;
		}

		protected override void LoadView(TextReader reader, int kind, int version, string viewName)
		{
			base.LoadView(reader, kind, version, viewName);

			// Text box could have read only properties for detail fields.
			foreach (var row in RowTemplates)
			{
				foreach (var cell in row.CellTemplates)
				{
					// Cells with this kind are turned into edit text cells, so detail fields can
					// be typed in the list.
					if (cell.Kind == (ListCellKind)0x5000)
					{
						cell.Kind = ListCellKind.EditText;
					}
				}
			}
		}

		protected override void OnCommand()
		{
			if (IsChildrenEditableWithMessage())
			{
				ShowManageProductForm();
			}
		}


		protected override BaseEntityForm CreateDetailForm()
		{
			return ControllerFactory.Instance.CreateEntityForm(EntityName, typeof(TDetailForm), false);
		}

		public new TChildEntity AddProduct(IReference pricebookEntryId, decimal quantity = 1)
		{
			// In single form scenario the quantity collection calculation is not called. Isn't calculated on line collection beacuse of its graph in case of record collection. Do it here.
			TChildEntity result = null;
			// Nothing is created when the master's state blocks changes, and the method then
			// returns null.
			if (IsChildrenEditableWithMessage())
			{
				result = Entity.DetailCollection.CreateNew();
				result.Quantity = quantity;
				// Flagged as saved in memory so the form's Clear does not remove the line again.
				result.IsSavedInMemory = true;
				var now = DateTime.UtcNow;
				result.TrySetValue("createdon", now);
				result.TrySetValue("modifiedon", now);
				result.TrySetValue("pricebookentryid", pricebookEntryId);

				var pbEntry = pricebookEntryId as DynamicEntity;
				if (pbEntry != null)
				{
					// The product is copied only when the caller passed a full price book entry. A
					// bare reference leaves product2id unset.
					result.TrySetValue("product2id", pbEntry.TryGetValue<IReference>("product2id"));
				}
					

				Entity.DetailCollection.Add(result);
			}

			return result;
		}

		protected virtual bool CheckPriceLevel()
		{
			// Without a price book, product selection cannot be filtered. The user is sent to pick
			// one or shown an error, and the caller stops.
			if (Entity.PricebookId == null)
			{
				if (ParentForm != null)
				{
					ParentForm.SelectPriceLevel();
				}
				else
				{
					var message = Localization.FormatParameters("Alert.FmtFieldNotEmpty",
						Entity.EntityName + ".pricebook2id");
					SayText(false, message);
				}
				return false;
			}
			return true;
		}

		protected virtual void ShowManageProductForm()
		{
			if (CheckPriceLevel())
			{
				const bool isProductCollectionEditable = false; // In master detail forms, product collection is not editable anymore.
				var form = new ManageProductForm<TParentEntity, TChildEntity, TDetailForm>(this, isProductCollectionEditable);

				var relationship = new Relationship("pricebook2id") { Target = Entity };
				form.ShowModal(null, new List<KeyValuePair<string, object>> { new KeyValuePair<string, object>("sf_pricebookentry", "sf_pricebookentry") }, relationship, GetProductLookupViews());
			}
		}

		private string GetProductLookupViews()
		{
			string views = string.Empty;
			if (!string.IsNullOrEmpty(LookupViewsConfiguration))
			{
				var conf = LookupViewsConfiguration;

				// A configuration that already starts with <extra> is returned unchanged, so the
				// price book filter is not added to it.
				if (!conf.StartsWith("<extra>"))
					views = "<views>" + conf + "</views>";
				else return conf;
			}

			var fetchPBEntry = new Fetch("sf_pricebookentry");
			fetchPBEntry.Entity.Filter.Where("pricebook2id", Entity.PricebookId.Id);
			// The fetch is XML-encoded because it is embedded as text inside the filter element.
			return "<extra>" + views + "<filter entity='sf_pricebookentry'>"
				+ Renvaren.Data.HttpUtility.XmlEncode(fetchPBEntry.Serialize()) + "</filter></extra>";
		}

		protected override void OnButtonClick(IListView view, string buttonName, TChildEntity entity, int row)
		{
			if (buttonName == "Delete")
			{
				// Lines not yet stored can always be removed. Stored lines need delete permission.
				if (!entity.IsNew && !entity.Meta.CanDelete())
				{
					SayText(true, "Alert.NoPermissionForDelete");
					return;
				}

				if (IsChildrenEditableWithMessage())
				{
					Entity.DetailCollection.Remove(entity);
				}
			}
			else if ((buttonName == "More") && IsManageView)
			{
				return; // manage-product screen has side drawer for "more" menu. For whatever reason, this makes button event to be fired twice. We swallow the second event.
			}
			else
			{
				base.OnButtonClick(view, buttonName, entity, row);
			}
		}

		protected override bool HasEntityDialog(IReference entity)
		{
			// In manage view the master detail product form is on the left and the manage view on the right side.
			// Presentation is disabled, since it replaces actual screen.
			// Entity dialog is currently disabled in manage-mode, but we can allow fields editing by double click.
			return !IsManageView;
		}

		public bool IsManageView { get; set; }

		#region Private Methods

		private bool IsChildrenEditableWithMessage()
		{
			if (!Entity.IsChildrenEditableByState)
			{
				SayText(true, "Alert.CannotModifyChildCollection");
				return false;
			}
			else
				return true;
		}

		#endregion
	}
}
