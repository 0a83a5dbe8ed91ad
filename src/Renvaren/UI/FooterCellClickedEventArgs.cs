/*
 * Event data holding the index of a clicked footer cell, set once in the constructor.
 */
using System;

namespace Renvaren.UI
{
	public class FooterCellClickedEventArgs : EventArgs
	{
		public int CellIndex { get; private set; }

		public FooterCellClickedEventArgs(int cellIndex)
		{
			CellIndex = cellIndex;
		}
	}
}
