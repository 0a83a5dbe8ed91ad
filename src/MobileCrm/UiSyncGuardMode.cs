/*
 * Guard levels numbered 0 to 2, from no action to blocking both save and sync.
 */
namespace MobileCrm
{
	public enum UiSyncGuardMode
	{
		NoAction = 0,
		BlockSave = 1,
		BlockSaveAndSync = 2,
	}
}
