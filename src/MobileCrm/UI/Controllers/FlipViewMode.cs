/*
 * Flags for a flip view: the low values 1 to 3 pick the initial view, and InitialCalendar equals
 * InitialMap | InitialChart, so those are read as a number. The higher bits disable views or
 * enable actions.
 */
using System;

namespace MobileCrm.UI.Controllers
{
	[Flags]
	public enum FlipViewMode
	{
		None = 0,
		InitialMap = 1,
		InitialChart = 2,
		InitialCalendar = 3,

		DisableList = 16,
		DisableMap = 32,
		DisableChart = 64,
		DisableCalendar = 128,
		/// <summary>No map, chart or calendar: the list only.</summary>
		Disable = DisableMap | DisableChart | DisableCalendar,

		Filter = 256,
		AllowEdit = 512,
		AllowNew = 1024,
		AllowCancel = 2048,
		AcceptButton = 4096,
	}
}
