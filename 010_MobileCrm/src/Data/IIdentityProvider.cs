namespace MobileCrm.Data
{
	/// <summary>
	/// Supplies access tokens for the CRM, Exchange and SharePoint services, and shows an
	/// interactive sign-in that reports through a bool callback.
	/// </summary>
	public interface IIdentityProvider
	{
		string GetCrmAccessToken(string resource, SimpleLoginInfo login);

		string GetExchangeAccessToken(ExchangeAccount account);

		string GetSharePointAccessToken(SharePointAccount account, string resource);

		void ShowInteractiveLogin(System.Action<bool> continueWith);
	}
}
