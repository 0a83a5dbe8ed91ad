using System.Collections.Generic;
using MobileCrm.Data;
using MobileCrm.Salesforce.Sales.Model;
using MobileCrm.UI;

namespace MobileCrm.Salesforce.Sales.Controllers
{
	/// <summary>
	/// Product picker of a sales document: each price book entry picked on the "all" tab becomes a new
	/// line of the master through the line list; the "selected" tab shows the lines added here.
	/// </summary>
	public class ManageProductForm<TParentEntity, TChildEntity, TDetailForm> : BaseMultiLookupForm
		where TParentEntity : SalesMasterEntity<TChildEntity>
		where TChildEntity : SalesDetailEntity, new()
		where TDetailForm : SalesDetailEntityForm<TChildEntity>, new()
	{
		readonly SalesDetailEntityList<TParentEntity, TChildEntity, TDetailForm> m_list;
		readonly bool m_isProductCollectionEditable;
		LookupListController m_selectedController;

		public ManageProductForm(SalesDetailEntityList<TParentEntity, TChildEntity, TDetailForm> list, bool isProductCollectionEditable)
		{
			m_list = list;
			m_isProductCollectionEditable = isProductCollectionEditable;
		}

		protected override void CreateSelectedController(IList<IReference> source)
		{
			m_selectedController = new LookupListController();
			// Without an editable collection the added lines show no Delete button.
			if (!m_isProductCollectionEditable)
				m_selectedController.OverridenTemplateButtons = new string[0];
			m_selectedController.SetupView(m_selectedView);
			m_selectedController.ListView.ButtonClick += OnButtonClick;
			m_selectedController.DataSource = source ?? new List<IReference>();
			m_selectedController.IsLoaded = true;
		}

		protected override void ClearSelectedController()
		{
			m_selectedController.IsLoaded = false;
		}

		protected override void AddEntity(IReference entity)
		{
			var line = m_list.AddProduct(entity);
			if (line != null)
			{
				m_selectedController.DataSource.Add(line);
				m_selectedController.Reload();
			}
		}

		protected override void DeleteSelectedEntity(int rowIndex)
		{
			if (!m_isProductCollectionEditable || rowIndex < 0)
				return;
			var line = (TChildEntity)m_selectedController.DataSource[rowIndex];
			m_list.ParentForm?.Entity.DetailCollection.Remove(line);
			m_selectedController.DataSource.RemoveAt(rowIndex);
			m_selectedController.Reload();
		}
	}
}
