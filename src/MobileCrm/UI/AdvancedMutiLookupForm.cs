using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using MobileCrm.Data;

namespace MobileCrm.UI
{
	/// <summary>
	/// A customizable "active" multilookup form.
	/// The list is populated by ExtendedLookupViews and it is possible to modify the list by adding new or remove already added records.
	/// </summary>
	public class AdvancedMutiLookupForm : BaseMultiLookupForm
	{
		LookupListController m_lookupSelectedListController;
		readonly BaseEntityList m_list;
		DynamicRepository m_selectedRepo;
		string m_baseCaption;
		private Action<bool> CloseCallback;
		bool m_isDirty;

		public AdvancedMutiLookupForm(BaseEntityList parentList)
		{
			m_list = parentList;
		}

		// if new record is a derived entity, it does not present in the repository and a full load must be performed for each added entity
		protected override async void AddEntity(IReference entity)
		{
			var list = m_lookupSelectedListController.DataSource;
			if (list.Contains(entity) == false)
			{
				try
				{
					// The repository is resolved once: from the first selected record, or else
					// loaded through the parent list, which must be an IDynamicEntityList.
					if (m_selectedRepo == null)
					{
						var dynEntity = list.FirstOrDefault() as DynamicEntity;
						if (dynEntity != null)
						{
							m_selectedRepo = dynEntity.Repository;
						}
						else
						{
							if (m_list is IDynamicEntityList entityList)
							{
								m_selectedRepo = entityList.LoadRepository(m_lookupSelectedListController.ListView);
							}
							else
							{
								throw new InvalidOperationException("AdvancedMultiLookup expects DynamicEntityList parent.");
							}
						}
					}

					// A dynamic entity keeps its own online state; any other reference follows the
					// global setting.
					bool isOnline = entity is DynamicEntity d ? d.IsOnline : Configuration.Instance.IsOnline;

					var instance = await m_selectedRepo.LoadInstanceAsync(isOnline, entity.Id, () => m_form.ShowLocalizedWait("Msg.Loading"));
					// The form may have closed during the await, so results and errors are dropped
					// once it is disposed.
					if (m_form?.IsDisposed == false)
					{
						if (instance != null)
						{
							list.Add(instance);
							OnSelectedChanged();
						}
					}
				}
				catch (Exception e)
				{
					if (m_form?.IsDisposed == false)
						m_form.SayError(e);
				}
			}
		}

		protected override void ClearSelectedController()
		{
			m_lookupSelectedListController.Clear();
		}

		protected override void CreateSelectedController(IList<IReference> source)
		{
			m_lookupSelectedListController = new LookupListController(m_list.RowTemplates)
			{
				OverridenTemplateButtons = new[] { "Delete" }
			};
			m_lookupSelectedListController.SetupView(m_selectedView);
			m_lookupSelectedListController.ListView.IsFilterVisible = true;
			// Row buttons are limited to Delete, which removes the record from the selection.
			m_lookupSelectedListController.ListView.ButtonClick += OnButtonClick;
			m_lookupSelectedListController.DataSource = source;
			m_lookupSelectedListController.IsLoaded = true;

			UpdateTitle();
		}

		protected override void DeleteSelectedEntity(int rowIndex)
		{
			if (rowIndex >= 0)
			{
				// With a filter active, the row index refers to the filtered view, so the record
				// is located by its position in the view's data source rather than in the full
				// list.
				if (string.IsNullOrEmpty(m_lookupSelectedListController.ListView.FilterText) == false)
				{
					// controller filter does not support ToString properly - it expects simple types. Therefore had to use the filtering in this way:
					var filter = new List<IReference>();
					object objToRemove = null;

					var objects = (System.Collections.IEnumerable)m_selectedView.DataSource;
					int objIndex = 0;
					foreach (var obj in objects)
					{
						if (obj is IReference reference)
						{
							if (objIndex != rowIndex)
								filter.Add(reference);
							else
								objToRemove = obj;
						}
						objIndex++;
					}
					// The view keeps the filtered rows minus the removed one, and the record is
					// removed separately from the full selection.
					m_selectedView.DataSource = filter;
					m_lookupSelectedListController.DataSource.Remove((IReference)objToRemove);
				}
				else
				{
					m_lookupSelectedListController.DataSource.RemoveAt(rowIndex);
				}
				OnSelectedChanged();
			}
		}

		void UpdateTitle()
		{
			// For example, 3 selected records give "(3) " followed by the base caption.
			m_form.Caption = "(" + m_lookupSelectedListController.DataSource.Count + ") " + m_baseCaption;
		}

		protected void OnSelectedChanged()
		{
			m_isDirty = true;
			UpdateTitle();

			// first time, the binding is not yet set, so we have to reload the list (we can't wait for the IsLoaded property to be set to true)
			// controller datasource is always set to a new instance of a list, so we can simply subscribe to property changed (if list knows that it has changed in some way)
			if (!(m_lookupSelectedListController.DataSource is IBindingList))
			{
				m_lookupSelectedListController.Reload();
			}
		}

		protected override void OnFormClosed(object sender, EventArgs args)
		{
			// The callback is cleared before invoking so it runs at most once even if close is
			// raised again.
			var callback = CloseCallback;
			CloseCallback = null;

			base.OnFormClosed(sender, args);

			// Reports whether any record was added or removed while the form was open.
			callback?.Invoke(m_isDirty);
		}

		public static Renvaren.UI.IForm ShowDialog(BaseEntityList parentList, IList<IReference> entityList, Action<bool> closeCallback)
		{
			// Without a parent list no form is shown and null is returned.
			if (parentList == null) return null;

			var lookupEntities = new List<KeyValuePair<string, object>>() {
				new KeyValuePair<string, object>(Localization.Get(parentList.EntityName) , parentList.EntityName) }; // for now there is just a base entity

			var form = new AdvancedMutiLookupForm(parentList);
			form.m_baseCaption = Localization.Format("FmtLookup", Localization.GetPlural(parentList.EntityName));
			form.CloseCallback = closeCallback;

			return form.ShowModal(entityList, lookupEntities, parentList.Relationship, parentList.LookupViewsConfiguration);
		}
	}
}
