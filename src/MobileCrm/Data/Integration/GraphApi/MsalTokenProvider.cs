/*
 * Supplies Microsoft Graph access tokens by asking an identity provider for a token for one
 * account and one set of scopes. The static factory wraps this provider in a bearer-token
 * authentication provider and hands it to a new Graph client. Each request that client sends then
 * gets its token through GetAuthorizationTokenAsync, which ignores the request URI and any extra
 * context.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Kiota.Abstractions.Authentication;

namespace MobileCrm.Data.Integration.GraphApi
{
    internal partial class MsalTokenProvider : IAccessTokenProvider
    {
        private readonly IIdentityProvider _identityProvider;
        private readonly string[] _scopes;
        private readonly ExchangeAccount _account;

        /// <summary>
        /// Built with no hosts listed.
        /// </summary>
        AllowedHostsValidator IAccessTokenProvider.AllowedHostsValidator { get; } = new AllowedHostsValidator();

        public MsalTokenProvider(IIdentityProvider identityProvider, ExchangeAccount account, string[] scopes)
        {
            _identityProvider = identityProvider;
            _account = account;
            _scopes = scopes;
        }

        Task<string> IAccessTokenProvider.GetAuthorizationTokenAsync(System.Uri uri, Dictionary<string, object>? additionalAuthenticationContext, CancellationToken cancellationToken)
        {
            return _identityProvider.GetGraphAccessToken(_account, _scopes, cancellationToken);
        }

        /// <summary>
        /// A null baseUrl leaves the client on its default Graph endpoint.
        /// </summary>
        public static Microsoft.Graph.GraphServiceClient GetGraphClient(IIdentityProvider identityProvider, ExchangeAccount account, string[] scopes, string? baseUrl = null)
        {
            return new Microsoft.Graph.GraphServiceClient(new BaseBearerTokenAuthenticationProvider(
                new MsalTokenProvider(identityProvider, account, scopes)),
                baseUrl);
        }
    }

}
