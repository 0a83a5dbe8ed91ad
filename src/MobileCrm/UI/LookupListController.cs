/*
 * Lists the picked records and gives each one a row template that matches how the source list drew
 * it. Templates are registered in pairs: the normal one at an even index and the selected one
 * directly after it. m_templates maps a record id to its even index, and TemplateSelector turns
 * that into the index the view draws with. A layout that is already registered is reused through
 * FindRow.
 */
using System;
using System.Collections.Generic;
using Renvaren.UI;

using MobileCrm.Data;
using MobileCrm.Data.FetchXml;

namespace MobileCrm.UI
{
	internal class LookupListController : ListController
	{
		const string TemplateConfig = "V1\r\nT;;240;40\r\nS;PrimaryName;0;primary;8;2;227;24;13\r\n";

		/// <summary>
		/// With a value of 1, templates added here start after the first pair, so the first entry
		/// of m_rows maps to (1 + 0) * 2 = 2.
		/// </summary>
		int m_startIndex = 1;
		List<ListTemplateManager.RowInfo> m_rows = new List<ListTemplateManager.RowInfo>();

		Dictionary<Guid, int> m_templates = new Dictionary<Guid, int>();

		public IList<IReference> DataSource{ get; set; }

		public LookupListController()
		{
			ListButtons = ListController.DeleteButton;

			RowTemplates = new List<ListTemplateManager.RowInfo>();
			using (var rdr = new System.IO.StringReader(TemplateConfig)) {
				ListTemplateManager.Deserialize(RowTemplates, rdr, true);
			}
		}

		/// <summary>
		/// Shows the picked records with the source list's row templates.
		/// </summary>
		public LookupListController(IList<ListTemplateManager.RowInfo> rowTemplates)
		{
			ListButtons = ListController.DeleteButton;
			RowTemplates = rowTemplates;
		}

		/// <summary>
		/// When set, these buttons replace the buttons of every row template.
		/// </summary>
		public string[] OverridenTemplateButtons { get; set; }

		protected override IList<string> GetRowButtons(ListTemplateManager.RowInfo row)
		{
			return OverridenTemplateButtons ?? base.GetRowButtons(row);
		}

		public override void SetupView(IFilterListView listView)
		{
			listView.IsFilterVisible = false;

			listView.TemplateSelector = TemplateSelector;
			base.SetupView(listView);
		}

		int TemplateSelector(object sender, object data, bool isSelected, IList<Renvaren.UI.ListViewCell> cellStyles)
		{
			int rowIndex = 0;
			var entity = data as DynamicEntity;
			if (entity != null) {
				// An unmapped id leaves rowIndex at 0, which is the first template. A selected row
				// adds 1, so a record mapped to 4 draws with 5 when selected.
				m_templates.TryGetValue(entity.Id, out rowIndex);
			}
			if (isSelected) {
				rowIndex++;
			}
			return rowIndex;
		}

		protected override object LoadDataSource(IFilterListView view)
		{
			return DataSource;
		}

		public override void Clear()
		{
			base.Clear();
			DataSource = null;
		}

		public void AddTemplateForEntity(IReference entity, ListTemplateManager.RowInfo rowTemplate)
		{
			Guid id = entity.Id;
			// Each id gets one mapping; a later call for the same id keeps the first template.
			if (!m_templates.ContainsKey(id)) {
				int rowIndex = FindRow(rowTemplate);
				if (rowIndex < 0) {
					m_rows.Add(rowTemplate);
					var buttons = new[] { "Delete" };
					// A new layout is registered twice, as a normal and as a selected template,
					// each with a Delete button.
					rowIndex = ListTemplateManager.AddTemplate(ListView, ControllerFactory.Instance.ListStyles, rowTemplate, buttons);
					ListTemplateManager.AddSelectedTemplate(ListView, ControllerFactory.Instance.ListStyles, rowTemplate, rowIndex, buttons);
				}
				m_templates.Add(id, rowIndex);
			}
		}

		public void RemoveTemplateForEntity(IReference entity)
		{
			// Only the id mapping is removed; the registered templates and m_rows stay so FindRow
			// can reuse them.
			m_templates.Remove(entity.Id);
		}

		int FindRow(ListTemplateManager.RowInfo rowTemplate)
		{
			// Two rows match when their height, background and cell count are equal and every cell
			// has the same data member, style, kind and bounds. A result of -1 means no row
			// matched.
			for (int i = 0; i < m_rows.Count; i++) {
				var row = m_rows[i];
				if (row.Height != rowTemplate.Height)
					continue;
				if (row.Background != rowTemplate.Background)
					continue;
				if (row.CellTemplates.Count != rowTemplate.CellTemplates.Count)
					continue;
				var identical = true;
				for (int j = 0; identical && j < row.CellTemplates.Count; j++) {
					var cellI = row.CellTemplates[j];
					var cellJ = rowTemplate.CellTemplates[j];
					identical = cellI.DataMember == cellJ.DataMember
						&& cellI.Style == cellJ.Style
						&& cellI.Kind == cellJ.Kind
						&& System.Linq.Enumerable.SequenceEqual(cellI.Bounds, cellJ.Bounds);
				}
				if (identical)
					return (m_startIndex + i) * 2;
			}
			return -1;
		}
	}
}
