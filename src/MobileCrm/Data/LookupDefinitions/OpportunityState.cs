namespace MobileCrm.Data.LookupDefinitions
{
	/// <summary>
	/// The opportunity's state (statecode).
	/// </summary>
	public enum OpportunityState
	{
		Open = 0,
		Won = 1,
		Lost = 2,
	}
}
