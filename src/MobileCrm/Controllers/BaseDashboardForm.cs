using System;
using System.Collections.Generic;
using Renvaren.UI;
using MobileCrm.UI;

namespace MobileCrm.Controllers
{
	/// <summary>
	/// A form whose components (entity lists, charts) sit as cards in a flexible grid that scrolls; a
	/// list card shows ListRows rows. A configuration line is "entity" or "entity;view".
	/// </summary>
	public class BaseDashboardForm : FormController
	{
		protected IGridView m_grid;
		protected readonly List<BaseEntityList> m_lists = new List<BaseEntityList>();
		protected readonly Dictionary<IView, string[]> m_lines = new Dictionary<IView, string[]>();
		private int m_count;
		const int ListRows = 5;

		/// <summary>
		/// Adds the list of the line's entity and view in the next grid cell; customName overrides the
		/// label.
		/// </summary>
		protected void AddView(string configurationLine, string customName)
		{
			if (m_grid == null)
			{
				m_grid = (IGridView)m_form.CreateView(typeof(IGridView), "Dashboard", null);
				((IFlexiGridView)m_grid).IsFlexible = true;
			}

			string[] parts = configurationLine.Split(';');
			string entityName = parts[0];
			string label = !string.IsNullOrEmpty(customName) ? customName : Localization.GetPlural(entityName);
			var list = ControllerFactory.Instance.GetListController(entityName);
			if (parts.Length > 1 && parts[1].Length > 0)
				list.SetupAllowedViews(entityName + "." + parts[1]);
			var listView = (IFilterListView)m_form.CreateView(typeof(IFilterListView), entityName, label);
			list.SetView(ViewMode.Dashboard, listView);
			m_lists.Add(list);
			m_lines[listView] = new[] { configurationLine, customName };
			InsertView(listView, m_count % 2, m_count / 2, 1, ListRows, label);
			m_count++;
		}

		protected virtual void InsertView(object view, int column, int row, int colSpan, int rowSpan, string label)
		{
			((IFlexiGridView)m_grid).InsertAt(-1, (IView)view, 2, colSpan > 1, GridUnit.Logical(rowSpan));
		}

		protected override void Initialize()
		{
			base.Initialize();
			if (m_grid != null)
				m_form.InsertView(-1, m_grid);
		}

		protected override void Load()
		{
			foreach (var list in m_lists)
				list.IsLoaded = true;
		}

		public override void OnApplicationEvent(ApplicationEvent e)
		{
			foreach (var list in m_lists)
				list.OnApplicationEvent(e);
		}
	}
}
