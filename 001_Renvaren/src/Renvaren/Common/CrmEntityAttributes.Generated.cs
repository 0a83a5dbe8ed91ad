#pragma warning disable

namespace Renvaren.Common
{
	/// <summary>
	/// Each member is a single bit, so any combination can be held; None 0 means no bit is set.
	/// Bits 18 and 19, values 262144 and 524288, are unassigned.
	/// </summary>
	[System.Flags]
	public enum EntityAttributes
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
	}
}
