/*
 * Builds a container detail item whose editor is a XAML Grid holding other detail items. SetGrid
 * turns the column and row lengths into grid definitions, AddChild inserts children and makes this
 * item their container, and UpdateEnabled and VisitChildren walk the children, VisitChildren
 * descending into nested grids. The Grid is created in the constructor, so children and
 * definitions can be added before ConstructEditor hands it over as the editor.
 */
using System.Collections.Generic;
using System.Linq;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI;

using Renvaren.Controls;

namespace Renvaren.UI.WindowsRT
{
	using Renvaren;

	[ItemSerializationAttribute(typeof(DetailItemGridJsonSerializer))]
	class DetailItemGrid : Renvaren.Controls.DetailItem, IDetailItemGrid
	{
		/// <summary>
		/// Created once in the constructor and returned as-is by ConstructEditor, so it is never
		/// null after construction.
		/// </summary>
		private Grid m_grid;
		private DetailGridLength[] m_columns;
		private DetailGridLength[] m_rows;

		public DetailItemGrid()
		{
			m_grid = new Grid { HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch, VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Stretch };
		}

		#region Grid

		public void AddChild(int index, IDetailItem child)
		{
			// Children that implement IDetailItem but are not a DetailItem are ignored.
			if (child is Renvaren.Controls.DetailItem)
				this.AddChild(index, (Renvaren.Controls.DetailItem)child);
		}

		public void AddChild(int index, Renvaren.Controls.DetailItem child)
		{
			// A negative index appends, e.g. -1 with 3 existing children inserts at position 3.
			if (index < 0)
				index = m_grid.Children.Count;

			m_grid.Children.Insert(index, child);	
			child.ContainerParent = this;
			// Resets the child's margin so it sits flush inside its grid cell.
			child.Margin = new Thickness();
		}

		public void RemoveChild(UIElement child)
		{
			m_grid.Children.Remove(child);
		}

		/// <summary>
		/// The base style is not applied; a zero-width label column leaves the whole row to the
		/// nested grid.
		/// </summary>
		protected override void ApplyStyle(DetailViewItemStyle<SolidColorBrush> style)
		{
			Background = style.BackgroundColor;
			LabelAlignment = DetailItemLabelAlignment.Left;
			LabelWidth = new GridLength(0);
			EditorWidth = new GridLength(2, GridUnitType.Star);
		}

		protected override void OnApplyTemplate()
		{
			base.OnApplyTemplate();

			if (m_layoutRoot != null)
				m_layoutRoot.Padding = Renvaren.Controls.DetailItem.ZeroThickness;
		}

		/// <summary>
		/// Left empty: enabled state reaches the children through UpdateEnabled instead.
		/// </summary>
		protected override void OverrideSetIsEnabled(bool enable)
		{
		}

		public override void UpdateEnabled()
		{
			// The cast expects every child to be a DetailItem, which AddChild guarantees.
			foreach (UIElement child in m_grid.Children)
			{
				((Renvaren.Controls.DetailItem)child).UpdateEnabled();
			}
		}


		#endregion Grid

		#region Construct Editor
		protected override FrameworkElement ConstructEditor()
		{
			return m_grid;
		}

		public void SetGrid(DetailGridLength[] columns, DetailGridLength[] rows)
		{
			this.m_columns = columns;
			this.m_rows = rows;
			// Definitions are rebuilt only when both arrays are non-null; otherwise the arrays are
			// stored but the grid keeps its current definitions.
			if ((m_rows != null) && (m_columns != null) && (m_grid != null))
			{
				m_grid.ColumnDefinitions.Clear();
				m_grid.RowDefinitions.Clear();

				//construct columns
				foreach (var column in m_columns)
				{
					// The cast expects the numeric values of DetailGridLength.GridUnitType to line
					// up with the XAML GridUnitType enum.
					m_grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(column.Value, (GridUnitType)column.GridUnitType) });
				}
				//construct rows
				foreach (var row in m_rows)
				{
					m_grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(row.Value, (GridUnitType)row.GridUnitType) });
				}
			}
		}

		public void VisitChildren(IList<UIElement> items)
		{
			// Pre-order, depth first: a nested grid is added before its own children.
			foreach (UIElement child in m_grid.Children)
			{
				items.Add(child);
				var childContainer = child as DetailItemGrid;
				if (childContainer != null)
				{
					//add children from child container
					childContainer.VisitChildren(items);
				}
			}
		}

		#endregion Construct Editor

		#region IDetailItemGrid Members
		/// <summary>
		/// Serialized under the name "items".
		/// </summary>
		[JsonPropertyAttribute("items")]
		public IDetailItem this[int index]
		{
			get { return (IDetailItem)m_grid.Children[index]; }
		}

		public int Count
		{
			get { return m_grid.Children.Count; }
		}

		public DetailGridLength[] Columns
		{
			get	{ return m_columns; }
		}

		public DetailGridLength[] Rows
		{
			get	{ return m_rows; }
		}

		#endregion IDetailItemGrid Members
	}

}
