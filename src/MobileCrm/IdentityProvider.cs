/*
 * Gets OAuth sign-ins and access tokens for the CRM organization and for Exchange and SharePoint
 * accounts through MSAL public client apps, and for Auth0 through an OIDC client that uses an
 * embedded form as its browser. The Authenticate methods sign in interactively and record the
 * account. The Get…AccessToken methods then serve tokens from an in-memory dictionary keyed by
 * "crm:", "ex:" or "sp:" plus a resource, refreshing an entry under a lock once its buffered
 * expiry has passed. One MSAL app is kept for CRM and one for services, and each is rebuilt when
 * its settings change. Every app built here shares one MSAL token cache, saved to an encrypted
 * file through SecureStorage.
 */
using System;
using MobileCrm.Controllers;
using MobileCrm.Data;
using MobileCrm.Data.Crypto;
using MobileCrm.Data.Exchange;
using MobileCrm.Data.WebService;
using MobileCrm.Data.WebService.Crm2011;
using MobileCrm.UI;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Broker;
using Microsoft.IdentityModel.Tokens;
using Renvaren.UI;
using System.Linq;
using IdentityModel.OidcClient.Browser;
using Browser = IdentityModel.OidcClient.Browser;

namespace MobileCrm
{
    public class IdentityProvider : IIdentityProvider
    {
        /// <summary>
        /// Modal form that serves as the OIDC browser. InvokeAsync stores the start and end URLs
        /// and shows the form, and Initialize loads the start URL. The first navigation whose URL
        /// begins with the end URL completes the pending task, with that full URL as the response.
        /// Closing the form before that point cancels the task instead.
        /// </summary>
        private class Auth0Browser : FormController, Browser.IBrowser
        {
            private IDocumentView _view;
            private string _authUrl;
            private string _redirectUrl;
            /// <summary>
            /// Result of the login now in progress; it is set to null once completed or canceled,
            /// so CloseForm cannot complete it a second time.
            /// </summary>
            private TaskCompletionSource<BrowserResult> _tcs;

            protected override void Initialize()
            {
                base.Initialize();

                m_form.Caption = Localization.Get("LoginForm.Auth0LoginCaption");
                _view = m_form.AddView<IDocumentView>("Auth0", "Auth0");
                if (_view is IDocumentView2 v2)
                {
                    v2.ExplicitUserAgent = System.Net.HttpRequestFactory.DefaultUserAgent;
                }
                _view.LoadSettings |= WebDocumentLoadSettings.ClearHistory;
                _view.Load(_authUrl, "text/html", null);
                _view.CreateJavascriptBridge().DocumentLoadStarted += OnDocumentLoadStarted;
            }

            async Task<BrowserResult> Browser.IBrowser.InvokeAsync(BrowserOptions options, System.Threading.CancellationToken cancellationToken)
            {
                _tcs = new TaskCompletionSource<BrowserResult>(cancellationToken);
                _authUrl = options.StartUrl;
                _redirectUrl = options.EndUrl;

                // The task is captured before ShowModal because the redirect handler or CloseForm
                // clears _tcs, which can happen before ShowModal returns.
                Task<BrowserResult> loginTask = _tcs.Task;
                ShowModal(null);
                return await loginTask;
            }

            private void OnDocumentLoadStarted(object sender, DocumentLoadStartedEventArgs e)
            {
                // The navigation to the redirect URL is cancelled so the page never loads. The
                // whole URL, query included, is handed to the OIDC client as the response.
                if(e.Url.StartsWith(_redirectUrl))
                {
                    e.Cancel = true;
                    _tcs.SetResult(new BrowserResult { Response = e.Url, ResultType = BrowserResultType.Success });
                    _tcs = null;
                    // The base CloseForm is called rather than the override, so the task that has
                    // just completed is not also canceled; the close is posted to the UI thread.
                    m_form.InvokeOnUIThread(_ => base.CloseForm());
                }
            }

