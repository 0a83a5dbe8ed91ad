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

		/// <summary>
		/// Opens the Salesforce sign-in page (the sandbox one for a sandbox connection); the code
		/// comes back to the default redirect URL that GetOAuth2Tokens also sends.
		/// </summary>
		public SalesforceAuthorizationForm(bool isSandboxConnection)
			: base("Salesforce", (isSandboxConnection ? "https://test.salesforce.com" : "https://login.salesforce.com")
				+ "/services/oauth2/authorize?response_type=code&client_id=" + System.Uri.EscapeDataString(Configuration.Instance.Settings.ProtectedSettings.Secrets.SalesforceClientId)
				+ "&redirect_uri=" + System.Uri.EscapeDataString("https://www.crm-vendor.example/oauth.html"))
		{
			_isSandboxConnection = isSandboxConnection;
		}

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
