/*
 * Runs a generic OAuth authorization-code sign-in for a configured server account. The constructor
 * builds the authorization URL with a random state token, and when the base form receives the
 * code, ResolveTokenFromService exchanges it through a GenericOAuthService, requesting OpenID
 * handling only when the account's scopes contain "openid" and passing the account's resource URL.
 */
using System;

using Renvaren.UI;

using MobileCrm;
using MobileCrm.Data;
using MobileCrm.Data.Crypto;
using MobileCrm.Data.Integration;
using MobileCrm.UI.Controllers;

namespace MobileCrm.UI
{
	public class OAuthAuthorizationForm : BaseOAuthCodeReceiverForm
	{
		private string m_resource;             
		private bool m_isOpenId;
		private GenericOAuthService m_OAuthService;

		private string authenticationStateToken
		{
			get
			{
				// Each read returns a new value: 90 random bytes, which Base64-encode to exactly
				// 120 characters, so the constructor reads it only once and keeps the result.
				return Convert.ToBase64String(EncryptedFile.GetRandomBytes(90));
			}
		}

		public OAuthAuthorizationForm(OAuthServerAccount serverAccount, bool forceLogin=false):
			base(serverAccount.ConfigurationName, "", serverAccount.RedirectUrl)
		{
			this.AuthenticationStateToken = this.authenticationStateToken;
			this.AuthorizationUrl = GenericOAuthService.CreateAuthorizationUrl(
				serverAccount.Token.ClientId,
				serverAccount.AuthorizationUrl,
				serverAccount.Scopes,
				this.AuthenticationStateToken,
				serverAccount.RedirectUrl,
				forceLogin
			);

			this.m_OAuthService = new GenericOAuthService(serverAccount);
			if (string.IsNullOrEmpty(serverAccount.Scopes) || serverAccount.Scopes.IndexOf("openid") <= -1)
			{
				this.m_isOpenId = false;
			}
			else
			{
				this.m_isOpenId = true;
			}
			this.m_resource = serverAccount.ResourceUrl;
		}

		protected override void ResolveTokenFromService(string code)
		{
			using (var svc = this.m_OAuthService)
			{
				this.Token = svc.GetAccessToken(code, this.m_resource, this.m_isOpenId);
			}
		}
	}
}