            /// <summary>
            /// If the form closes while a login is still pending, for example when the user
            /// dismisses it, the awaited task is canceled and InvokeAsync ends with a cancellation.
            /// </summary>
            public override void CloseForm()
            {
                if (_tcs != null)
                {
                    _tcs.SetCanceled();
                    _tcs = null;
                }

                base.CloseForm();
            }
        }

        public const string MSALUrlScheme = "msal00000000-0000-0000-0000-000000000000";
        
        private const string CacheFile = "mobilecrm.msalcache";
        /// <summary>
        /// Subtracted from each expiry stored here, so a token counts as expired five minutes
        /// before its real end.
        /// </summary>
        private static readonly TimeSpan AccessTokenExpirationBuffer = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Static, so every instance and both MSAL apps serialize their reads and writes of the one
        /// cache file.
        /// </summary>
        private static readonly object _cacheFileLock = new object();
        private SecureStorage m_secureStorage;
        private AppSettings m_settings;
        private IPublicClientApplication m_crmApp;
        /// <summary>
        /// Organization URL that m_crmApp was built for; GetCrmApp compares it with the requested
        /// URL to decide whether to rebuild the app.
        /// </summary>
        private string m_organizationUrl;
        private IPublicClientApplication m_serviceApp;
        private object m_tokenCacheLock = new object();
        /// <summary>
        /// Keyed by "crm:", "ex:" or "sp:" plus the resource URL; it is read and changed only under
        /// m_tokenCacheLock.
        /// </summary>
        private Dictionary<string, TokenCacheItem> m_tokenCache = new Dictionary<string, TokenCacheItem>();

        public IdentityProvider(AppSettings settings)
        {
            m_settings = settings;
            m_secureStorage = new SecureStorage(Configuration.Instance);
        }

        /// <summary>
        /// Each key's next token request then goes through a refresh; the persisted MSAL cache is
        /// left as it is.
        /// </summary>
        public void ClearTokenCache()
        {
            lock (m_tokenCacheLock)
            {
                m_tokenCache.Clear();
            }
        }

        public void ShowInteractiveLogin(Action<bool> continueWith)
        {
            HomeForm.Instance.ShowLogin(continueWith);
        }

        #region Authentication

        /// <summary>
        /// Signs in interactively with the CRM app built for the normalized URL. It asks for
        /// user_impersonation on the organization and consent to Exchange, site and file scopes in
        /// the same dialog. Only the user name is returned; the tokens stay in the MSAL cache for
        /// later silent calls.
        /// </summary>
        public async Task<OAuthToken> AuthenticateCrm(string organizationUrl)
        {
            organizationUrl = WebServiceBase.FixUrl(organizationUrl, true);
            var app = await GetCrmApp(organizationUrl);
            string appResource = $"crm:{organizationUrl}";
            string[] scopeList = new[] { $"{organizationUrl}/user_impersonation" };
            string[] nmdScopeList = new[] { "EWS.AccessAsUser.All", "Sites.Manage.All", "Sites.ReadWrite.All", "Files.ReadWrite.All" };
            AuthenticationResult result = await AuthenticateInternal(app, appResource, scopeList, nmdScopeList);
            return new OAuthToken 
            { 
                UserName = result.Account.Username,
            };
        }

        /// <summary>
        /// MaxAge of zero asks the identity provider to authenticate the user again. The result
        /// carries the refresh and identity tokens but no access token, and the access expiry is
        /// the identity token's expiry minus the buffer.
        /// </summary>
        public async Task<OAuthToken> AuthenticateAuth0(string domain, string clientId)
        {
            Auth0.OidcClient.Auth0Client auth0Client = new Auth0.OidcClient.Auth0Client(new Auth0.OidcClient.Auth0ClientOptions
            {
                Domain = domain,
                ClientId = clientId,
                Scope = "openid profile email offline_access",
                MaxAge = TimeSpan.Zero,
                RedirectUri = "https://auth0-redirect.example/callback",
                Browser = new Auth0Browser()
            });
            var result = await auth0Client.LoginAsync();
            var handler = new System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler();
            // The JWT is decoded here only to read ValidTo (UTC).
            var jwtSecurityToken = handler.ReadJwtToken(result.IdentityToken);

            return new OAuthToken
            {
                UserName = result.User.Identity.Name,
                RefreshToken = result.RefreshToken,
                AccessExpireDate = jwtSecurityToken.ValidTo - AccessTokenExpirationBuffer,
                IdToken = result.IdentityToken
            };
        }

