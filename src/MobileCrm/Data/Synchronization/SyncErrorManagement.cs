/*
 * Defines how a sync run and its conflicts are reported: SyncResult outcome flags, the conflict
 * callback delegate, and enums for conflict resolution, exception kinds and entity actions.
 */
using System;

using Renvaren.Data;
using MobileCrm.Data.WebService;
using Thread = System.Threading.Thread;


namespace MobileCrm.Data.Synchronization
{
	/// <summary>
	/// Each value is a distinct power of two, so outcomes combine with bitwise OR. Normal is 0, so
	/// test it by equality, because HasFlag(Normal) is always true.
	/// </summary>
	[Flags]
	public enum SyncResult
	{
		Normal = 0,
		CustomizationReady = 1,
		CustomizationDownloaded = 2,
		Wiped = 4,
		UploadErrors = 8,
		
		AppLocked = 16,
		Aborted = 32,
		AdminFullSync = 64,
		
		WebError = 128,
		ConnectFailed = 256,
		OAuthError = 512,
		RestartSyncInBackground = 1024,

		Warning = 2048,
		ChangeXrmServerPassword = 4096,
		
		MissingAppProject = 8192,
		DocuSignConsentNeeded = 16384, 
		MetadataChanged = 32768,
		RejectedEntities = 65536,
		RejectedRelationships = 131072,
	}

	public delegate void SyncConflict(object sender, ConflictDetectedEventArgs args);
#region extended conflict outcome
    /// <summary>
    /// Default equals ServerEntityWins (1), so both names compare equal.
    /// </summary>
    public enum ConflictResolution { ServerEntityWins = 1, DeviceEntityWins = -1, CustomHandling = 0, Default = ServerEntityWins }
#endregion

	
    public enum ExceptionKind { Update, Create, Delete, Status, Conflict, Assign, SyncInProgress, SendEmail, ConflictResolvedAsDeviceWins, MissingMetadata, PropertyTypeChanged, MoveToRenvarenResolution, Merge, SharingLost }
	public enum EntityAction { Create, Delete, Update }

   
}
