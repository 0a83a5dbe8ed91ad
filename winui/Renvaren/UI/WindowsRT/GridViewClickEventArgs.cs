using System;

namespace Renvaren.UI.WindowsRT
{
	/// <summary>
	/// A view (card) of a FlexiGridView was clicked.
	/// </summary>
	public class GridViewClickEventArgs : EventArgs
	{
		public GridViewClickEventArgs(IView view)
		{
			View = view;
		}

		public IView View { get; }
	}
}
