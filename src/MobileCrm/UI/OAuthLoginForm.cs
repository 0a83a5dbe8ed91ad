/*
 * Login form that takes its redirect URI, login URL and state token from an OAuth client and has
 * that client redeem the received authorization code for the token.
 */
using MobileCrm.Data.WebService;

namespace MobileCrm.UI
{
  /// <summary>
  /// A form which loads an OAuth sign in page in a web view.
  /// </summary>
	public class OAuthLoginForm : BaseOAuthCodeReceiverForm
	{
		OAuthClient _oauthClient;

		public OAuthLoginForm(OAuthResource resources) : base(resources.ToString(), string.Empty, "https://www.oauth-vendor.example/oauth.html")
		{
			_oauthClient = new OAuthClient(resources);
		}

		protected override void Initialize()
		{
			RedirectUrl = _oauthClient.RedirectUri;
			AuthorizationUrl = _oauthClient.GetLoginUrl();
			AuthenticationStateToken = _oauthClient.State;
      
			base.Initialize();
		}

		protected override void ResolveTokenFromService(string code)
		{
			Token = _oauthClient.RedeemCode(code);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				// The client is disposed only on explicit disposal, not from a finalizer.
				_oauthClient.Dispose();
			}
			base.Dispose(disposing);
		}
	}
}