        /// <summary>
        /// The e-mail is taken from the email claim; failing that, Exchange.GetEmail is asked, and
        /// the user name is the last fallback.
        /// </summary>
        public async Task AuthenticateExchange(ExchangeAccount account)
        {
            IPublicClientApplication app = GetServiceApp();
            string appResource = "ex:" + (string.IsNullOrEmpty(account.Url) ? "https://outlook.office365.com" : account.Url);
            string[] scopeList = OAuthClient.GetScopes(OAuthResource.Exchange, null).Split(' ');

            AuthenticationResult result = await AuthenticateInternal(app, appResource, scopeList);
            account.MSALAccountId = result.Account.HomeAccountId.Identifier;
            account.UserName = result.Account.Username;
            account.Email = result.ClaimsPrincipal.FindFirst("email")?.Value;
            if (string.IsNullOrEmpty(account.Email))
            {
                account.Email = Exchange.GetEmail(account);
            }
            if (string.IsNullOrEmpty(account.Email))
            {
                account.Email = account.UserName;
            }
        }

        /// <summary>
        /// Same flow as AuthenticateExchange, with SharePoint scopes and no e-mail lookup.
        /// </summary>
        public async Task AuthenticateSharePoint(ServerAccount account)
        {
            IPublicClientApplication app = GetServiceApp();
            string appResource = "sp:common";
            string[] scopeList = OAuthClient.GetScopes(OAuthResource.SharePoint, null).Split(' ');

            AuthenticationResult result = await AuthenticateInternal(app, appResource, scopeList);
            account.MSALAccountId= result.Account.HomeAccountId.Identifier;
            account.UserName = result.Account.Username;
        }

        private async Task<AuthenticationResult> AuthenticateInternal(IPublicClientApplication app, string key, IEnumerable<string> scopes, IEnumerable<string> extraScopes = null)
        {
            // Select, SelectWithBroker and Off show the account picker. Any other mode uses
            // NoPrompt, which takes the signed-in account without asking.
            Prompt prompt = m_settings.MSALMode switch
            {
                MSALMode.Select or MSALMode.SelectWithBroker or MSALMode.Off => Prompt.SelectAccount,
                _ => Prompt.NoPrompt
            };
            var tokenBuilder = app.AcquireTokenInteractive(scopes)
                .WithPrompt(prompt);
            if (extraScopes != null)
            {
                // Extra scopes are consented in the same dialog but are not part of the returned
                // token.
                tokenBuilder = tokenBuilder.WithExtraScopesToConsent(extraScopes);
            }
            return await tokenBuilder.ExecuteAsync().ConfigureAwait(false);
        }

        #endregion

