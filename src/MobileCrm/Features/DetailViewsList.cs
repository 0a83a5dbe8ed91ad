using System.Collections.Generic;
using Renvaren.UI;

namespace MobileCrm.Features
{
	/// <summary>
	/// The detail views (sections) of a form, kept in the order they were added, so redraw can be switched on all at once.
	/// </summary>
	internal class DetailViewsList : List<IDetailView>
	{
		public DetailViewsList(int capacity) : base(capacity) { }

		public void SetRedraw(bool redraw)
		{
			foreach (var view in this)
				view.SetRedraw(redraw);
		}
	}
}
