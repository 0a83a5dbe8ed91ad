// Stands in for Auth0.OidcClient.Auth0Client / Auth0ClientOptions: the OpenID Connect sign-in against the Auth0 domain,
// done by IdentityModel.OidcClient.
using System;
using System.Threading.Tasks;
using IdentityModel.OidcClient;
using IdentityModel.OidcClient.Browser;

namespace Auth0.OidcClient
{
	public class Auth0ClientOptions
	{
		public string Domain { get; set; }
		public string ClientId { get; set; }
		public string Scope { get; set; } = "openid profile email";
		public TimeSpan? MaxAge { get; set; }
		public string RedirectUri { get; set; }
		public IBrowser Browser { get; set; }
	}

	public class Auth0Client
	{
		readonly Auth0ClientOptions _options;
		readonly IdentityModel.OidcClient.OidcClient _client;

		public Auth0Client(Auth0ClientOptions options)
		{
			_options = options;
			_client = new IdentityModel.OidcClient.OidcClient(new OidcClientOptions
			{
				Authority = "https://" + options.Domain,
				ClientId = options.ClientId,
				Scope = options.Scope,
				RedirectUri = options.RedirectUri,
				Browser = options.Browser,
			});
		}

		public Task<LoginResult> LoginAsync()
		{
			var request = new LoginRequest();
			if (_options.MaxAge.HasValue)
				request.FrontChannelExtraParameters = new IdentityModel.Client.Parameters { { "max_age", ((int)_options.MaxAge.Value.TotalSeconds).ToString() } };
			return _client.LoginAsync(request);
		}
	}
}
