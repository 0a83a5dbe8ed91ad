namespace MobileCrm.Data.Google
{
	/// <summary>
	/// Parameters of the Gmail history listing (users.history.list): changes after StartHistoryId, MaxResults a
	/// page (0: the server's default).
	/// </summary>
	public class HistoryQuery
	{
		public HistoryQuery(int maxResults)
		{
			MaxResults = maxResults;
		}

		public int MaxResults { get; set; }
		public ulong StartHistoryId { get; set; }
	}
}
