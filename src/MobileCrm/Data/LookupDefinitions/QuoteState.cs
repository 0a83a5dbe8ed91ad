namespace MobileCrm.Data.LookupDefinitions
{
	/// <summary>
	/// The quote's state (statecode).
	/// </summary>
	public enum QuoteState
	{
		Draft = 0,
		Active = 1,
		Won = 2,
		Closed = 3,
	}
}
