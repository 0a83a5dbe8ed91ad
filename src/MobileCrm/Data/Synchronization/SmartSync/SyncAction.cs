/*
 * Two enums, one choosing a sync method and one a sync action.
 */
namespace MobileCrm.Data.Synchronization.SmartSync
{
	public enum SyncMethod
	{
		Default,
		FullSync,
		IncSync
	}

	public enum SyncAction
	{
		Sync,
		DownSync,
		UpSync
	}
}
