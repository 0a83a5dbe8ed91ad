/*
 * Signals a locked database; its message comes from localized text.
 */
namespace MobileCrm.Data.Synchronization
{
	public class DbLockedException : System.Exception
	{
		public DbLockedException()
			: base(Localization.Get("Sync.DbLocked"))
		{
		}
	}
}
