/*
 * Event arguments carrying one settable integer counter, given at construction.
 */
using System;

namespace MobileCrm.UI
{
	public class AutoRefreshEventArgs: EventArgs
	{
		public int Counter { get; set; }
		public AutoRefreshEventArgs(int counter)
		{
			Counter = counter;
		}
	}
}