        #region Access Token
        /// <summary>
        /// Returns the cached CRM token or, when it is missing or expired, gets one silently for
        /// the cached MSAL account whose user name matches the configured one, ignoring case. The
        /// caller's thread blocks until MSAL answers.
        /// </summary>
        public string GetCrmAccessToken(string resource, SimpleLoginInfo login)
        {
            return GetAccessToken($"crm:{resource}", item =>
            {
                string[] scopeList = new[] { $"{resource}/user_impersonation" };
                // GetCrmApp is called without a URL, so it uses the configured organization URL;
                // if that differs from the URL the app was built for, the app is rebuilt and its
                // tenant is looked up again.
                Task<AuthenticationResult> task = GetCrmApp().ContinueWith(async result =>
                {
                    var app = result.Result;
                    IEnumerable<IAccount> accounts = await app.GetAccountsAsync();
                    string name = m_settings.UserName;
                    var account = accounts.FirstOrDefault(a => string.Equals(a.Username, name, StringComparison.OrdinalIgnoreCase));
                    if(account == null)
                    {
                        // With no matching account a silent call cannot succeed; this UI-required
                        // exception surfaces through GetResult and out of GetAccessToken.
                        throw new MsalUiRequiredException("user_null", "MSAL has no cached account for user " + name);
                    }
                    return await app.AcquireTokenSilent(scopeList, account).ExecuteAsync();
                }).Unwrap();
                
                AuthenticationResult authResult = task.GetAwaiter().GetResult();
                item.ExpiresOn = authResult.ExpiresOn - AccessTokenExpirationBuffer;
                item.AccessToken = authResult.AccessToken;
            });
        }

        public string GetExchangeAccessToken(ExchangeAccount account)
        {
            // An empty account URL maps to the Office 365 host, which gives the same resource that
            // AuthenticateExchange uses.
            string resource = account.Url;
            if (string.IsNullOrEmpty(resource))
            {
                resource = "https://outlook.office365.com";
            }
            return GetAccessToken($"ex:{resource}", item => RefreshToken(item, account, resource));
        }

        public async Task<string> GetGraphAccessToken(ExchangeAccount account, string[] scopes, System.Threading.CancellationToken cancellationToken)
        {
            // The Graph mail client signs in with the account's MSAL account, like RefreshMSALToken.
            var app = GetServiceApp();
            // Not cached in m_tokenCache: each call asks MSAL silently, by the stored account id
            // when there is one and otherwise with the configured user name as login hint.
            IAccount msalAccount = account.MSALAccountId != null ? await app.GetAccountAsync(account.MSALAccountId) : null;
            AuthenticationResult result = msalAccount != null
                ? await app.AcquireTokenSilent(scopes, msalAccount).ExecuteAsync(cancellationToken)
                : await app.AcquireTokenSilent(scopes, m_settings.UserName).ExecuteAsync(cancellationToken);
            return result.AccessToken;
        }

        public string GetSharePointAccessToken(SharePointAccount account, string resource)
        {
            // A null account is treated as a new SharePoint Online account.
            account ??= new SharePointAccount { ServerType = SharePointAccountType.Online };
            return GetAccessToken($"sp:{resource}", item => RefreshToken(item, account, resource));
        }

        /// <summary>
        /// Chooses how to refresh by account kind. MSAL accounts refresh silently by their stored
        /// id, and online accounts use the account's own OAuth token. Accounts that share the CRM
        /// login use username/password in external mode, the stored service token when MSAL is off,
        /// and otherwise MSAL silently by the configured user name. If no branch applies, the item
        /// is left unchanged, so GetAccessToken returns its earlier token, which is null for a new
        /// entry.
        /// </summary>
        private void RefreshToken(TokenCacheItem item, ServerAccount account, string resource)
        {
            // Any account that is not an Exchange account gets SharePoint scopes.
            OAuthResource type = account is ExchangeAccount ? OAuthResource.Exchange : OAuthResource.SharePoint;
            if (account.IsMSAL)
            {
                RefreshMSALToken(item, account.MSALAccountId, type, resource);
                return;
            }
            if (account.IsOnline)
            {
                OAuthToken t2 = account.GetAccessToken(Configuration.Instance, OAuthClient.GetScopes(type, resource));
                item.ExpiresOn = t2.AccessExpireDate - AccessTokenExpirationBuffer;
                item.AccessToken = t2.AccessToken;
                return;
            }
            if (account.IsSameAsCrm)
            {
                if (m_settings.IsExternalMode)
                {
                    var login = CrmServiceFactory.CustomerModeLogin(m_settings, ExternalAuthType.OAuth, null);
                    string[] scopes = OAuthClient.GetScopes(type, resource).Split(' ');
                    // External mode builds a fresh multi-organization app on each refresh and
                    // signs in with the customer-mode login's password.
                    var authResult = CreateApp(null, false, AadAuthorityAudience.AzureAdMultipleOrgs).AcquireTokenByUsernamePassword(scopes, login.UserName, login.Password).ExecuteAsync().GetAwaiter().GetResult();
                    item.ExpiresOn = authResult.ExpiresOn - AccessTokenExpirationBuffer;
                    item.AccessToken = authResult.AccessToken;
                }
                else if (m_settings.MSALMode == MSALMode.Off)
                {
                    OAuthToken token = m_settings.ProtectedSettings.ServiceToken.Clone();
                    CrmService2011.RefreshAccessToken(token, resource, null);
                    item.ExpiresOn = token.AccessExpireDate - AccessTokenExpirationBuffer;
                    item.AccessToken = token.AccessToken;
                }
                else
                {
                    RefreshMSALToken(item, null, type, resource);
                }
            }
        }

