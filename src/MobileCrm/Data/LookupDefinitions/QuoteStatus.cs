namespace MobileCrm.Data.LookupDefinitions
{
	/// <summary>
	/// The quote's status reason (statuscode) used when a draft quote is activated.
	/// </summary>
	public enum QuoteStatus
	{
		Active = 2,
	}
}
