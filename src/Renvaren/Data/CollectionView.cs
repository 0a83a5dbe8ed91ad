using System;
using System.Collections;
using System.ComponentModel;
using System.Linq;

namespace Renvaren.Data
{
	/// <summary>
	/// A filtered and sorted view of a list, for list data sources. It follows the changes of a binding-list source
	/// (rebuilt and reported as a reset) until Unregister.
	/// </summary>
	public class CollectionView : BindingList<object>
	{
		Func<object, bool> m_filter;
		Comparison<object> m_sort;

		public CollectionView(IList source)
		{
			Source = source;
			if (source is IBindingList bindingList)
				bindingList.ListChanged += Source_ListChanged;
			Refresh();
		}

		public IList Source { get; private set; }

		/// <summary>Items for which it returns false are left out of the view (null: all items).</summary>
		public Func<object, bool> Filter
		{
			get { return m_filter; }
			set { m_filter = value; Refresh(); }
		}

		/// <summary>The order of the view (null: the source's order).</summary>
		public Comparison<object> Sort
		{
			get { return m_sort; }
			set { m_sort = value; Refresh(); }
		}

		/// <summary>Rebuilds the view from the source.</summary>
		public void Refresh()
		{
			var items = Source.Cast<object>().Where(item => m_filter == null || m_filter(item)).ToList();
			if (m_sort != null)
				items.Sort(m_sort);
			RaiseListChangedEvents = false;
			try
			{
				ClearItems();
				foreach (var item in items)
					Add(item);
			}
			finally
			{
				RaiseListChangedEvents = true;
			}
			ResetBindings();
		}

		/// <summary>Stops following the source's changes.</summary>
		public void Unregister()
		{
			if (Source is IBindingList bindingList)
				bindingList.ListChanged -= Source_ListChanged;
		}

		void Source_ListChanged(object sender, ListChangedEventArgs e)
		{
			Refresh();
		}
	}
}