        /// <summary>
        /// Silent refresh with the service app. An account id first looks up the cached account;
        /// without an id, the configured user name is the login hint. The call blocks, and MSAL
        /// failures propagate to the caller.
        /// </summary>
        private void RefreshMSALToken(TokenCacheItem item, string msalAccountId, OAuthResource type, string resource)
        {
            var app = GetServiceApp();
            string[] scopeList = OAuthClient.GetScopes(type, resource).Split(' ');
            Task<AuthenticationResult> task;
            if (msalAccountId != null)
            {
                task = app.GetAccountAsync(msalAccountId).ContinueWith(account => app.AcquireTokenSilent(scopeList, account.Result).ExecuteAsync()).Unwrap();
            }
            else
            {
                task = app.AcquireTokenSilent(scopeList, m_settings.UserName).ExecuteAsync();
            }

            AuthenticationResult result = task.GetAwaiter().GetResult();
            item.ExpiresOn = result.ExpiresOn - AccessTokenExpirationBuffer;
            item.AccessToken = result.AccessToken;
        }

        #endregion

        private string GetAccessToken(string key, Action<TokenCacheItem> refresh)
        {
            // First check returns a valid token without refreshing; the check is repeated under
            // the lock because another thread may have refreshed it.
            TokenCacheItem r;
            lock (m_tokenCacheLock)
            {
                if (m_tokenCache.TryGetValue(key, out r) && !r.NeedsRefresh)
                {
                    return r.AccessToken;
                }
            }
            lock (m_tokenCacheLock)
            {
                if (m_tokenCache.TryGetValue(key, out r) && !r.NeedsRefresh)
                {
                    return r.AccessToken;
                }
                // r is null only when the key is absent; an expired item that already exists is
                // refreshed in place. If refresh throws, the new item stays with its default
                // expiry, so NeedsRefresh is true and the next call tries again.
                if (r == null)
                {
                    r = new TokenCacheItem();
                    m_tokenCache.Add(key, r);
                }
                // Every key shares this one lock, so a slow refresh delays lookups for all other
                // keys until it finishes.
                refresh(r);
            }
            return r.AccessToken;
        }

        private async Task<IPublicClientApplication> GetCrmApp(string organizationUrl = null)
        {
            if (string.IsNullOrEmpty(organizationUrl))
            {
                organizationUrl = WebServiceBase.FixUrl(m_settings.OrganizationUrl, true);
            }
            
            // Unlike GetServiceApp, the CRM app does not use the broker when MSALMode is Off.
            bool withBroker = m_settings.MSALMode == MSALMode.SelectWithBroker || m_settings.MSALMode == MSALMode.NoPromptWithBroker;
            if (m_crmApp != null)
            {
                if (!string.Equals(m_organizationUrl, organizationUrl, StringComparison.OrdinalIgnoreCase) || m_crmApp.AppConfig.IsBrokerEnabled != withBroker)
                {
                    m_crmApp = null;
                }
            }

            if (m_crmApp == null)
            {
                string tenantId = null;
                if (!m_settings.UseCommonEndpointsForOAuth)
                {
                    // Without common endpoints, the organization's tenant is resolved on a pool
                    // thread and the app is bound to it.
                    tenantId = await Task.Run(() => OAuthHelper.GetTenantId(organizationUrl));
                }

                m_crmApp = CreateApp(tenantId, withBroker);
                m_organizationUrl = organizationUrl;
            }

            return m_crmApp;
        }

