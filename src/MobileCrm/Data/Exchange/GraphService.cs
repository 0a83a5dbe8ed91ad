using Microsoft.Graph;
using MobileCrm.Data.Integration.GraphApi;

namespace MobileCrm.Data.Exchange
{
	/// <summary>
	/// Creates the Microsoft Graph client of an Exchange account, signed in through the identity provider.
	/// </summary>
	class GraphService
	{
		/// <summary>The permissions configured for the application (mail, calendar, contacts).</summary>
		static readonly string[] Scopes = { "https://graph.microsoft.com/.default" };

		internal GraphServiceClient GetGraphClient(IIdentityProvider identityProvider, ExchangeAccount account)
		{
			return MsalTokenProvider.GetGraphClient(identityProvider, account, Scopes);
		}
	}
}
