using System;

namespace Renvaren.UI
{
	/// <summary>
	/// Provides methods for the <c>IForm</c> object.
	/// </summary>
	public static class IFormExtensions
	{
		/// <summary>
		/// Adds a view of the type <c>T</c> to the form and sets the name and the label.
		/// </summary>
		/// <typeparam name="T">Type of the view that will be created.</typeparam>
		/// <param name="form">Form on which a view will be created.</param>
		/// <param name="name">Name of the new view.</param>
		/// <param name="label">Label of the new view.</param>
		/// <returns>Created view.</returns>
		public static T AddView<T>(this IForm form, string name, string label) where T : IView
		{
			// Index -1 is passed to InsertView to append the view. The cast throws if the form
			// creates a view that is not a T.
			IView view = form.CreateView(typeof(T), name, label);
			form.InsertView(-1, view);
			return (T)view;
		}

		/// <summary>
		/// Same as the form overload, but the view is created by the container's form and inserted
		/// into the container itself.
		/// </summary>
		public static T AddView<T>(this IFlipView container, string name, string label) where T : IView
		{
			IView view = container.Form.CreateView(typeof(T), name, label);
			container.InsertView(-1, view);
			return (T)view;
		}

		/// <summary>
		/// Adds a filter list view to the form and sets the name and the label.
		/// </summary>
		/// <param name="form">Form on which a view will be created.</param>
		/// <param name="name">Name of the new FilterList.</param>
		/// <param name="label">Label of the new FilterList.</param>
		/// <returns>A new FilterListView object.</returns>
		public static IFilterListView AddFilterListView(this IForm form, string name = null, string label = null)
		{
			return form.AddView<IFilterListView>(name, label);
		}

		/// <summary>
		/// Adds a detail view to the form and sets the name and the label.
		/// </summary>
		/// <param name="form">Form on which a view will be created.</param>
		/// <param name="name">Name of the new DetailView.</param>
		/// <param name="label">Label of the new DetailView.</param>
		/// <returns>A new DetailView object.</returns>
		public static IDetailView AddDetailView(this IForm form, string name = null, string label = null)
		{
			return form.AddView<IDetailView>(name, label);
		}

		/// <summary>
		/// Invokes an action on the UI thread.
		/// </summary>
		/// <param name="form">Current form.</param>
		/// <param name="action">A delegate of the action.</param>
		/// <param name="parameter">Parameter passed to the action delegate.</param>
		public static void InvokeOnUIThread(this IForm form, Action<object> action, object parameter = null)
		{
			form.InvokeOnUIThread(action, parameter, 0);
		}

		/// <summary>
		/// Maximizes the form location and size.
		/// </summary>
		/// <param name="form">Form to maximize.</param>
		public static void Maximize(this IForm form)
		{
			form.Maximize(true, true);
		}

		/// <summary>
		/// Selects the first view with the given name; nothing changes when no view has it.
		/// </summary>
		public static void FindAndSetViewIndex(this IForm form, string name)
		{
			for (int i = 0; i < form.ViewCount; i++)
				if (form[i].Name == name)
				{
					form.SelectedViewIndex = i;
					return;
				}
		}

		/// <summary>
		/// Selects the nearest visible view at or left of the current selection. If there is none,
		/// it selects the first visible view from the start. Returns true only when the selection
		/// changed. If no view is visible the selection is left unchanged.
		/// </summary>
		public static bool EnsureViewVisible(this IForm form)
		{
			// search for first visible view preferring tabs on the left
			int index = form.SelectedViewIndex;
			bool anyVisible = false;
			// first, search left hand of selected index
			for (; index >= 0; --index)
				if (anyVisible = form[index].IsVisible)
					break;
			// if not found search right hand of the selected index
			if (!anyVisible)
			{
				index = 0;
				// This scan starts again from 0, not from the right of the selection, so views
				// left of it are checked a second time.
				for (; index < form.ViewCount; ++index)
					if (anyVisible = form[index].IsVisible)
						break;
			}
			if (anyVisible && index != form.SelectedViewIndex)
			{
				form.SelectedViewIndex = index;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Only hiding the currently selected view moves the selection; showing a view never does.
		/// </summary>
		public static void SetVisible(this IView view, bool isVisible)
		{
			view.IsVisible = isVisible;
			// if the active tab is hidden select the first visible tab on the left of the tab strip
			if (!isVisible && view.Form != null && view.Form.SelectedView == view)
				view.Form.EnsureViewVisible();
		}
	}
}
