using System;

namespace MobileCrm.Data.Customization
{
	/// <summary>
	/// The server ordered the application to be locked; the sync ends with SyncResult.AppLocked.
	/// </summary>
	public class LockAppException : Exception
	{
		public LockAppException(string message)
			: base(message)
		{
		}
	}
}
