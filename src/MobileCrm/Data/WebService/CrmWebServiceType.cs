namespace MobileCrm.Data.WebService
{
	/// <summary>
	/// The kinds of CRM web service by their version number (LoginInfo.CrmWebServiceVersion, ICrmService.ServerVersion).
	/// </summary>
	public enum CrmWebServiceType
	{
		Crm4 = 4,
		Crm2011 = 5,
		RenvarenXrm = 1000,
		OfflineDb = 2000,
	}
}
