using MobileCrm.Data;
using MobileCrm.Salesforce.Common.Controllers;
using MobileCrm.Salesforce.Sales.Model;
using MobileCrm.UI;

namespace MobileCrm.Salesforce.Sales.Controllers
{
	/// <summary>
	/// Form of a sales document (opportunity, quote, order, work order) whose lines are shown in a
	/// SalesDetailEntityList that keeps a back reference to this form.
	/// </summary>
	public class SalesMasterEntityForm<TMasterEntity, TDetailEntity, TDetailForm> : SalesforceEntityForm<TMasterEntity>
		where TMasterEntity : SalesMasterEntity<TDetailEntity>
		where TDetailEntity : SalesDetailEntity, new()
		where TDetailForm : SalesDetailEntityForm<TDetailEntity>, new()
	{
		protected SalesDetailEntityList<TMasterEntity, TDetailEntity, TDetailForm> m_list;

		protected override BaseEntityList CreateAssociatedViewController(string sourceEntity)
		{
			var list = ControllerFactory.Instance.GetListController(sourceEntity) as SalesDetailEntityList<TMasterEntity, TDetailEntity, TDetailForm>;
			if (list == null)
				return base.CreateAssociatedViewController(sourceEntity);
			m_list = list;
			m_list.ParentForm = this;
			return m_list;
		}

		/// <summary>
		/// Lines can be priced only with a price book: tells the user to choose the price book first.
		/// </summary>
		public void SelectPriceLevel()
		{
			Form.SayText(Localization.FormatParameters("Alert.FmtFieldNotEmpty", EntityName + ".pricebook2id"));
		}
	}
}
