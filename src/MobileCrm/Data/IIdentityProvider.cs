/*
 * Contract for getting access tokens for CRM, Exchange, SharePoint and, asynchronously and
 * cancellably, Graph, plus an interactive login that reports its outcome through a boolean
 * callback.
 */
namespace MobileCrm.Data
{
	public interface IIdentityProvider
	{
		string GetCrmAccessToken(string resource, SimpleLoginInfo login);

		string GetExchangeAccessToken(ExchangeAccount account);

		System.Threading.Tasks.Task<string> GetGraphAccessToken(ExchangeAccount account, string[] scopes, System.Threading.CancellationToken cancellationToken);

		string GetSharePointAccessToken(SharePointAccount account, string resource);

		void ShowInteractiveLogin(System.Action<bool> continueWith);
	}
}
