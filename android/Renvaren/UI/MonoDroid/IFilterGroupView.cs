/*
 * Contract for a view that shows a captioned FilterGroup, signals caption changes and can raise
 * filter changes.
 */
using Renvaren.UI.MonoDroid.NewDetailView;
using Renvaren.UI.MonoDroid.UltimateList;
using System;

namespace Renvaren.UI.MonoDroid
{
	public interface IFilterGroupView
	{
		string Caption { get; }

		event EventHandler CaptionFilterGroupChanged;

		FilterGroup FilterGroup { get; }

		void RaiseFilterChanged();
	}
}
