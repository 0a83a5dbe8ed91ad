using MobileCrm.Data.Online;

namespace MobileCrm.UI.Salesforce.Chatter
{
	/// <summary>
	/// Loads a page of records on the online or offline queue; records loaded online are also kept in
	/// the local database (those not stored there yet), so the feed can be shown offline later.
	/// </summary>
	internal class LoadWithOfflineCacheRequest : LoadRequest
	{
		public void Execute()
		{
			OnlineRepository.AddRequest(this, IsOnline);
		}

		public override void Completed()
		{
			base.Completed();
			// After the callback has used the records: CacheEntityRequest turns them into new local rows.
			if (IsOnline && Exception == null && Result != null && Result.Count > 0)
				OnlineRepository.AddRequest(new Chat.CacheEntityRequest { Entities = Result }, false);
		}
	}
}
