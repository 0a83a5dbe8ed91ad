/*
 * Bit flags that each switch off one part of a sync and can be combined.
 */
namespace MobileCrm.Data.Synchronization.SmartSync
{
	[System.Flags]
	public enum SyncFlags
	{
		None = 0,
		NoCustomizationCheck = 0x1,
		NoPreparation = 0x2,
		NoRemoteConflicts = 0x4,
		NoSyncDeletes = 0x8,
		NoEntityImages = 0x10,
		NoSyncShared = 0x20,
		NoDocuments = 0x40,
		NoAttachments = 0x80,
		NoExchange = 0x100,
		/// <summary>
		/// 0xFF sets all eight flags from 0x1 to 0x80, but not NoExchange or NoCleanup.
		/// </summary>
		OnlyCoreModules = 0xFF,
		NoCleanup = 0x200
	}
}
