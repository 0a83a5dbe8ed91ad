/*
 * Reuses the two-tab picker to edit a parent list's many-to-many relation, opening on the first
 * view. The selected view holds a ManageManyToManyEntityList bound to the parent's relationship,
 * and picks from the lookup go to its TryAdd. While the form is open, entity modifications are
 * forwarded to that list. ClearSelectedController, which runs on close, unhooks them.
 */
using System.Collections.Generic;
using Renvaren.UI;

using MobileCrm.Data;

namespace MobileCrm.UI
{
	public class ManageManyToManyForm : BaseMultiLookupForm
	{
		BaseEntityList m_parentList;
		ManageManyToManyEntityList m_list;

		public ManageManyToManyForm(BaseEntityList parentList)
		{
			m_initialTab = 0;
			m_parentList = parentList;
		}

		protected override void CreateSelectedController(IList<IReference> source)
		{
			m_selectedView.IsFilterVisible = false;

			var parent = m_parentList;
			string entityName = parent.EntityName;
			// The parent list is read only here and released afterwards. The source argument is
			// not used.
			m_parentList = null;

			m_list = (ManageManyToManyEntityList)ControllerFactory.Instance.GetListController(entityName,
				typeof(ManageManyToManyEntityList), true);

			m_list.AllowedViews = parent.AllowedViews;

			if (parent.AllowAddExisting && ControllerFactory.Instance.HasEditor(entityName)) {
				Form.PrimaryCommand = Command.CreateNewAction(this, entityName, f => f.CreateNewRecord());
			}
			if (parent.ListView != null) {
				var group = parent.ListView.FilterGroup;
				if (group != null) {
					Renvaren.UI.FilterItem item;
					// When the parent's View filter has a selection, the allowed views narrow to
					// that single view.
					if (group.TryGetValue("View", out item)) {
						m_list.AllowedViews = new Dictionary<string, string> { { (string)item.SelectedValue, null } };
					}
				}
			}
			m_list.Relationship = parent.Relationship;
			m_list.SetView(ViewMode.Relationship, m_selectedView);
			m_list.IsLoaded = true;

			// This static event keeps the form reachable until ClearSelectedController removes the
			// handler.
			DynamicEntity.Modified += DynamicEntity_Modified;

			m_form.Caption = Localization.Format("FmtLookup", Localization.GetPlural(parent.EntityName));
		}

		private void DynamicEntity_Modified(object sender, EntityModifiedEventArgs e)
		{
			m_list.OnApplicationEvent(new ApplicationEvent {
				Kind = ApplicationEventKind.EntityModified,
				Arguments = e
			});
		}

		void CreateNewRecord()
		{
			// The picker closes before the new-record dialog opens for the same relationship.
			CloseForm();
			FormManager.Instance.ShowNewDialog(m_list.EntityName, m_list.Relationship);
		}

		protected override void ClearSelectedController()
		{
			DynamicEntity.Modified -= DynamicEntity_Modified;
			m_list.IsLoaded = false;
		}

		protected override void AddEntity(IReference entity)
		{
			m_list.TryAdd(entity);
		}

		protected override void DeleteSelectedEntity(int rowIndex)
		{
		}
	}
}
