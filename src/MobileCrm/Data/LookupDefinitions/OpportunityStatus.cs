namespace MobileCrm.Data.LookupDefinitions
{
	/// <summary>
	/// The opportunity's status reason (statuscode) when it is closed (the same defaults DatabaseService.UpdateQuoteStatus uses).
	/// </summary>
	public enum OpportunityStatus
	{
		Won = 3,
		Lost = 4,
	}
}
