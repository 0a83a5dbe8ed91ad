/*
 * Shows subjects as an expandable tree once a list view exists. Reload cancels any pending load,
 * rebuilds the template and query, and starts a repository load. The load's completion callback
 * builds the subject tree and binds it. SetupTemplates builds one indented row template per depth
 * level from the first designer template, each with a tree icon cell. TemplateSelector picks a
 * template from the subject's level and selection, and clicking the icon toggles expansion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renvaren.Controls.AdvancedComboBox;
using Renvaren.Controls.OutlookControls;
using Renvaren.Data;
using Renvaren.UI;
using Renvaren.Workflow;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using MobileCrm.Model;
using MobileCrm.UI;
using Attribute = MobileCrm.Data.FetchXml.Attribute;

namespace MobileCrm.Controllers.Service
{
	public class SubjectList : DynamicEntityList<Subject>
	{
		/// <summary>
		/// Handle to the load in progress; disposing it cancels that load.
		/// </summary>
		IDisposable m_loadRequest;
		/// <summary>
		/// When true, the completion callback binds a TreeModel instead of the flat root list.
		/// </summary>
		bool m_isTree;

		/// <summary>
		/// Deepest level that gets its own indentation; deeper subjects share the level-5 template.
		/// </summary>
		const int MaxLevel = 5;

		public SubjectList()
		{
			this.UseResourceFallbackConfiguration = true;
		}

		public override void SetView(ViewMode mode, IFilterListView listView)
		{
			// Unhooks the old view so that it stops calling into this list and the handler is not
			// subscribed twice.
			if (this.ListView != null)
			{
				this.ListView.CellClick -= listView_CellClick;
				this.ListView.TemplateSelector = null;
			}
			base.SetView(mode, listView);
		}

		public override void Reload()
		{
			this.ClearLoadRequest();
			this.LoadTemplateAndQuery();
			var view = this.ListView; // for anonymous function
			this.m_loadRequest = this.LoadRepository(view).LoadList(Configuration.Instance.IsOnline, LoadDataSourceCompleted, 
				() => view.Form.ShowLocalizedWait("Msg.Loading"));
		}

		public override void Clear()
		{
			base.Clear();
			this.ClearLoadRequest();
		}

		void ClearLoadRequest()
		{
			if (this.m_loadRequest != null)
			{
				this.m_loadRequest.Dispose();
				this.m_loadRequest = null;
			}
		}

		bool LoadDataSourceCompleted(List<DynamicEntity> entities, Exception loadException, bool completed)
		{
			if (completed)
			{
				// The request is finished, so it is dropped without being disposed.
				this.m_loadRequest = null;
				var roots = Subject.CreateSubjectTree(entities);
				object dataSource = roots;
				if (m_isTree)
				{
					// Only the first root becomes the tree; with no roots, the view is cleared.
					if (roots.Count > 0)
						dataSource = new TreeModel(roots[0]);
					else
						dataSource = null;
				}
				this.ListView.DataSource = dataSource;
			}
			return false;
		}

		protected override void CustomizeQuery(string filterText, Fetch fetch)
		{
			base.CustomizeQuery(filterText, fetch);
			fetch.Entity.Attributes.FirstOrDefault(f => f.Name == "parentsubject").LazyLookup = true;
		}

		protected override void SetupTemplates(IFilterListView listView)
		{
			if (this.ListView == null)
			{
				base.SetupTemplates(listView);
				return;
			}
			m_isTree = true;

			this.ListView.TemplateSelector = TemplateSelector;
			this.ListView.CellClick += listView_CellClick;

			// Remove additional templates from designer
			while (this.RowTemplates.Count > 1)
				this.RowTemplates.RemoveAt(1);

			var template = this.RowTemplates[0];
			for (int level = 0; level <= MaxLevel; level++)
			{
				// With Height 30 at level 2, levelWidth is 20, expandWidth is 20 and rightPos is
				// 40.
				int levelWidth = level * 10;
				var levelTemplate = template.Clone();
				levelTemplate.Next = 0;
				int expandWidth = levelTemplate.Height * 2 / 3;
				int rightPos = levelWidth + expandWidth;
				// move following cells
				foreach (var cell in levelTemplate.CellTemplates)
				{
					// A cell at x 10 with width 100 becomes x 40 with width 70, so its right edge
					// stays at 110.
					if (cell.Bounds[0] < rightPos)
					{
						cell.Bounds[2] = (cell.Bounds[0] + cell.Bounds[2]) - rightPos;
						cell.Bounds[0] = rightPos;
					}
					// use alternative name
					if (cell.DataMember == "Text")
						cell.DataMember = "Title";
				}
				// add tree icon
				var icon = new ListTemplateManager.CellInfo()
				{
					Bounds = new int[] { levelWidth, 1, expandWidth, levelTemplate.Height - 2 },
					Style = "ImageCellStyle",
					Anchor = ListCellAnchor.Center,
					DataMember = "TreeIcon",
					Kind = ListCellKind.ImageFunc,
				};
				levelTemplate.CellTemplates.Add(icon);
				// Each level's template replaces slot 0 before base.SetupTemplates registers it.
				this.RowTemplates[0] = levelTemplate;
				base.SetupTemplates(listView);
			}
		}

		void listView_CellClick(object sender, CellClickEventArgs e)
		{
			if (string.Compare(e.Binding as string, "TreeIcon", StringComparison.Ordinal) == 0)
			{
				Subject subject = (Subject)e.Data;
				subject.IsExpanded = !subject.IsExpanded;
				// This keeps a click on the icon from also selecting the row.
				e.CancelRowSelect = true;
			}
		}

		int TemplateSelector(object sender, object data, bool selected, IList<ListViewCell> cellStyles)
		{
			// A level-3 subject gives 6, or 7 when selected. Level 8 is clamped to 5 and gives 10
			// or 11.
			int level = ((Subject)data).Level;
			if (level > MaxLevel)
				level = MaxLevel;
			level *= 2; // even for not selected
			if (selected)
				level++;	// odd for selected
			return level;
		}
	}
}
