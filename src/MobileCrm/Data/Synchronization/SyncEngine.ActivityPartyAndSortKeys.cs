using System;
using System.Linq;
using Renvaren.Common;

namespace MobileCrm.Data.Synchronization
{
	public partial class SyncEngine
	{
		/// <summary>
		/// Whether the entity's records have activity parties (an activity, or an entity with a party list).
		/// </summary>
		static bool IsActivityParty(MetaEntity meta)
		{
			return (meta.Attributes & EntityAttributes.IsActivity) != 0 || meta.Properties.Any(p => p.Type == CrmType.PartyList);
		}

		private partial class UploadRequest
		{
			/// <summary>
			/// The record's primary name (the sort key of the upload requests).
			/// </summary>
			public string PrimaryName
			{
				get { return RecordName; }
			}

			/// <summary>
			/// The sort key for uploading records in the order they were modified.
			/// </summary>
			public DateTime SortOrderBasedOnModifiedDate
			{
				get { return ModifiedOn.GetValueOrDefault(); }
			}
		}
	}
}
