/*
 * View option flags, each a separate bit from bit 12 upward; None is zero.
 */
using System;

namespace MobileCrm.UI
{
	[Flags]
	public enum ViewOptions
	{
		None = 0,

		//internal view options
		IsHidden = 1 << 12,
		OnlineOnly = 1 << 13,
		OfflineOnly = 1 << 14,
		UseSyncFilter = 1 << 15,
		HasGPS = 1 << 16,
		HasDate = 1 << 17,
	}
}
