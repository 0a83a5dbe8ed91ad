/*
 * Runs the browser sign-in for OAuth. The base form opens the authorize URL from GenerateUrl, and
 * each loaded page is checked for the redirect receiver address. From that address the handler
 * takes an authorization code out of the query, or an access token out of the fragment.
 * ResolveUserName then works on a background thread: it trades a code for a token when needed and
 * asks the service for the account name. It then returns to the UI thread, where it either shows
 * the error or stores UserName and closes with the token.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Renvaren.Data;
using Renvaren.UI;
using MobileCrm.UI;

namespace MobileCrm.Util
{
    public class XOEyeAuthorizationForm : OAuthCodeReceiverForm
    {
        /// <summary>
        /// The redirect address sent in the authorize URL and in the token request; a loaded page
        /// that starts with it, in any letter case, marks the end of sign-in.
        /// </summary>
        const string RedirectFakeUrl = "https://www.dropbox.com/1/oauth2/redirect_receiver";
        /// <summary>
        /// Account name, set on the UI thread just before the form closes on success.
        /// </summary>
        public string UserName { get; private set;}

        public XOEyeAuthorizationForm() : base(GenerateUrl())
        {
        }

        protected override void OnDocumentLoaded(object sender, DocumentLoadedEventArgs e)
        {
            SetupOptionLookup.GetSetupOptionValue<string>("XOEyeRedirectUri", "https://redirect.example");

            var url = e.Url;
            if (url != null && url.StartsWith(RedirectFakeUrl, StringComparison.InvariantCultureIgnoreCase))
            {
                ((IJavascriptBridge)sender).DocumentLoaded -= OnDocumentLoaded;
                var codePos = url.IndexOf("?");
                if (codePos > 0)
                {
                    // The text after "?code=" up to the end of the URL is taken as the code, so
                    // ...receiver?code=abc gives abc.
                    var code = url.Substring(codePos + 1 + "code=".Length);
                    ResolveUserName(code, true);
                }
                else
                {
                    // With no query, the token is looked for in the fragment after #.
                    var params2Pos = url.IndexOf('#');
                    if (params2Pos >= 0)
                    {
                        var arrParams2 = url.Substring(params2Pos + 1).Split('&');
                        var dictParam = new Dictionary<string, string>();
                        foreach (var param in arrParams2)
                        {
                            // Splits at the first = only, so values that contain = stay whole;
                            // pairs without = are dropped, and a repeated key keeps its last
                            // value.
                            var split = param.Split(new []{'='}, 2);
                            if (split.Length == 2)
                                dictParam[split[0]] = split[1];
                        }

                        string token;
                        // With no access_token nothing further happens and the form stays open.
                        if (dictParam.TryGetValue("access_token", out token))
                            ResolveUserName(token, false);
                    }
                }
            }
        }

        /// <summary>
        /// getToken is true when code is an authorization code that must be exchanged, and false
        /// when it is already an access token.
        /// </summary>
        void ResolveUserName(string code, bool getToken)
        {
            var clientId = SetupOptionLookup.GetSetupOptionValue<string>("XOEyeClientId", "YOUR_CLIENT_ID");
            var clientSecret = SetupOptionLookup.GetSetupOptionValue<string>("XOEyeClientSecret", "YOUR_CLIENT_SECRET");
            SetupOptionLookup.GetSetupOptionValue<string>("XOEyeRedirectUri", "https://redirect.example");
            // Shown on the UI thread now and disposed in the UI callback once the background work
            // ends.
            var waitWindow = m_form.ShowLocalizedWait("Msg.Loading");
            // The network calls run off the UI thread so the wait window stays responsive.
            var th = new Thread(() => {
            {
                string error = null;
                string userName = null;
                try
                {
                    using (var svc = new XoeyeService())
                    {
                        if (getToken)
                            code = svc.GetAccessToken(code, clientId, clientSecret, RedirectFakeUrl);
                        svc.AccessToken = code;
                        userName = svc.GetAccountInfo();

                        // An empty name counts as failure even when both calls returned.
                        if (string.IsNullOrEmpty(userName))
                            error = "Cannot query user info";
                    }
                }
                catch (Exception ex)
                {
                    // The full exception text, stack included, is what the user sees.
                    error = ex.ToString();
                }

                if (m_form != null)
                    m_form.InvokeOnUIThread(_ =>
                    {
                        waitWindow.Dispose();
                        if (!string.IsNullOrEmpty(error))
                            m_form.SayText("Exception: " + error);
                        else
                        {
                            UserName = userName;
                            SetCodeAndClose(code);
                        }
                    }, null);
            }});
            th.Start();
        }

        /// <summary>
        /// Static because it runs in the base constructor call, before the instance exists.
        /// </summary>
        static string GenerateUrl()
        {
            var authBase = SetupOptionLookup.GetSetupOptionValue<string>("XOEyeLoginUrl", "https://login.xoeye.io");
            var clientId = SetupOptionLookup.GetSetupOptionValue<string>("XOEyeClientId", "YOUR_CLIENT_ID");
            SetupOptionLookup.GetSetupOptionValue<string>("XOEyeRedirectUri", RedirectFakeUrl);
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}/oauth/authorise?redirect_uri={1}&client_id={2}&response_type=code", authBase, RedirectFakeUrl, clientId);
        }
    }
}
