using System;

namespace MobileCrm.Data.Customization
{
	/// <summary>
	/// The server ordered this device's data to be wiped; the sync ends with SyncResult.Wiped.
	/// </summary>
	public class WipeoutException : Exception
	{
		public WipeoutException(string message)
			: base(message)
		{
		}
	}
}
