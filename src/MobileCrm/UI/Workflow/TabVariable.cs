/*
 * Exposes each tab as five boolean properties for the rules. The tab is looked up by name in the
 * dictionary given at construction. All state other than visibility is read from and sent to the
 * BaseEntityForm assigned to Form. With Form unset, IsSelected, IsMaximized, IsExpanded and
 * IsLoaded all read false.
 */
using System;
using System.Collections.Generic;
using MobileCrm.Data;
using Renvaren.UI;

namespace MobileCrm.UI.Workflow
{
	/// <summary>
	/// The form's tabs by name: "Tabs.name.IsVisible", "IsSelected", "IsMaximized", "IsExpanded",
	/// "IsLoaded" (booleans, readable and writable).
	/// </summary>
	public class TabVariable : AbstractVariable
	{
		readonly Dictionary<string, IView> m_views;

		public TabVariable(Dictionary<string, IView> views)
		{
			m_views = views;
		}

		public BaseEntityForm Form { get; set; }

		IView FindView(string[] path)
		{
			IView view;
			// The path must be exactly "Tabs.name.Prop". A missing dictionary, an unknown tab name
			// and a wrong length all raise the same error.
			if (path.Length != 3 || m_views == null || !m_views.TryGetValue(path[1], out view))
				throw new InvalidOperationException("Invalid tab property '" + string.Join(".", path) + "'");
			return view;
		}

		public override object GetValue(string[] path)
		{
			var view = FindView(path);
			switch (path[2])
			{
				case "IsVisible": return view.IsVisible;
				// Selection is decided by comparing view references with the form's SelectedView.
				case "IsSelected": return Form != null && Form.Form.SelectedView == view;
				case "IsMaximized": return Form != null && Form.IsViewMaximized(path[1]);
				case "IsExpanded": return Form != null && Form.IsViewExpanded(path[1]);
				case "IsLoaded": return Form != null && Form.IsViewLoaded(path[1]);
			}
			throw new InvalidOperationException("Invalid tab property '" + string.Join(".", path) + "'");
		}

		public override void SetValue(string[] path, object value)
		{
			var view = FindView(path);
			// The value is converted before the property name is checked. So a value
			// Convert.ToBoolean rejects throws even when the property name is unknown.
			bool b = Convert.ToBoolean(value);
			switch (path[2])
			{
				case "IsVisible":
					view.IsVisible = b;
					break;
				case "IsSelected":
					// Only true selects a tab; false leaves the current selection unchanged. The
					// loop sets SelectedViewIndex to the position of the matching view.
					if (b && Form != null)
						for (int i = 0; i < Form.Form.ViewCount; i++)
							if (Form.Form[i] == view)
								Form.Form.SelectedViewIndex = i;
					break;
				case "IsMaximized":
					Form.MaximizeView(path[1], b);
					break;
				case "IsExpanded":
					Form.ExpandView(path[1], b);
					break;
				case "IsLoaded":
					Form.LoadView(path[1], b);
					break;
				default:
					throw new InvalidOperationException("Invalid tab property '" + string.Join(".", path) + "'");
			}
		}

		public override CrmType GetValueType(string[] path)
		{
			// Called only to validate the path, since every accepted property is Boolean.
			FindView(path);
			return CrmType.Boolean;
		}
	}
}
