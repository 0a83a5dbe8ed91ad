/*
 * Toggle button for an entity list that switches whether related records are included. Each click
 * flips ShowRelated, writes the new value into the list's "include" filter and reloads the list.
 */
using Renvaren.UI;
using MobileCrm.UI;

namespace MobileCrm.Controllers.Activity
{
	internal class ShowRelatedButton : BaseListSearchButton, IListSearchButton
	{
		bool m_showRelated;

		public override bool AutoWidth => true;
		public override bool IsVisible => true;

		public override void OnClick(BaseEntityList controller)
		{
			ShowRelated = !ShowRelated;
			controller.ListView.FilterGroup["include"].SelectedValue = ShowRelated;
			controller.Reload();
		}

		public bool ShowRelated
		{
			get { return m_showRelated; }
			set
			{
				// OnChanged fires only when the value actually changes.
				if (m_showRelated != value)
				{
					m_showRelated = value;
					OnChanged();
				}
			}
		}

		public override bool HasValue => ShowRelated;
		public string Image => "DetailView.ShowRelated.png";
		public string Label => string.Empty;
		public string AccessibleLabel => Localization.Get("ActivityFilter.RelatedRecords");

		public override AppColor<T> GetColor<T>()
		{
			if (!HasValue) return base.GetColor<T>();
			// While active, the button uses the platform style's list-selection foreground color.
			return ((AppStyle<T>)(object)Platform.Instance.AppStyle).ListSelForeground;
		}
	}
}