        private IPublicClientApplication GetServiceApp()
        {
            // The service app also uses the broker when MSALMode is Off.
            bool withBroker = m_settings.MSALMode == MSALMode.SelectWithBroker || m_settings.MSALMode == MSALMode.NoPromptWithBroker || m_settings.MSALMode == MSALMode.Off;
            if (m_serviceApp != null)
            {
                if (m_serviceApp.AppConfig.IsBrokerEnabled != withBroker)
                {
                    m_serviceApp = null;
                }
            }

            if (m_serviceApp == null)
            {
                m_serviceApp = CreateApp(null, withBroker);
            }

            return m_serviceApp;
        }

        /// <summary>
        /// Every app gets the same cache hooks, so all of them read and write one file. Without a
        /// tenant, the given audience is the authority; by default that covers work or school and
        /// personal accounts.
        /// </summary>
        private IPublicClientApplication CreateApp(string tenantId, bool withBroker, AadAuthorityAudience authority = AadAuthorityAudience.AzureAdAndPersonalMicrosoftAccount)
        {
            var builder = PublicClientApplicationBuilder
                .Create("00000000-0000-0000-0000-000000000000")
                .WithParentActivityOrWindow(() => HomeForm.Instance.Form);
            
            if (tenantId == null)
            {
                builder.WithAuthority(authority);
            }
            else
            {
                builder.WithTenantId(tenantId);
            }

            if (withBroker)
            {
                builder.WithBroker(new BrokerOptions(BrokerOptions.OperatingSystems.Windows));
            }

            string redirectUri = null;
            if (redirectUri == null)
            {
                builder.WithDefaultRedirectUri();
            }
            else
            {
                builder.WithRedirectUri(redirectUri);
            }

            // Build the MSAL application object
            IPublicClientApplication app = builder.Build();
            app.UserTokenCache.SetBeforeAccess(BeforeAccessNotification);
            app.UserTokenCache.SetAfterAccess(AfterAccessNotification);
            return app;
        }

        /// <summary>
        /// Before each MSAL cache access, the encrypted file is decrypted and loaded into the
        /// cache.
        /// </summary>
        private void BeforeAccessNotification(TokenCacheNotificationArgs args)
        {
            lock (_cacheFileLock)
            {
                byte[] cacheData = m_secureStorage.UnprotectData(CacheFile);
                args.TokenCache.DeserializeMsalV3(cacheData);
            }
        }

        private void AfterAccessNotification(TokenCacheNotificationArgs args)
        {
            // The file is written back only when MSAL reports that the cache changed during the
            // access.
            if (args.HasStateChanged)
            {
                lock (_cacheFileLock)
                {
                    byte[] cacheData = args.TokenCache.SerializeMsalV3();
                    m_secureStorage.ProtectData(CacheFile, cacheData);
                }
            }
        }

        private class TokenCacheItem
        {
            public DateTimeOffset ExpiresOn { get; set; }
            public string AccessToken { get; set; }
            /// <summary>
            /// ExpiresOn already has the buffer subtracted, so a token that expires at 10:00 is
            /// refreshed from 9:55. A new item's default ExpiresOn is the minimum value, so it
            /// always needs a refresh.
            /// </summary>
            public bool NeedsRefresh => ExpiresOn <= DateTime.UtcNow;
        }
    }
}
