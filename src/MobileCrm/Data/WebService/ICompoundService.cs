namespace MobileCrm.Data.WebService {
	/// <summary>
	/// Abstraction of webservice that can serve more CRM types
	/// </summary>
	public interface ICompoundService
	{
		/// <summary>
		/// Gets the cloud service (if available) for the current connection
		/// </summary>
		ICrmService RenvarenMobileService { get; }
	}
}
