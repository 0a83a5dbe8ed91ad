using System;
using System.Linq;

namespace MobileCrm.Data
{
	/// <summary>
	/// Specifies the attributes of the CRM entity.
	/// </summary>
	[Flags]
	public enum EntityAttributes
	{
		/// <summary>
		/// No attributes.
		/// </summary>
		None = 0,

		/// <summary>
		/// The CRM entity is an activity entity.
		/// </summary>
		IsActivity = 1,

		/// <summary>
		/// The CRM entity is a child entity.
		/// </summary>
		IsChild = 2,

		/// <summary>
		/// The CRM entity is a custom entity.
		/// </summary>
		IsCustom = 4,

		/// <summary>
		/// The CRM entity is an intersect entity.
		/// </summary>
		IsIntersect = 8,

		/// <summary>
		/// The CRM entity is a regular activity entity.
		/// </summary>
		IsRegularActivity = 16,

		/// <summary>
		/// The CRM entity is online-only.
		/// </summary>
		IsOnlineOnly = 32,

		/// <summary>
		/// The CRM entity is not readable.
		/// </summary>
		NoRead = 64,

		/// <summary>
		/// The CRM entity is not writable.
		/// </summary>
		NoWrite = 128,

		/// <summary>
		/// The CRM entity is not creatable.
		/// </summary>
		NoCreate = 256,

		/// <summary>
		/// The CRM entity is not deletable.
		/// </summary>
		NoDelete = 512,

		/// <summary>
		/// The CRM entity is not appendable.
		/// </summary>
		NoAppend = 1024,

		/// <summary>
		/// The CRM entity cannot be appended to.
		/// </summary>
		NoAppendTo = 2048,

		/// <summary>
		/// The CRM entity is not assignable.
		/// </summary>
		NoAssign = 4096,

		/// <summary>
		/// The CRM entity is not shareable.
		/// </summary>
		NoShare = 8192,

		/// <summary>
		/// The CRM entity wins in case of merge conflicts from the local database.
		/// </summary>
		ConflictDeviceWins = 0x4000,

		/// <summary>
		/// The CRM entity conflicts must be resolved by the user.
		/// </summary>
		ConflictUserAction = 0x8000,

		/// <summary>
		/// The CRM entity wins in case of merge conflicts from the local database and all entity is not uploaded only the changes.
		/// </summary>
		ConflictDeviceWinsFullUpload = 0X10000,

		/// <summary>
		/// The CRM entity has labels stored in a separate lookup table.
		/// </summary>
		HasLookupLabels = 0x100000,

		/// <summary>
		/// The CRM entity is uploaded/downloaded linked to mobile user.
		/// </summary>
		SyncLinked = 0x200000,

		/// <summary>
		/// The CRM entity is uploaded/downloaded unlinked from mobile user via link-entities.
		/// </summary>
		NoSyncLinked = 0x400000,

		/// <summary>
		/// The CRM entity records without reference to any downloaded records will be deleted and are not readable.
		/// </summary>
		FullSync = 0x800000,

		/// <summary>
		/// The CRM entity is stored in the audit and/or log table(s) in the mobile database.
		/// </summary>
		DatabaseAudit = 0x1000000,

		/// <summary>
		/// The CRM entity is using incremental sync filter.
		/// </summary>
		IncrementalSyncFilter = 0x2000000,

		/// <summary>
		/// SFDC = Download all linked files for files in this Salesforce Files parent entity.
		/// </summary>
		DownloadAllLinkedSalesforceFiles = 0x4000000,

		/// <summary>
		/// Do not add Version Number to the entity query result set.
		/// </summary>
		NoVersionNumber = 0x8000000,

		/// <summary>
		/// SFDC = Download attached FeedItemis for this Feed parent entity.
		/// </summary>
		SyncSalesforceEntityFeed = 0x10000000,

		/// <summary>
		/// SFDC = Support uploading status with record.
		/// </summary>
		UploadStatusWithData = 0x20000000,

		/// <summary>
		/// SFDC = Sync shared sObjects which belong to customer record share.
		/// </summary>
		SyncSharedSalesforce = 0x40000000
	}
}
