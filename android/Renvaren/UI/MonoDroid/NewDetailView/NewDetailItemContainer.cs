/*
 * Abstract detail item that holds an ordered list of child detail items and owns them: it disposes
 * a child when removing it and disposes every child when it is disposed itself. Children are added
 * as Android views lazily, when the container is attached to a window or when a child becomes
 * visible, and are removed when they become hidden. Subclasses place children through GetItemRect
 * and GetItemLocation and decide edit navigation in SelectNextItemIfHasTextInput. StartEdit passes
 * null to that method to begin from the first editable item.
 */
using System;
using System.Collections.Generic;

using Android.Content;
using Android.Views;
using Android.Graphics;
using Newtonsoft.Json;
using Android.Runtime;
using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;

namespace Renvaren.UI.MonoDroid.NewDetailView
{
	public abstract class NewDetailItemContainer : NewDetailItem, IDetailItemContainer
	{

		private List<NewDetailItem> _items;

		public NewDetailItemContainer(Context context) : base(context)
		{
			_items = new List<NewDetailItem>();

		}

		/// <summary>
		/// This constructor leaves _items null, which is why Dispose checks it before use.
		/// </summary>
		protected NewDetailItemContainer(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
		{
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				// Each child is disposed before the list is cleared and dropped, so no child
				// outlives its container.
				if (_items != null)
				{
					foreach (var item in _items)
					{
						DisposeItem(item);
					}
					_items.Clear();
					_items = null;
				}
				DetailView = null;
				ParentItem = null;

			}
			base.Dispose(disposing);
		}


		[JsonProperty("items")]
		public IDetailItem this[int index] { get { return _items[index]; } }

		public int Count { get { return _items.Count; } }

		internal bool AddBottomEmptyLine { get; set; }
		#region item methods

		internal abstract Rectangle GetItemRect(NewDetailItem item);

		internal abstract Point GetItemLocation(NewDetailItem item);

		/// <summary>
		/// A negative index appends, and the index actually used is returned. For example, with
		/// three items InsertItem(-1, x) inserts at 3 and returns 3. The item is not added as a
		/// view here.
		/// </summary>
		internal int InsertItem(int index, NewDetailItem item)
		{
			if (index < 0)
				index = _items.Count;
			item.ParentItem = this;
			_items.Insert(index, item);
			return index;
		}

		internal void RemoveItem(NewDetailItem item)
		{
			// The item is disposed and detached from the view tree before it leaves the list.
			DisposeItem(item);
			_items.Remove(item);
		}

		/// <summary>
		/// Flattens the tree depth-first in pre-order, so each container appears before its own
		/// descendants.
		/// </summary>
		internal void VisitItems(IList<NewDetailItem> items)
		{
			foreach (var item in _items)
			{
				items.Add(item);
				var c = item as NewDetailItemContainer;
				if (c != null)
					c.VisitItems(items);
			}

		}

		internal abstract bool SelectNextItemIfHasTextInput(NewDetailItem item);

		/// <summary>
		/// Keeps view membership in step with visibility. The InLayout variants change children
		/// without requesting a new layout, and Invalidate then forces a redraw.
		/// </summary>
		internal virtual void OnItemLayoutChanged(NewDetailItem item)
		{
			if (!item.IsVisible && item.Parent != null)
			{
				RemoveViewInLayout(item);
				Invalidate();
			}
			else if (item.IsVisible && item.Parent == null)
			{
				var measuredWidth = item.MeasuredWidth;
				var measuredHeight = item.MeasuredHeight;
				AddViewInLayout(item, -1, new ViewGroup.LayoutParams(measuredWidth, measuredHeight));
				Invalidate();
			}
			OnItemLayoutChanged();
		}

		internal virtual bool CanEditInline
		{
			get { return true; }
		}

		protected override void OnAttachedToWindow()
		{
			base.OnAttachedToWindow();

			foreach (var item in GetVisibleItems())
			{
				if (item.Parent == null)
				{
					var measuredWidth = item.MeasuredWidth;
					var measuredHeight = item.MeasuredHeight;
					AddViewInLayout(item, -1, new ViewGroup.LayoutParams(measuredWidth, measuredHeight));
				}
			}

		}
		#endregion


		#region INewDetailItem

		public override bool HasKeyboardInput
		{
			get
			{
				foreach (var item in _items)
				{
					if (item.HasKeyboardInput)
						return true;
				}
				return false;
			}
		}

		/// <summary>
		/// Passing null lets the subclass choose the first eligible item as the edit target.
		/// </summary>
		public override void StartEdit()
		{
			SelectNextItemIfHasTextInput(null);
		}


		#endregion

		#region container methods

		protected List<NewDetailItem> Items { get { return _items; } }

		protected List<NewDetailItem> GetVisibleItems()
		{
			List<NewDetailItem> visible = new List<NewDetailItem>();
			foreach (var item in _items)
			{
				if (item.IsVisible)
					visible.Add(item);
			}
			return visible;
		}
		#endregion


		/// <summary>
		/// Only non-container children are detached from DetailView and ParentItem here, and the
		/// selection is cleared if it points at them. Containers clear these fields in their own
		/// Dispose.
		/// </summary>
		private void DisposeItem(NewDetailItem item)
		{
			if (!(item is NewDetailItemContainer))
			{
				item.DetailView = null;
				item.ParentItem = null;

				if (DetailView != null && DetailView.SelectedItem == item)
					DetailView.SelectedItem = null;
			}
			RemoveView(item);
			item.Dispose();
		}

	}
}
