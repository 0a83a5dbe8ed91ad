#pragma warning disable

namespace Renvaren.Common
{
	/// <summary>
	/// Each member is a single bit, so any combination can be held; None 0 means no bit is set.
	/// Bits 18 and 19 (262144, 524288) hold System and BusinessUnit.
	/// </summary>
	[System.Flags]
	public enum EntityAttributes : long
	{
		None = 0,
		IsActivity = 1,
		IsChild = 2,
		IsCustom = 4,
		IsIntersect = 8,
		IsRegularActivity = 16,
		IsOnlineOnly = 32,
		NoRead = 64,
		NoWrite = 128,
		NoCreate = 256,
		NoDelete = 512,
		NoAppend = 1024,
		NoAppendTo = 2048,
		NoAssign = 4096,
		NoShare = 8192,
		ConflictDeviceWins = 16384,
		ConflictUserAction = 32768,
		ConflictDeviceWinsFullUpload = 65536,
		IsVirtual = 131072,
		HasLookupLabels = 1048576,
		SyncLinked = 2097152,
		NoSyncLinked = 4194304,
		FullSync = 8388608,
		DatabaseAudit = 16777216,
		IncrementalSyncFilter = 33554432,
		DownloadAllLinkedSalesforceFiles = 67108864,
		NoVersionNumber = 134217728,
		SyncSalesforceEntityFeed = 268435456,
		UploadStatusWithData = 536870912,
		SyncSharedSalesforce = 1073741824,
		// Names the callers use for the same bits.
		Activity = IsActivity,
		Intersecting = IsIntersect,
		Join = IsIntersect,
		HasLabels = HasLookupLabels,
		ResolveLabels = HasLookupLabels,
		DeviceEntityWins = ConflictDeviceWins,
		CustomConflictResolution = ConflictUserAction,
		LinkedRecord = SyncLinked,
		ForceStrictSync = FullSync,
		NoRowVersion = NoVersionNumber,
		ChatterEnabled = SyncSalesforceEntityFeed,
		NotDownloadable = IsOnlineOnly,
		ServerReadOnly = NoWrite,
		// Bits the callers use that no bit above stands for; the ones past bit 31 need the long base type.
		System = 262144,
		BusinessUnit = 524288,
		Position = 1L << 32,
		FileStorage = 1L << 33,
		HasSyncDependents = 1L << 34,
		LinkedNotesCreateOnDemand = 1L << 35,
		Queued = 1L << 36,
		HasQueuedAttribute = 1L << 37,
		SharedEntity = 1L << 38,
		Denormal = 1L << 39,
		HasRowId = 1L << 40,
		IsManaged = 1L << 41,
		NoChildren = 1L << 42,
		Private = 1L << 43,
		TwoWaySync = 1L << 44,
		CreatableOnParent = 1L << 45,
		NewEntity = 1L << 46,
		ChildEntitiesSync = 1L << 47,
		NoTracking = 1L << 48,
		CanBeConnectedInFetch = 1L << 49,
	}

	[System.Flags]
	public enum EntityAttributes2
	{
		/// <summary>
		/// This is a separate flag set with its own bit positions. Value 1 here is not the same
		/// flag as IsActivity.
		/// </summary>
		None = 0,
		SalesforceQueryAllRecords = 1,
		NoDataverseCanUseTDS = 2,
		NoSalesforceAutoSplitFetches = 4,
		ExternalServer = 8,
	}
}
