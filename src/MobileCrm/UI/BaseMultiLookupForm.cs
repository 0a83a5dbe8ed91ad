/*
 * Runs a modal two-tab picker with an "all" list driven by a LookupController and a "selected"
 * list that the subclass fills. ShowModal builds both views, lets the subclass bind the selected
 * view, sets up and refreshes the lookup, and then opens on m_initialTab. Picking in the "all"
 * list calls AddEntity, and a Delete row button calls DeleteSelectedEntity. MultiLookupForm edits
 * the caller's list in place, shows the count in the caption and reports on close whether anything
 * changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renvaren.UI;

using MobileCrm.Data;
using MobileCrm.Data.FetchXml;

namespace MobileCrm.UI
{
	public abstract class BaseMultiLookupForm : FormController
	{
		protected IFilterListView m_selectedView;
		/// <summary>
		/// This is the index of the view shown first; 1 is the second view added in Initialize,
		/// which is the selected list.
		/// </summary>
		protected int m_initialTab = 1;
		protected LookupController m_lookupController;

		protected abstract void CreateSelectedController(IList<IReference> source);
		protected abstract void ClearSelectedController();

		protected abstract void AddEntity(IReference entity);
		protected abstract void DeleteSelectedEntity(int rowIndex);

		protected virtual void Initialize(string tabPrefix)
		{
			m_lookupController = new LookupController(m_form.AddFilterListView(
				tabPrefix + "all", Localization.Get("LookupForm.All")));
			m_lookupController.EntitySelected = AddEntity;
			m_selectedView = m_form.AddFilterListView(
				tabPrefix + "selected", Localization.Get("LookupForm.Selected"));

			DoInit();
		}

		protected override void OnFormClosed(object sender, EventArgs args)
		{
			m_lookupController.Clear();
			ClearSelectedController();

			base.OnFormClosed(sender, args);
		}

		protected virtual void OnButtonClick(object sender, Renvaren.UI.ListButtonEventArgs args)
		{
			// Only the Delete row button is handled, and its row index goes to the subclass.
			if ( args.Name == "Delete" )
				DeleteSelectedEntity(args.Row);
		}

		protected virtual void SetupCommand()
		{
		}

		public IForm ShowModal(IList<IReference> entityList, 
			List<KeyValuePair<string, object>> data, Relationship source, string allowedViews)
		{
			// A prefix is set only when there is exactly one entity name: "account" gives the tabs
			// "account.all" and "account.selected". Otherwise the prefix is null, and
			// concatenating null yields plain "all" and "selected".
			string tabPrefix = null;
			if (data.Count == 1) {
				tabPrefix = (string)data[0].Value + ".";
			}
			// Initialize must run first because it creates the lookup controller and the selected
			// view that the next calls use.
			Initialize(tabPrefix);
			CreateSelectedController(entityList);
			m_lookupController.Setup(data, source, allowedViews);

			m_lookupController.Refresh();
			SetupCommand();

			m_form.SelectedViewIndex = m_initialTab;
			ShowModal(null);

			return m_form;
		}
	}

	public class MultiLookupForm : DalveRo.WSBaseMultiLookupForm
	{
		/// <summary>
		/// It shows the caller's list itself, so adds and deletes change that list directly.
		/// </summary>
		internal LookupListController m_selectedController;

		protected Action<bool> CloseCallback;
		protected bool m_isDirty;
		protected string m_baseCaption;

		protected override void CreateSelectedController(IList<IReference> source)
		{
			m_selectedController = new LookupListController();
			m_selectedController.SetupView(m_selectedView);
			m_selectedController.ListView.ButtonClick += OnButtonClick;
			m_selectedController.DataSource = source;
			m_selectedController.IsLoaded = true;

			UpdateTitle();
		}
		
		protected override void ClearSelectedController()
		{
			m_selectedController.IsLoaded = false;
		}

		protected override void AddEntity(IReference entity)
		{
			var list = m_selectedController.DataSource;
			// A record that is already in the list is ignored, so the list, the caption and the
			// dirty flag stay unchanged.
			if (!list.Contains(entity)) {
				var sourceList = m_lookupController.ListController;
				if (sourceList != null) {
					var rowTemplates = sourceList.RowTemplates;
					// The source list is asked which template it would draw this entity with, and
					// that index is halved before indexing RowTemplates. An out-of-range result
					// registers nothing, so the entity keeps the default template.
					int index = ((IDynamicEntityList)sourceList).SelectTemplateWorkflow(m_lookupController.ListView, entity, false, null) / 2;
					if (index < rowTemplates.Count) {
						m_selectedController.AddTemplateForEntity(entity, rowTemplates[index]);
					}
				}
				list.Add(entity);
				OnSelectedChanged();
			}
		}

		protected override void DeleteSelectedEntity(int rowIndex)
		{
			if (rowIndex >= 0) {
				var list = m_selectedController.DataSource;
				// The template mapping is dropped before the item leaves the list, because
				// list[rowIndex] must still resolve to the entity. Negative rows are ignored.
				m_selectedController.RemoveTemplateForEntity(list[rowIndex]);
				list.RemoveAt(rowIndex);
				OnSelectedChanged();
			}
		}

		protected override void SetupCommand()
		{
			if (m_lookupController.AllowCreateNew)
				m_form.PrimaryCommand = LookupNewCommand.Create(m_lookupController, m_form);
		}

		protected void OnSelectedChanged()
		{
			m_isDirty = true;
			UpdateTitle();

			// An IBindingList reports its own changes through ListChanged, so only other lists are
			// reloaded explicitly.
			if (!(m_selectedController.DataSource is System.ComponentModel.IBindingList)) {
				m_selectedController.Reload();
			}
		}

		protected void UpdateTitle()
		{
			// prefix with number of selected records
			m_form.Caption = "(" + m_selectedController.DataSource.Count + ") " + m_baseCaption;
		}

		protected override void OnFormClosed(object sender, EventArgs args)
		{
			// The callback is taken and cleared before base teardown, so a repeated close cannot
			// invoke it twice. It then receives m_isDirty.
			var callback = CloseCallback;
			CloseCallback = null;
			base.OnFormClosed(sender, args);

			if (callback != null)
				callback(m_isDirty);
		}

		public static void ShowDialog(string property, IList<IReference> entityList, Action<bool> closeCallback,
			params string[] names)
		{
			ShowDialog(null, property, entityList, closeCallback, null, names);
		}

		public static void ShowDialog(Relationship source, string property, IList<IReference> entityList, Action<bool> closeCallback, 
			string allowedViews, params string[] names)
		{
			if (names == null)
				return;

			// Only enabled entity names are kept, each paired with its localized label. If none
			// remain, or names is null, no form opens and the callback is never called.
			var data = names.Where(Metadata.IsEntityEnabled)
				.Select(n => new KeyValuePair<string, object>(Localization.Get(n), n))
				.ToList();
			if (data.Count <= 0)
				return;

			var form = new MultiLookupForm();
			form.m_baseCaption = Localization.Format("FmtLookup", property);
			form.CloseCallback = closeCallback;
			form.ShowModal(entityList, data, source, allowedViews);
		}
	}
}
