using Renvaren.UI;

using MobileCrm;
using MobileCrm.Data;
using MobileCrm.Data.Crypto;
using MobileCrm.Data.WebService.Salesforce;
using MobileCrm.UI.Controllers;

namespace MobileCrm.UI
{
	public class SalesforceAuthorizationForm: BaseOAuthCodeReceiverForm
	{
		private readonly bool _isSandboxConnection;

		protected override void ResolveTokenFromService(string code)
		{
			// Result array order is access token, user id, refresh token, user name.
			using (var svc = new SalesforceService(null))
			{
				var accessToken = svc.GetOAuth2Tokens(code, _isSandboxConnection);
				Token = new OAuthToken()
				{
					AccessToken = accessToken[0],
					UserId = accessToken[1],
					RefreshToken = accessToken[2],
				};
				this.UserName = accessToken[3];
			}
		}
	}
}
